/*
 * Runs the identity check for the user held in session before their details can be changed. The
 * check uses either an authenticator app code or stored security questions, according to the
 * password settings file and what the user has set up. On first load, Page_Load reads both
 * settings files and works out which methods apply. It then shows a choice panel or goes straight
 * to one method, and stores in session the encrypted questions and, later, the expected answers.
 * Both validators share one failure counter, kept in a directory attribute, which locks out
 * further checks for a configured time once too many attempts have failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

using System.Xml.Linq;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Telerik.Web.UI;

using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    public class IdentityVerification : UserControl
    {
        /// <summary>
        /// Passed to the error message and audit log helpers so that their output names this
        /// application.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;

        /// <summary>
        /// Read only on first load. It stays false unless the host sets Enabled before Page_Load
        /// runs, in which case nothing is initialized.
        /// </summary>
        private bool _identityVerificationEnabled = false;

        private AppSettings _appSettings;
        private PasswordSettings _passwordSettings;

        private const string _sqKey = "SECURITY_QUESTION_KEY_PLACEHOLDER";

        protected Panel toolBarPanel;
        protected LinkButton btnNext;
        protected LinkButton btnVerifyCode;
        protected LinkButton btnVerifyAnswers;
        protected LinkButton btnRemoveQuestions;
        protected LinkButton btnCancel;
        protected LinkButton btnClose;
        protected Panel identityVerificationPanel;
        protected Panel contentPanel;
        protected Panel noVerificationPanel;
        protected Label lblNoVerification;
        protected Panel verificationOptionPanel;
        protected Label lblVerificationOptionHeader;
        protected HtmlInputRadioButton rbAuthenticator;
        protected HtmlGenericControl lblAuthenticator;
        protected Label lblAuthenticatorDescription;
        protected HtmlInputRadioButton rbSecurityQuestions;
        protected HtmlGenericControl lblSecurityQuestions;
        protected Label lblSecurityQuestionDescription;
        protected Panel authenticatorPanel;
        protected ValidationSummary authenticatorValidation;
        protected Label lblAuthenticatorHeader;
        protected HtmlGenericControl lblVerificationCode;
        protected TextBox txtVerificationCode;
        protected RequiredFieldValidator reqVerificationCode;
        protected CustomValidator verificationCodeValidator;
        protected Panel securityQuestionPanel;
        protected Panel invalidSecurityQuestionPanel;
        protected Label lblInvalidSecurityQuestions;
        protected Panel validSecurityQuestionPanel;
        protected ValidationSummary securityQuestionsValidation;
        protected CustomValidator securityQuestionsValidator;
        protected Label lblSecurityQuestionsHeader;
        protected SecurityQuestionField securityQuestion1;
        protected SecurityQuestionField securityQuestion2;
        protected SecurityQuestionField securityQuestion3;
        protected SecurityQuestionField securityQuestion4;
        protected SecurityQuestionField securityQuestion5;
        protected SecurityQuestionField securityQuestion6;
        protected SecurityQuestionField securityQuestion7;
        protected SecurityQuestionField securityQuestion8;
        protected SecurityQuestionField securityQuestion9;
        protected SecurityQuestionField securityQuestion10;
        protected Panel errorPanel;
        protected Label lblErrorMessage;
        protected Label lblRemoveConfirmationTitle;
        protected Label lblRemoveConfirmationMessage;
        protected Button btnOK;
        protected HtmlButton btnCancel2;
        protected RadAjaxManagerProxy identityVerificationAjaxManager;
        protected RadAjaxLoadingPanel loadingPanel;

        /// <summary>
        /// Write-only; the host page sets it to switch the control on for the current request.
        /// </summary>
        public bool Enabled
        {
            set
            {
                _identityVerificationEnabled = value;
            }
        }

        /// <summary>
        /// Both settings objects are rebuilt on every request, since fields do not survive a
        /// postback. Any exception, such as a missing settings attribute, hides the content and
        /// shows the error panel.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                string passwordSettingsFile = _appSettings.PasswordManagementTab.Attribute("passwordSettingFile").Value;

                if (!Page.IsPostBack)
                {
                    if (_identityVerificationEnabled)
                    {
                        InitializePage();

                        string version = Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

                        // An empty path or a file that does not exist shows the "not found" error
                        // instead of the verification options.
                        if (passwordSettingsFile.Length > 0 && File.Exists(passwordSettingsFile))
                        {
                            _passwordSettings = new PasswordSettings(passwordSettingsFile);
                            var identityVerification = _passwordSettings.IdentityVerification;

                            // Without an identity verification section, the settings file cannot
                            // drive this control. Both the info text and the version error are
                            // shown.
                            if (identityVerification != null)
                            {
                                InitializeVerificationOptions();
                            }
                            else
                            {
                                noVerificationPanel.Visible = true;
                                lblNoVerification.Text = Utility.GetInfoIcon() + "Identity verification requires Directory Update version 3.3 or higher.";

                                ErrorMessages errorMessages = new ErrorMessages();
                                ShowErrorMessage(null, errorMessages.GetInvalidPasswordSettingsErrorMessage(_application, version));
                            }
                        }
                        else
                        {
                            ErrorMessages errorMessages = new ErrorMessages();
                            ShowErrorMessage(null, errorMessages.GetPasswordSettingsNotFoundErrorMessage(passwordSettingsFile, version));
                        }
                    }
                }
                else
                {
                    // On postback the file is loaded without the existence check. The validators
                    // and the OK handler need it to read the lockout and authenticator settings.
                    _passwordSettings = new PasswordSettings(passwordSettingsFile);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Only fills captions and texts from AppSettings.xml; visibility is decided later by
        /// InitializeVerificationOptions.
        /// </summary>
        private void InitializePage()
        {
            XElement identityVerificationTab = _appSettings.IdentityVerificationTab;

            noVerificationPanel.GroupingText = verificationOptionPanel.GroupingText = identityVerificationTab.Attribute("title").Value;
            lblVerificationOptionHeader.Text = identityVerificationTab.Attribute("headerText").Value;

            // The configured text goes before the markup's own text for btnNext, and after it for
            // the Verify and Close buttons.
            btnNext.Text = identityVerificationTab.Attribute("nextButtonText").Value + btnNext.Text;
            btnCancel.Text = btnCancel2.InnerText = identityVerificationTab.Attribute("cancelButtonText").Value;
            btnVerifyCode.Text = btnVerifyCode.Text + identityVerificationTab.Attribute("verifyButtonText").Value;
            btnVerifyAnswers.Text = btnVerifyAnswers.Text + identityVerificationTab.Attribute("verifyButtonText").Value;

            btnClose.Text = btnClose.Text + _appSettings.UserInfoTab.Attribute("closeButtonText").Value;

            XElement authenticatorApp = _appSettings.AuthenticatorApp;
            lblAuthenticator.InnerHtml = authenticatorApp.Attribute("title").Value;
            lblAuthenticatorDescription.Text = authenticatorApp.Attribute("description").Value;

            XElement securityQuestions = _appSettings.SecurityQuestions;
            lblSecurityQuestions.InnerHtml = securityQuestions.Attribute("title").Value;
            lblSecurityQuestionDescription.Text = securityQuestions.Attribute("description").Value;
        }

        /// <summary>
        /// Both methods' panels get their texts whenever either is set up, so the user can switch
        /// between them later without another initialization.
        /// </summary>
        private void InitializeVerificationOptions()
        {
            bool hasVerificationSetUp;

            bool authenticatorSetUp, securityQuestionSetUp;
            hasVerificationSetUp = HasVerificationSetUp(out authenticatorSetUp, out securityQuestionSetUp);

            if (hasVerificationSetUp)
            {
                InitializeAuthenticator();
                InitializeSecurityQuestions();

                // When both are set up, the choice panel is shown with the authenticator
                // preselected. When only one is set up, its panel opens at once.
                if (authenticatorSetUp && securityQuestionSetUp)
                {
                    verificationOptionPanel.Visible = btnNext.Visible = true;
                    rbAuthenticator.Checked = true;
                    rbSecurityQuestions.Checked = false;

                    lblAuthenticator.Focus();
                }
                else
                {
                    if (authenticatorSetUp)
                    {
                        ShowAuthenticator();
                    }
                    else
                    {
                        ShowSecurityQuestions();
                    }
                }
            }
            else
            {
                noVerificationPanel.Visible = true;
                lblNoVerification.Text = Utility.GetErrorIcon() + _appSettings.IdentityVerificationTab.Attribute("notSetUpErrorMessage").Value;
            }
        }

        /// <summary>
        /// Each method counts only when it is enabled in the password settings and also set up for
        /// this user. Either or both out flags can be true.
        /// </summary>
        private bool HasVerificationSetUp(out bool authenticatorSetUp, out bool securityQuestionSetUp)
        {
            bool hasVerificationSetUp = false;

            authenticatorSetUp = false;
            securityQuestionSetUp = false;

            // The explicit bool conversion of XAttribute throws when the attribute is missing, so
            // the settings file must define "enabled" on both elements.
            bool isAuthenticatorEnabled = (bool)_passwordSettings.AuthenticatorApp.Attribute("enabled");
            bool isSecurityQuestionEnabled = (bool)_passwordSettings.SecurityQuestions.Attribute("enabled");

            // The && skips reading the user's stored key when the app is switched off.
            if (isAuthenticatorEnabled && IsAuthenticatorEnabled())
            {
                hasVerificationSetUp = true;
                authenticatorSetUp = true;
            }

            string securityQuestions;
            if (isSecurityQuestionEnabled && HasSecurityQuestions(out securityQuestions))
            {
                hasVerificationSetUp = true;
                securityQuestionSetUp = true;
                // The raw, still encrypted attribute value is kept so that ShowSecurityQuestions
                // can decrypt it on this request or a later postback.
                Session["securityQuestions"] = securityQuestions;
            }

            return hasVerificationSetUp;
        }

        /// <summary>
        /// If the authenticator radio button is not checked, the security questions are shown, even
        /// when neither button is checked.
        /// </summary>
        protected void VerificationOptionButton_Click(object sender, EventArgs e)
        {
            verificationOptionPanel.Visible = false;
            btnNext.Visible = false;

            btnCancel.Visible = true;

            if (rbAuthenticator.Checked)
            {
                ShowAuthenticator();
            }
            else
            {
                ShowSecurityQuestions();
            }

            System.Threading.Thread.Sleep(500);
        }

        private void InitializeAuthenticator()
        {
            XElement authenticatorApp = _appSettings.AuthenticatorApp;

            authenticatorPanel.GroupingText = authenticatorApp.Attribute("title").Value;
            lblAuthenticatorHeader.Text = authenticatorApp.Attribute("headerText").Value;

            lblVerificationCode.InnerText = authenticatorApp.Attribute("verificationCodeLabel").Value;
            // Setting InnerText HTML-encodes the label, so InnerHtml returns the encoded text that
            // goes into the required-field message.
            reqVerificationCode.ErrorMessage = Utility.GetErrorIcon() + lblVerificationCode.InnerHtml + _appSettings.RequiredFieldErrorMessage;

            txtVerificationCode.Text = "";
        }

        private void ShowAuthenticator()
        {
            authenticatorPanel.Visible = btnVerifyCode.Visible = true;
            txtVerificationCode.Focus();
            txtVerificationCode.Text = "";
        }

        /// <summary>
        /// The result is true only when the stored key is non-empty and TwoFactorAuthentication
        /// accepts it. The validity check runs even on an empty key, since both values are computed
        /// before they are combined.
        /// </summary>
        private bool IsAuthenticatorEnabled()
        {
            // Validate the stored key to verify that the user has set up the Authenticator app
            //   (i.e. scanned the barcode with their phone and entered a valid code for further verification)
            ADUser user = (ADUser)Session["user"];
            string attribute = _passwordSettings.AuthenticatorApp.Attribute("attribute").Value;

            string storedKey = user.GetProperty(attribute);

            TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();
            bool isAuthKeyValid = twoFactorAuthentication.IsAuthenticatorKeyValid(storedKey);

            return storedKey.Length > 0 & isAuthKeyValid;
        }

        /// <summary>
        /// All three outcomes set IsValid to false, so the validation summary always shows the
        /// message. The CSS class turns it into a green success or a red error box.
        /// </summary>
        protected void ValidateVerificationCode(Object source, ServerValidateEventArgs args)
        {
            try
            {
                XElement identityVerification = _passwordSettings.IdentityVerification;
                string lockoutAttribute = identityVerification.Attribute("lockoutDurationAttribute").Value;
                // The duration is parsed as a whole number of minutes. A value such as "7.5"
                // throws, and the catch shows the error panel.
                double lockoutDuration = Convert.ToInt32(identityVerification.Attribute("lockoutDuration").Value);
                int maxInvalidAttempts = Convert.ToInt32(identityVerification.Attribute("invalidResetAttempts").Value);
                string startInvalidDateTime;
                int invalidAttempts = GetInvalidAttempts(lockoutAttribute, lockoutDuration, out startInvalidDateTime);

                verificationCodeValidator.ErrorMessage = Utility.GetErrorIcon();

                string attribute = _passwordSettings.AuthenticatorApp.Attribute("attribute").Value;
                string storedKey = ((ADUser)Session["user"]).GetProperty(attribute);

                TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();
                // With a maximum of 3 and a stored count of 3, the code is not checked and the
                // count is not raised. Once the duration has passed since the first failure,
                // GetInvalidAttempts returns 0 again.
                if (invalidAttempts >= maxInvalidAttempts)
                {
                    // locked out: the code is not checked until the lockout duration has passed
                    args.IsValid = false;
                    verificationCodeValidator.ErrorMessage = Utility.GetErrorIcon() + _appSettings.IdentityVerificationTab.Attribute("maxInvalidAttemptErrorMessage").Value;
                    authenticatorValidation.CssClass = "alert alert-danger";
                }
                else if (twoFactorAuthentication.IsAuthenticatorCodeValid(storedKey, txtVerificationCode.Text.Trim()))
                {
                    args.IsValid = false;
                    verificationCodeValidator.ErrorMessage = Utility.GetSuccessIcon() + _appSettings.AuthenticatorApp.Attribute("validCodeMessage").Value;
                    authenticatorValidation.CssClass = "alert alert-success";
                    // A correct code clears the attribute, which resets the counter.
                    SetInvalidAttempts(lockoutAttribute, 0, "");
                }
                else
                {
                    args.IsValid = false;
                    verificationCodeValidator.ErrorMessage = Utility.GetErrorIcon() + _appSettings.AuthenticatorApp.Attribute("invalidCodeErrorMessage").Value;
                    authenticatorValidation.CssClass = "alert alert-danger";
                    txtVerificationCode.Focus();
                    // A failure keeps the start time of the current window, so the window is not
                    // extended. For example, a stored count of 2 is written back as 3 with the
                    // same start.
                    SetInvalidAttempts(lockoutAttribute, invalidAttempts + 1, startInvalidDateTime);
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Failed verifications are kept in the lockout attribute as "count|UTC start", as
        /// Directory Password keeps them. The count holds for lockoutDuration minutes from the
        /// first failure; after that, or when the value is unreadable, a new count starts now.
        /// </summary>
        private int GetInvalidAttempts(string lockoutAttribute, double lockoutDuration, out string startInvalidDateTime)
        {
            // An empty or malformed value splits into a wrong number of parts. It then counts as
            // 0, and the out time is the current UTC time in sortable "s" format.
            string[] attempts = ((ADUser)Session["user"]).GetProperty(lockoutAttribute).Split('|');
            int invalidAttempts;
            DateTime start;

            startInvalidDateTime = DateTime.UtcNow.ToString("s");
            if (attempts.Length == 2 && int.TryParse(attempts[0], out invalidAttempts) && DateTime.TryParse(attempts[1], out start)
                && DateTime.UtcNow <= start.AddMinutes(lockoutDuration))
            {
                startInvalidDateTime = attempts[1];
                return invalidAttempts;
            }

            return 0;
        }

        /// <summary>
        /// A zero count writes an empty string, which clears the attribute, instead of "0|".
        /// </summary>
        private void SetInvalidAttempts(string lockoutAttribute, int invalidAttempts, string startInvalidDateTime)
        {
            ((ADUser)Session["user"]).SetProperty(lockoutAttribute, invalidAttempts == 0 ? "" : invalidAttempts + "|" + startInvalidDateTime);
        }
        
        private void InitializeSecurityQuestions()
        {
            XElement securityQuestions = _appSettings.SecurityQuestions;

            securityQuestionPanel.GroupingText = securityQuestions.Attribute("title").Value;
            lblSecurityQuestionsHeader.Text = securityQuestions.Attribute("headerText").Value;

            btnRemoveQuestions.Text = btnRemoveQuestions.Text + securityQuestions.Attribute("removeQuestionsButtonText").Value;
            // The remove button is shown only when the configuration says so.
            // ShowSecurityQuestions still shows it when the stored questions cannot be decrypted.
            btnRemoveQuestions.Visible = Utility.IsTrue(securityQuestions.Attribute("showRemoveQuestionsButton").Value);

            lblRemoveConfirmationTitle.Text = securityQuestions.Attribute("removeSecurityQuestionsTitle").Value;
            lblRemoveConfirmationMessage.Text = securityQuestions.Attribute("removeQuestionsMessage").Value;

            btnOK.Text = securityQuestions.Attribute("okButtonText").Value;
        }
        
        private bool HasSecurityQuestions(out string securityQuestions)
        {
            ADPerson person = (ADPerson)Session["person"];
            string attribute = _passwordSettings.SecurityQuestions.Attribute("attribute").Value;
            // The attribute name is kept in ViewState because OkButton_Click clears that attribute
            // on a later postback, when this method does not run.
            ViewState["securityQuestionsAttribute"] = attribute;

            securityQuestions = person.GetProperty(attribute);

            return securityQuestions.Length > 0;
        }

        private void ShowSecurityQuestions()
        {
            securityQuestionPanel.Visible = true;

            XElement securityQuestions = _appSettings.SecurityQuestions;
            // The session value set by HasVerificationSetUp is decrypted with the same key used
            // for hashing answers. An empty result means the stored data is unusable.
            string storedQuestions = Utility.GetDecryptedString((string)Session["securityQuestions"], _sqKey).Trim();

            // "question1=answer1;question2=answer2;...;question10=answer10"
            if (storedQuestions.Length > 0)
            {
                validSecurityQuestionPanel.Visible = btnVerifyAnswers.Visible = true;

                int numQuestionsToVerify = Convert.ToInt32(securityQuestions.Attribute("questionsToVerify").Value);
                DisplayQuestions(storedQuestions, numQuestionsToVerify);
            }
            else
            {
                // Unusable questions cannot be answered, so the only action offered is removing
                // them.
                invalidSecurityQuestionPanel.Visible = btnRemoveQuestions.Visible = true;
                lblInvalidSecurityQuestions.Text = Utility.GetErrorIcon() + securityQuestions.Attribute("invalidSecurityQuestionErrorMessage").Value;
            }
        }

        /// <summary>
        /// The question controls securityQuestion1 to securityQuestion10 are filled in order, and
        /// the expected answers are kept in the same order for ValidateSecurityQuestions.
        /// </summary>
        private void DisplayQuestions(string questions, int numQuestionsToVerify)
        {
            securityQuestion1.SetFocus();
            string[] allQuestions = questions.Split(new char[] { ';' });

            List<string> allQuestionsList = new List<string>(allQuestions);
            int questionTotal = allQuestionsList.Count;
            // Asking for more questions than are stored shows only the stored ones. For example, 2
            // stored with 3 to verify shows 2.
            if (questionTotal < numQuestionsToVerify)
            {
                numQuestionsToVerify = questionTotal;
            }

            // Questions are taken from the front of the list returned by Utility.GetRandomList,
            // not from the stored order. With 10 stored and 3 to verify, the first three returned
            // entries appear.
            List<string> randomQuestionsAnswersList = Utility.GetRandomList(allQuestionsList);
            List<string> answerList = new List<string>(numQuestionsToVerify);

            SecurityQuestionField question;
            for (int i = 0; i < numQuestionsToVerify; i++)
            {
                int questionNum = i + 1;

                string[] questionParts = randomQuestionsAnswersList[i].Split(new char[] { '=' });
                question = (SecurityQuestionField)securityQuestionPanel.FindControl("securityQuestion" + questionNum.ToString());
                question.Visible = true;
                question.QuestionValue = questionParts[0];
                question.AnswerValue = "";

                // The part after '=' is the stored answer. It is compared as stored against the
                // hash of what the user types.
                answerList.Add(questionParts[1]);
            }

            Session["answerList"] = answerList;
        }

        /// <summary>
        /// Runs on postback and relies on Session["answerList"] from DisplayQuestions. Without it,
        /// the loop throws and the catch shows the error panel.
        /// </summary>
        protected void ValidateSecurityQuestions(Object source, ServerValidateEventArgs args)
        {
            try
            {
                XElement identityVerification = _passwordSettings.IdentityVerification;
                string lockoutAttribute = identityVerification.Attribute("lockoutDurationAttribute").Value;
                double lockoutDuration = Convert.ToInt32(identityVerification.Attribute("lockoutDuration").Value);
                int maxInvalidAttempts = Convert.ToInt32(identityVerification.Attribute("invalidResetAttempts").Value);
                string startInvalidDateTime;
                int invalidAttempts = GetInvalidAttempts(lockoutAttribute, lockoutDuration, out startInvalidDateTime);

                bool correctAnswers = true;
                List<string> storedAnswers = (List<string>)Session["answerList"];

                for (int i = 0; i < storedAnswers.Count; i++)
                {
                    SecurityQuestionField question = (SecurityQuestionField)securityQuestionPanel.FindControl("securityQuestion" + (i + 1).ToString());
                    // The answer is upper-cased before hashing, so the comparison ignores letter
                    // case.
                    string enteredAnswer = Utility.GetHashedValue(question.AnswerValue.ToUpper(), _sqKey, true);

                    // The first mismatch ends the loop. The answers are still checked before the
                    // lockout test, but during a lockout their result is ignored.
                    if (!Utility.IsEqual(enteredAnswer, storedAnswers[i]))
                    {
                        correctAnswers = false;
                        break;
                    }
                }

                // During a lockout, neither a correct nor a wrong answer changes the stored count.
                if (invalidAttempts >= maxInvalidAttempts)
                {
                    // locked out: the answers are not checked until the lockout duration has passed
                    args.IsValid = false;

                    securityQuestionsValidator.ErrorMessage = Utility.GetErrorIcon() + _appSettings.IdentityVerificationTab.Attribute("maxInvalidAttemptErrorMessage").Value;
                    securityQuestionsValidation.CssClass = "alert alert-danger";
                }
                else if (correctAnswers)
                {
                    args.IsValid = false;

                    securityQuestionsValidator.ErrorMessage = Utility.GetSuccessIcon() + _appSettings.SecurityQuestions.Attribute("correctAnswerMessage").Value;
                    securityQuestionsValidation.CssClass = "alert alert-success";
                    SetInvalidAttempts(lockoutAttribute, 0, "");
                }
                else
                {
                    args.IsValid = false;

                    securityQuestionsValidator.ErrorMessage = Utility.GetErrorIcon() + _appSettings.SecurityQuestions.Attribute("incorrectAnswerErrorMessage").Value;
                    securityQuestionsValidation.CssClass = "alert alert-danger";
                    securityQuestion1.SetFocus();
                    SetInvalidAttempts(lockoutAttribute, invalidAttempts + 1, startInvalidDateTime);
                }

                System.Threading.Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// The toolbar action only clears the session variables that SingleUpdate manages.
        /// </summary>
        protected void ToolBar_OnClick(object sender, EventArgs e)
        {
            try
            {
                SingleUpdate singleUpdate = new SingleUpdate();
                singleUpdate.DeleteSessionVariables();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Returns to the method choice, hiding both method panels and their action buttons.
        /// </summary>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            verificationOptionPanel.Visible = btnNext.Visible = true;
            authenticatorPanel.Visible = securityQuestionPanel.Visible = btnVerifyCode.Visible = btnVerifyAnswers.Visible = btnCancel.Visible = btnRemoveQuestions.Visible = false;
        }

        protected void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                ADPerson person = (ADPerson)Session["person"];
                // Clearing the attribute removes the user's security questions from the directory.
                // The attribute name comes from ViewState, which HasSecurityQuestions set on first
                // load.
                person.SetProperty((string)ViewState["securityQuestionsAttribute"], string.Empty);

                WriteToLogFile();
                btnCancel.Visible = btnRemoveQuestions.Visible = securityQuestionPanel.Visible = false;

                // After removal, the authenticator is the only remaining method. Without it, the
                // "not set up" message is shown.
                if ((bool)_passwordSettings.AuthenticatorApp.Attribute("enabled") && IsAuthenticatorEnabled())
                {
                    ShowAuthenticator();
                }
                else
                {
                    noVerificationPanel.Visible = true;
                    lblNoVerification.Text = Utility.GetErrorIcon() + _appSettings.IdentityVerificationTab.Attribute("notSetUpErrorMessage").Value;
                }

            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// A log entry is written only when auditing is enabled. It uses the session's log settings
        /// and the request's remote host and address, with the removal title as the entry text.
        /// </summary>
        private void WriteToLogFile()
        {
            if (Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value))
            {
                LogFileGenerator logFileGenerator = new LogFileGenerator(_application,
                    (string)Session["logFileFolder"],
                    (string)Session["logFileHeader"],
                    (string)Session["loggedInUserId"],
                    Request.ServerVariables["REMOTE_HOST"],
                    Request.ServerVariables["REMOTE_ADDR"],
                    (string)Session["targetAccount"]);
                logFileGenerator.CreateLogFile(_appSettings.SecurityQuestions.Attribute("removeSecurityQuestionsTitle").Value);
            }
        }

        /// <summary>
        /// Takes either an exception with an empty message or a null exception with a message. In
        /// either case the content panel is hidden and the error panel takes its place.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages msg = new ErrorMessages();
            lblErrorMessage.Text = msg.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
