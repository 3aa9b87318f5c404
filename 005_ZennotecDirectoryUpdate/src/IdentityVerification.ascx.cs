/*
 * Runs a user control where a signed-in directory user turns an authenticator app on or off and
 * sets up or edits security questions. Page_Load reloads both XML settings files on every request;
 * on first load it fills the text and shows each option whose password setting is enabled, reading
 * the user's current state from directory attributes of the ADUser in Session["user"]. Choosing an
 * option records it in ViewState and shows a password checkpoint, and passing that starts a timer
 * and opens the authenticator or question panel. Saving writes the directory attributes, clears a
 * lockout attribute, logs, emails and returns to the options view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Zennotec.Common;
using QRCoder;
using Telerik.Web.UI;

namespace Zennotec.DirectoryUpdate
{
    public class IdentityVerification : System.Web.UI.UserControl
    {
        /// <summary>
        /// Identifies this application to ADUser and LogFileGenerator.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryUpdate;
        /// <summary>
        /// The same constant decrypts the stored questions, hashes each answer and encrypts the
        /// saved string, so values saved under one key can only be read back with that same key.
        /// </summary>
        private const string _sqKey = "SECURITY_QUESTION_KEY_PLACEHOLDER";
        private AppSettings _appSettings;
        private PasswordSettings _passwordSettings;
        /// <summary>
        /// These XElements are instance fields, so they are rebuilt in Page_Load on every request,
        /// postbacks included, before any event handler reads them. The _appSettings ones supply
        /// display text; the _passwordSettings ones supply enabled flags, directory attribute names
        /// and question counts.
        /// </summary>
        private XElement _verificationTab;
        private XElement _authenticator;
        private XElement _pwdAuthenticator;
        private XElement _securityQuestions;
        private XElement _pwdSecurityQuestions;
        /// <summary>
        /// Resolved with Server.MapPath and handed to EmailGenerator as the template folder.
        /// </summary>
        private const string _emailFolder = "~/EmailTemplates/";

        protected System.Web.UI.WebControls.Panel disableAuthenticatorPanel;
        protected System.Web.UI.WebControls.Label lblDisableAuthenticatorMessage;
        protected System.Web.UI.WebControls.Button btnDisableAuthenticator;
        protected System.Web.UI.HtmlControls.HtmlButton btnCancelDisableAuthenticator;
        protected System.Web.UI.WebControls.Panel controlPanel;
        protected System.Web.UI.WebControls.Panel contentPanel;
        protected System.Web.UI.WebControls.Panel verificationOptionPanel;
        protected System.Web.UI.WebControls.Label lblVerificationOptions;
        protected System.Web.UI.WebControls.Panel authenticatorOptionPanel;
        protected System.Web.UI.WebControls.Label lblAuthenticatorOption;
        protected System.Web.UI.WebControls.Label lblAuthenticatorEnabledStatus;
        protected System.Web.UI.WebControls.Label lblAuthenticatorNotEnabledStatus;
        protected System.Web.UI.WebControls.Label lblAuthenticatorDespription;
        protected System.Web.UI.WebControls.LinkButton linkSetUpAuthenticator;
        protected System.Web.UI.WebControls.LinkButton linkDisableAuthenticator;
        protected System.Web.UI.WebControls.Panel dividerPanel;
        protected System.Web.UI.WebControls.Panel securityQuestionOptionPanel;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionOption;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionEnabledStatus;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionNotEnabledStatus;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionDescription;
        protected System.Web.UI.WebControls.LinkButton linkSetUpSecurityQuestions;
        protected System.Web.UI.WebControls.LinkButton linkEditSecurityQuestions;
        protected System.Web.UI.WebControls.Panel securityCheckpointPanel;
        protected System.Web.UI.WebControls.ValidationSummary securityCheckpointValidation;
        protected System.Web.UI.WebControls.Label lblSecurityCheckpointHeader;
        protected System.Web.UI.HtmlControls.HtmlGenericControl lblPassword;
        protected Telerik.Web.UI.RadTextBox txtPassword;
        protected System.Web.UI.WebControls.RequiredFieldValidator reqPasswordValidator;
        protected System.Web.UI.WebControls.CustomValidator securityCheckpointValidator;
        protected System.Web.UI.WebControls.LinkButton btnContinue;
        protected System.Web.UI.WebControls.Panel authenticatorPanel;
        protected System.Web.UI.WebControls.Label lblAuthenticatorHeader;
        protected System.Web.UI.WebControls.Label lblDownloadInstruction;
        protected System.Web.UI.WebControls.Label lblAccountInstruction;
        protected System.Web.UI.WebControls.Label lblBarcodeInstruction;
        protected System.Web.UI.WebControls.Image imgBarcode;
        protected System.Web.UI.WebControls.Label lblVerificationCodeInstruction;
        protected System.Web.UI.WebControls.ValidationSummary authenticationCodeValidation;
        protected System.Web.UI.HtmlControls.HtmlGenericControl lblVerificationCode;
        protected Telerik.Web.UI.RadTextBox txtVerificationCode;
        protected System.Web.UI.WebControls.RequiredFieldValidator reqVerificationCode;
        protected System.Web.UI.WebControls.CustomValidator verificationCodeValidator;
        protected System.Web.UI.WebControls.LinkButton btnEnableAuthenticator;
        protected System.Web.UI.WebControls.LinkButton btnCancelAuthenticator;
        protected System.Web.UI.WebControls.Panel securityQuestionPanel;
        protected System.Web.UI.WebControls.Panel securityQuestionValidationPanel;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionValidation;
        protected System.Web.UI.WebControls.Label lblSecurityQuestionHeader;
        /// <summary>
        /// Ten fixed question fields. Only the first numQuestionsToSetUp are shown and read, each
        /// found by the ID "securityQuestion{i}", so a configured count above 10 makes FindControl
        /// return null and the cast field throws.
        /// </summary>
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
        protected System.Web.UI.WebControls.CustomValidator securityAnswerValidator;
        protected System.Web.UI.WebControls.LinkButton btnUpdateSecurityQuestions;
        protected System.Web.UI.WebControls.LinkButton btnCancelSecurityQuestions;
        protected System.Web.UI.WebControls.Panel errorPanel;
        protected System.Web.UI.WebControls.Label lblError;
        protected Telerik.Web.UI.RadAjaxManagerProxy AjaxManagerProxy;
        protected Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        /// <summary>
        /// Enabled once the password checkpoint passes; its tick returns the view to the option
        /// list, which bounds how long a setup panel stays open.
        /// </summary>
        protected System.Web.UI.Timer securityCheckpointTimer;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Settings are read on every request, not just the first, because event handlers
                // on postback rely on these fields.
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _passwordSettings = new PasswordSettings(Server.MapPath("~/Settings/PasswordSettings.xml"));
                _verificationTab = _appSettings.IdentityVerificationTab;
                _authenticator = _appSettings.AuthenticatorApp;
                _pwdAuthenticator = _passwordSettings.AuthenticatorApp;
                _securityQuestions = _appSettings.SecurityQuestions;
                _pwdSecurityQuestions = _passwordSettings.SecurityQuestions;

                // Text and visibility are set only on first load; on postbacks the controls keep
                // them through view state.
                if (!IsPostBack)
                {
                    // When the tab's visible attribute is false nothing is initialized, and
                    // ViewState["numQuestionsToSetUp"] is never stored.
                    if (Utility.IsTrue(_verificationTab.Attribute("visible").Value))
                    {
                        InitializePage();
                        InitializeVerificationOptions();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing attribute making .Value throw on null, replaces
                // the content with the error panel.
                ShowErrorMessage(ex, "");
            }

        }

        private void InitializePage()
        {
            lblSecurityCheckpointHeader.Text = _verificationTab.Attribute("securityCheckpointHeaderText").Value;

            lblPassword.InnerText = _appSettings.LoginPage.Attribute("passwordLabel").Value;
            // Utility.GetContinueIcon markup is appended to the configured button text.
            btnContinue.Text = _verificationTab.Attribute("continueButtonText").Value + Utility.GetContinueIcon();

            string errIcon = Utility.GetErrorIcon();
            reqPasswordValidator.ErrorMessage = (errIcon + lblPassword.InnerText + _appSettings.RequiredFieldErrorMessage);
            securityCheckpointValidator.ErrorMessage = (errIcon + _verificationTab.Attribute("invalidPasswordErrorMessage").Value);

            // The timeout text is converted by Utility.GetTimeout into the timer's Interval value.
            securityCheckpointTimer.Interval = Utility.GetTimeout(_verificationTab.Attribute("sessionTimeout").Value);

            lblVerificationOptions.Text = _verificationTab.Attribute("verificationOptionHeaderText").Value;

            string enabledStatus = _verificationTab.Attribute("enabledStatusText").Value;
            string notEnabledStatus = _verificationTab.Attribute("notEnabledStatusText").Value;
            string setupLinkText = _verificationTab.Attribute("setupLinkText").Value;
            string disableLinkText = _verificationTab.Attribute("disableLinkText").Value;

            lblAuthenticatorOption.Text = _authenticator.Attribute("label").Value;

            lblAuthenticatorDespription.Text = _authenticator.Attribute("description").Value;
            // Uses += so the configured text is added after whatever the markup already gives
            // these controls, rather than replacing it.
            lblAuthenticatorEnabledStatus.Text += enabledStatus;
            lblAuthenticatorNotEnabledStatus.Text = notEnabledStatus;
            linkSetUpAuthenticator.Text += setupLinkText;
            linkDisableAuthenticator.Text += disableLinkText;

            authenticatorPanel.GroupingText = _verificationTab.Attribute("setupLinkText").Value + " " + _authenticator.Attribute("label").Value;
            lblAuthenticatorHeader.Text = _authenticator.Attribute("setupHeaderText").Value;
            lblDownloadInstruction.Text = _authenticator.Attribute("downloadInstruction").Value;
            lblAccountInstruction.Text = _authenticator.Attribute("accountInstruction").Value;
            lblBarcodeInstruction.Text = _authenticator.Attribute("barcodeInstruction").Value;
            lblVerificationCodeInstruction.Text = _authenticator.Attribute("verificationCodeInstruction").Value;
            lblVerificationCode.InnerText = _authenticator.Attribute("verificationCodeLabel").Value;
            btnEnableAuthenticator.Text = _authenticator.Attribute("enableButtonText").Value;
            btnCancelAuthenticator.Text = _verificationTab.Attribute("cancelButtonText").Value;

            reqVerificationCode.ErrorMessage = (errIcon + lblVerificationCode.InnerText + _appSettings.RequiredFieldErrorMessage);
            verificationCodeValidator.ErrorMessage = (errIcon + _authenticator.Attribute("invalidVerificationCodeErrorMessage").Value);

            disableAuthenticatorPanel.GroupingText = (disableLinkText + " " + lblAuthenticatorOption.Text);
            lblDisableAuthenticatorMessage.Text = _authenticator.Attribute("disableConfirmationMessage").Value;
            btnDisableAuthenticator.Text = disableLinkText;
            btnCancelDisableAuthenticator.InnerHtml = _verificationTab.Attribute("cancelButtonText").Value;

            lblSecurityQuestionOption.Text = _securityQuestions.Attribute("label").Value;
            lblSecurityQuestionDescription.Text = _securityQuestions.Attribute("description").Value;
            lblSecurityQuestionEnabledStatus.Text += enabledStatus;
            lblSecurityQuestionNotEnabledStatus.Text = notEnabledStatus;
            // Stored in ViewState because Page_Load skips this method on postbacks, yet later
            // handlers and InitializeSecurityQuestionOption need the count.
            // InitializeVerificationOptions must therefore run after this method.
            ViewState["numQuestionsToSetUp"] = Convert.ToInt32(_pwdSecurityQuestions.Attribute("questionsToSetUp").Value);
            // Only the first question field is given the password-settings data source here;
            // ShowSecurityQuestions later replaces it with its own table.
            securityQuestion1.DataSource = _passwordSettings.GetDataSource();
            linkSetUpSecurityQuestions.Text += setupLinkText;
            linkEditSecurityQuestions.Text += _verificationTab.Attribute("editLinkText").Value;
            btnUpdateSecurityQuestions.Text = _securityQuestions.Attribute("updateButtonText").Value;
            btnCancelSecurityQuestions.Text = _verificationTab.Attribute("cancelButtonText").Value;
        }

        /// <summary>
        /// Each option panel is shown only when its password setting has enabled="true"; the (bool)
        /// cast on the attribute throws if the value is not a valid boolean.
        /// </summary>
        private void InitializeVerificationOptions()
        {
            verificationOptionPanel.Visible = true;

            if ((bool)_pwdAuthenticator.Attribute("enabled"))
            {
                InitializeAuthenticatorOption();
            }

            if ((bool)_pwdSecurityQuestions.Attribute("enabled"))
            {
                InitializeSecurityQuestionOption();
            }

            // The divider appears only when both options are shown, so a single option never has a
            // stray separator.
            dividerPanel.Visible = (authenticatorOptionPanel.Visible && securityQuestionOptionPanel.Visible);
        }

        /// <summary>
        /// The authenticator counts as enabled only when the user's configured attribute holds a
        /// non-empty key that TwoFactorAuthentication accepts. Otherwise the set-up link is shown
        /// and given focus.
        /// </summary>
        private void InitializeAuthenticatorOption()
        {
            authenticatorOptionPanel.Visible = true;
            ADUser user = (ADUser)Session["user"];
            // Requires a user in Session["user"]; a missing session user makes this line throw,
            // and Page_Load shows the error.
            string authenticatorKey = user.GetProperty(_pwdAuthenticator.Attribute("attribute").Value);
            TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();

            if (authenticatorKey.Length > 0 && twoFactorAuthentication.IsAuthenticatorKeyValid(authenticatorKey))
            {
                lblAuthenticatorEnabledStatus.Visible = true;
                linkDisableAuthenticator.Visible = true;
                linkSetUpAuthenticator.Visible = false;
            }
            else
            {
                lblAuthenticatorNotEnabledStatus.Visible = true;
                linkSetUpAuthenticator.Visible = true;
                linkSetUpAuthenticator.Focus();
                linkDisableAuthenticator.Visible = false;
            }
        }

        /// <summary>
        /// The stored value decrypts to entries of the form "question=hash" joined by ';'. For
        /// example, with questionsToSetUp = 3, "A=h1;B=h2;C=h3" splits into three entries and
        /// counts as enabled, while two entries count as not set up.
        /// </summary>
        private void InitializeSecurityQuestionOption()
        {
            securityQuestionOptionPanel.Visible = true;
            ADUser user = (ADUser)Session["user"];
            string sqProperty = _pwdSecurityQuestions.Attribute("attribute").Value;
            string sqValue = Utility.GetDecryptedString(user.GetProperty(sqProperty), _sqKey);

            if (sqValue.Length > 0)
            {
                string[] questions = sqValue.Split(';');

                // Requires ViewState["numQuestionsToSetUp"] from InitializePage; a stored set with
                // a different count than currently configured is offered for fresh setup, not for
                // editing.
                if (questions.Length == (int)ViewState["numQuestionsToSetUp"])
                {
                    lblSecurityQuestionEnabledStatus.Visible = true;
                    linkEditSecurityQuestions.Visible = true;
                    List<string> existingQuestions = new List<string>(questions.Length);

                    foreach (string question in questions)
                    {
                        // Keeps only the text before '=', so the session list holds question texts
                        // without their hashes, in stored order; ShowSecurityQuestions uses it in
                        // edit mode.
                        existingQuestions.Add(question.Split('=')[0]);
                    }

                    Session["existingQuestions"] = existingQuestions;
                }
                else
                {
                    lblSecurityQuestionNotEnabledStatus.Visible = true;
                    linkSetUpSecurityQuestions.Visible = true;
                }
            }
            else
            {
                lblSecurityQuestionNotEnabledStatus.Visible = true;
                linkSetUpSecurityQuestions.Visible = true;
                // When the decrypted value is empty, the directory attribute is written back as an
                // empty string.
                user.SetProperty(sqProperty, "");
            }
        }

        /// <summary>
        /// The chosen option is kept in ViewState so SecurityCheckpointButton_Click, on a later
        /// postback, knows which panel to open after the password check.
        /// </summary>
        protected void SetUpAuthenticatorLink_Click(object sender, EventArgs e)
        {
            ViewState["verificationOption"] = Utility.VerificationOption.Authenticator;
            ShowSecurityCheckpoint();
        }

        protected void SetUpSecurityQuestionLink_Click(object sender, EventArgs e)
        {
            ViewState["verificationOption"] = Utility.VerificationOption.SecurityQuestion;
            ShowSecurityCheckpoint();
        }

        protected void EditSecurityQuestionLink_Click(object sender, EventArgs e)
        {
            verificationOptionPanel.Visible = false;
            ViewState["verificationOption"] = Utility.VerificationOption.EditSecurityQuestion;
            ShowSecurityCheckpoint();
        }

        private void ShowVerificationOptions()
        {
            verificationOptionPanel.Visible = true;
            securityCheckpointPanel.Visible = false;
            securityQuestionPanel.Visible = false;
            authenticatorPanel.Visible = false;
        }

        /// <summary>
        /// Disabling the timer stops further ticks, so the return to the options view happens once
        /// per checkpoint pass.
        /// </summary>
        protected void SecurityCheckpointTimer_Tick(object sender, EventArgs e)
        {
            securityCheckpointTimer.Enabled = false;
            ShowVerificationOptions();
        }

        private void ShowSecurityCheckpoint()
        {
            securityCheckpointPanel.Visible = true;
            txtPassword.Focus();
            verificationOptionPanel.Visible = false;
        }

        /// <summary>
        /// Page.IsValid includes ValidatePassword, so the chosen panel opens only after the user
        /// re-enters a correct directory password. Any option other than Authenticator or
        /// SecurityQuestion, which in practice means EditSecurityQuestion, falls to edit mode.
        /// </summary>
        protected void SecurityCheckpointButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    securityCheckpointPanel.Visible = false;
                    securityCheckpointTimer.Enabled = true;
                    Utility.VerificationOption option = (Utility.VerificationOption)ViewState["verificationOption"];

                    if (option == Utility.VerificationOption.Authenticator)
                    {
                        ShowAuthenticator();
                    }
                    else if (option == Utility.VerificationOption.SecurityQuestion)
                    {
                        ShowSecurityQuestions("setup");
                    }
                    else
                    {
                        ShowSecurityQuestions("edit");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Authenticates with a separate ADUser built for the session domain, not the session user,
        /// and disposes it in finally on every path. A thrown exception marks the page invalid and
        /// also shows the error panel.
        /// </summary>
        protected void ValidatePassword(object sender, ServerValidateEventArgs e)
        {
            ADUser user = null;

            try
            {
                user = new ADUser(_application, (string)Session["domainName"]);

                // The typed password is trimmed before it is checked.
                if (user.IsAuthenticated((string)Session["userName"], txtPassword.Text.Trim()))
                {
                    e.IsValid = true;
                }
                else
                {
                    e.IsValid = false;
                    txtPassword.Focus();
                }
            }
            catch (Exception ex)
            {
                e.IsValid = false;
                ShowErrorMessage(ex, "");
            }
            finally
            {
                user?.Dispose();
            }
        }

        /// <summary>
        /// A new secret is generated every time this panel opens, and ViewState carries it to the
        /// validation and enable handlers on the next postback. Reopening the panel therefore
        /// replaces the secret the user's app must match.
        /// </summary>
        private void ShowAuthenticator()
        {
            authenticatorPanel.Visible = true;
            txtVerificationCode.Text = "";
            txtVerificationCode.Focus();
            TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();
            string appName = _authenticator.Attribute("appName").Value;
            // The out value barcodeImageUrl is the text encoded into the QR image, not an image
            // address.
            ViewState["userSecretKey"] = twoFactorAuthentication.GetAuthenticatorSecretKey((string)Session["userName"], appName, out string barcodeImageUrl);
            imgBarcode.ImageUrl = GetQRCodeUrl(barcodeImageUrl);
        }

        /// <summary>
        /// Builds a QR code with error correction level Q at 20 pixels per module, saves it as PNG
        /// and returns it as a base64 data URI, so the image is embedded in the page without a
        /// separate request. Both the bitmap and the stream are disposed by the using blocks.
        /// </summary>
        private string GetQRCodeUrl(string code)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(code, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);

            using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    qrCodeImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] imageBytes = stream.ToArray();
                    return "data:image/png;base64," + Convert.ToBase64String(imageBytes);
                }
            }
        }

        /// <summary>
        /// Compares the trimmed code against the secret held in ViewState by ShowAuthenticator. Any
        /// exception counts as invalid and shows the error panel.
        /// </summary>
        protected void ValidateAuthenticationCode(object sender, ServerValidateEventArgs e)
        {
            try
            {
                TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();

                if (twoFactorAuthentication.IsAuthenticatorCodeValid((string)ViewState["userSecretKey"], txtVerificationCode.Text.Trim()))
                {
                    e.IsValid = true;
                }
                else
                {
                    e.IsValid = false;
                }
            }
            catch (Exception ex)
            {
                e.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Saves the verified secret to the user's configured directory attribute and empties the
        /// lockout duration attribute. It then flips the status labels and links to enabled, writes
        /// the audit log and sends the email (each only if configured), pauses the thread for 500
        /// ms and shows the options view.
        /// </summary>
        protected void EnableAuthenticatorButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    ADUser user = (ADUser)Session["user"];
                    user.SetProperty(_pwdAuthenticator.Attribute("attribute").Value, (string)ViewState["userSecretKey"]);
                    string lockoutDurationAttribute = _passwordSettings.IdentityVerification.Attribute("lockoutDurationAttribute").Value;
                    user.SetProperty(lockoutDurationAttribute, "");
                    lblAuthenticatorEnabledStatus.Visible = true;
                    lblAuthenticatorNotEnabledStatus.Visible = false;
                    linkDisableAuthenticator.Visible = true;
                    linkSetUpAuthenticator.Visible = false;
                    string verificationOption = _authenticator.Attribute("label").Value;
                    WriteToLogFile(verificationOption);
                    SendEmailNotification(verificationOption);
                    Thread.Sleep(500);
                    ShowVerificationOptions();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Empties the authenticator attribute; InitializeAuthenticatorOption treats an empty value
        /// as not enabled. Only the status labels and links change here, and no other panel
        /// visibility is changed.
        /// </summary>
        protected void DisableAuthenticatorButton_Click(object sender, EventArgs e)
        {
            ADUser user = (ADUser)Session["user"];
            user.SetProperty(_pwdAuthenticator.Attribute("attribute").Value, "");
            lblAuthenticatorNotEnabledStatus.Visible = true;
            lblAuthenticatorEnabledStatus.Visible = false;
            linkSetUpAuthenticator.Visible = true;
            linkDisableAuthenticator.Visible = false;
        }

        /// <summary>
        /// mode is "setup" or "edit". Each visible field gets a one-row-plus-options dropdown
        /// table: in setup the first row is defaultValue, and in edit it is the question already
        /// saved for that position.
        /// </summary>
        private void ShowSecurityQuestions(string mode)
        {
            verificationOptionPanel.Visible = false;
            securityQuestionPanel.Visible = true;
            securityQuestion1.SetFocus();
            string reqErrMessage = _appSettings.RequiredFieldErrorMessage;
            string questionLabel = _securityQuestions.Attribute("questionLabel").Value;
            string answerLabel = _securityQuestions.Attribute("answerLabel").Value;
            string defaultValue = _pwdSecurityQuestions.Attribute("defaultValue").Value;
            List<string> questionList = _passwordSettings.GetQuestionList();
            List<string> existingQuestions = null;
            // Each field takes optionsPerQuestion entries from questionList in order, so the list
            // needs at least numQuestionsToSetUp × optionsPerQuestion entries, or
            // questionList[index] throws.
            int optionsPerQuestion = Convert.ToInt32(_pwdSecurityQuestions.Attribute("optionsPerQuestion").Value);
            int numQuestionsToSetUp;
            SecurityQuestionField question;
            DataTable dataSource;
            DataRow dataRow;
            int index;

            if (mode == "edit")
            {
                securityQuestionPanel.GroupingText = (_verificationTab.Attribute("editLinkText").Value + " " + _securityQuestions.Attribute("label").Value);
                lblSecurityQuestionHeader.Text = _securityQuestions.Attribute("editHeaderText").Value;
                existingQuestions = (List<string>)Session["existingQuestions"];
                numQuestionsToSetUp = existingQuestions.Count;
                // In edit mode the first row already holds the saved question, so one fewer list
                // option keeps every dropdown the same length. With optionsPerQuestion = 5 and 3
                // questions, setup uses 15 list entries and edit uses 12.
                optionsPerQuestion--;

                foreach (string existingQuestion in existingQuestions)
                {
                    // Removes saved questions from the pool so a field never shows, among its
                    // other options, a question that another field already holds.
                    questionList.Remove(existingQuestion);
                }
            }
            else
            {
                securityQuestionPanel.GroupingText = (_verificationTab.Attribute("setupLinkText").Value + " " + _securityQuestions.Attribute("label").Value);
                lblSecurityQuestionHeader.Text = _securityQuestions.Attribute("setupHeaderText").Value;
                numQuestionsToSetUp = (int)ViewState["numQuestionsToSetUp"];
            }

            // index is shared across all fields, so each field draws distinct questions: with 4
            // options each, field 1 gets entries 0 to 3, field 2 gets 4 to 7, and so on.
            index = 0;

            for (int i = 1; i <= numQuestionsToSetUp; i++)
            {
                question = (SecurityQuestionField)securityQuestionPanel.FindControl(string.Format("securityQuestion{0}", i));
                question.Visible = true;
                question.QuestionRequiredErrorMessage = (questionLabel + reqErrMessage);
                question.AnswerRequiredErrorMessage = (answerLabel + reqErrMessage);
                question.Mode = mode;
                dataSource = new DataTable();
                dataSource.Columns.Add(new DataColumn("text", typeof(string)));
                dataSource.Columns.Add(new DataColumn("value", typeof(string)));
                dataRow = dataSource.NewRow();

                if (mode == "edit")
                {
                    dataRow["text"] = existingQuestions[i - 1];
                    dataRow["value"] = existingQuestions[i - 1];
                }
                else
                {
                    dataRow["text"] = defaultValue;
                    dataRow["value"] = defaultValue;
                }

                dataSource.Rows.Add(dataRow);

                for (int j = 1; j <= optionsPerQuestion; j++)
                {
                    dataRow = dataSource.NewRow();
                    dataRow["text"] = questionList[index];
                    dataRow["value"] = questionList[index];
                    dataSource.Rows.Add(dataRow);
                    index++;
                }

                question.DataSource = dataSource;
                // The answer box is cleared, so in edit mode the user re-enters every answer.
                question.AnswerValue = "";
            }
        }

        /// <summary>
        /// All ten fields are wired to one handler in OnInit so their events are hooked up before
        /// postback events are raised.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            securityQuestion1.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion2.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion3.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion4.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion5.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion6.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion7.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion8.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion9.EventHandler += new EventHandler(SecurityQuestion_eventHandler);
            securityQuestion10.EventHandler += new EventHandler(SecurityQuestion_eventHandler);

            base.OnInit(e);
        }

        /// <summary>
        /// Takes the fourth '_'-separated segment of the sender's ClientID as the field ID inside
        /// securityQuestionPanel, then moves focus to that field's txtAnswer box. A ClientID with
        /// fewer than four segments throws here, outside any catch.
        /// </summary>
        protected void SecurityQuestion_eventHandler(object sender, EventArgs e)
        {
            string[] sqIdArray = ((Control)sender).ClientID.Split('_');
            string sqId = sqIdArray[3];
            SecurityQuestionField question = (SecurityQuestionField)securityQuestionPanel.FindControl(sqId);
            question.SetFocus();
            RadTextBox txtAnswer = (RadTextBox)question.FindControl("txtAnswer");
            txtAnswer.Focus();
        }

        /// <summary>
        /// Each answer, uppercased, must not occur inside its own uppercased question, and no two
        /// answers may match after uppercasing. For example, the answer "pet" for "What is your
        /// pet's name?" fails the first test, and "Rex" with "rex" fails the second. The first
        /// failure stops the loop, so only one message is shown.
        /// </summary>
        protected void ValidateSecurityAnswers(object sender, ServerValidateEventArgs e)
        {
            // When Page.IsValid is already false at this point, no check runs and e.IsValid keeps
            // its incoming value.
            if (Page.IsValid)
            {
                try
                {
                    string question = "";
                    string answer = "";
                    List<string> currentAnswers = new List<string>();
                    string errMessage = "";
                    SecurityQuestionField field;
                    int numQuestionsToSetUp = (int)ViewState["numQuestionsToSetUp"];
                    bool answerErrorCode = false;

                    for (int i = 1; i <= numQuestionsToSetUp; i++)
                    {
                        field = (SecurityQuestionField)securityQuestionPanel.FindControl(string.Format("securityQuestion{0}", i));
                        question = field.QuestionValue.ToUpper();
                        answer = field.AnswerValue.ToUpper();

                        // An empty answer is contained in every string, so it always fails this
                        // test.
                        if (!question.Contains(answer))
                        {
                            e.IsValid = true;
                        }
                        else
                        {
                            e.IsValid = false;
                            answerErrorCode = true;
                            break;
                        }

                        if (!currentAnswers.Contains(answer))
                        {
                            currentAnswers.Add(answer);
                            e.IsValid = true;
                        }
                        else
                        {
                            e.IsValid = false;
                            break;
                        }
                    }

                    if (e.IsValid)
                    {
                        securityQuestionValidationPanel.Visible = false;
                    }
                    else
                    {
                        // answerErrorCode separates the two failure kinds, because e.IsValid alone
                        // cannot tell which test broke the loop.
                        if (answerErrorCode)
                        {
                            errMessage = _securityQuestions.Attribute("invalidAnswerErrorMessage").Value;
                        }
                        else
                        {
                            errMessage = _securityQuestions.Attribute("uniqueAnswersErrorMessage").Value;
                        }

                        securityQuestionValidationPanel.Visible = true;
                        lblSecurityQuestionValidation.Text = errMessage;
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex, "");
                }
            }
        }

        /// <summary>
        /// Rebuilds "question=hash;…" from the visible fields, hashing each answer uppercased so
        /// later comparisons ignore case, then encrypts the whole string into the configured
        /// attribute and empties the lockout duration attribute.
        /// </summary>
        protected void UpdateSecurityQuestionButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    ADUser user = (ADUser)Session["user"];

                    // When ValidUser is false nothing is saved, logged or emailed, but the pause
                    // and the return to the options view still happen.
                    if (user.ValidUser)
                    {
                        int numQuestionsToSetUp = (int)ViewState["numQuestionsToSetUp"];
                        List<string> existingQuestions = new List<string>(numQuestionsToSetUp);
                        Dictionary<string, string> sqDictionary = new Dictionary<string, string>();
                        SecurityQuestionField question;

                        for (int i = 1; i <= numQuestionsToSetUp; i++)
                        {
                            question = (SecurityQuestionField)securityQuestionPanel.FindControl(string.Format("securityQuestion{0}", i));
                            existingQuestions.Add(question.QuestionValue);
                            // If two fields hold the same question text, Dictionary.Add throws and
                            // the catch shows the error panel before anything is written.
                            sqDictionary.Add(question.QuestionValue, question.AnswerValue);
                        }

                        // Refreshes the session list so a later edit in this session starts from
                        // the questions just saved.
                        Session["existingQuestions"] = existingQuestions;
                        StringBuilder sb = new StringBuilder();

                        foreach (KeyValuePair<string, string> pair in sqDictionary)
                        {
                            sb.Append(pair.Key);
                            sb.Append("=");
                            sb.Append(Utility.GetHashedValue(pair.Value.ToUpper(), _sqKey, true));
                            sb.Append(";");
                        }

                        // TrimEnd removes only the final separator, giving exactly the format
                        // InitializeSecurityQuestionOption splits on ';' and '='.
                        string sqValue = Utility.GetEncryptedString(sb.ToString().TrimEnd(';'), _sqKey);
                        string sqProperty = _pwdSecurityQuestions.Attribute("attribute").Value;
                        user.SetProperty(sqProperty, sqValue);
                        string lockoutDurationAttribute = _passwordSettings.IdentityVerification.Attribute("lockoutDurationAttribute").Value;
                        user.SetProperty(lockoutDurationAttribute, "");

                        lblSecurityQuestionEnabledStatus.Visible = true;
                        lblSecurityQuestionNotEnabledStatus.Visible = false;
                        linkEditSecurityQuestions.Visible = true;
                        linkSetUpSecurityQuestions.Visible = false;
                        string verificationOption = _securityQuestions.Attribute("label").Value;
                        WriteToLogFile(verificationOption);
                        SendEmailNotification(verificationOption);
                    }

                    Thread.Sleep(500);
                    ShowVerificationOptions();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        protected void SendSmsButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    string phoneNumber = ("+15555550100");

                    string message = "Your security code for DirectoryPassword is: ";
                    TwoFactorAuthentication twoFactorAuthentication = new TwoFactorAuthentication();
                    twoFactorAuthentication.SendTwilioSms(phoneNumber, message);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Hides every setup panel and the checkpoint and shows the option list; the timer is left
        /// as it is.
        /// </summary>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            ShowVerificationOptions();
        }

        /// <summary>
        /// Writes an audit entry naming the verification option only when auditing is enabled. The
        /// user is recorded as the session's netBioName and userName joined by a backslash, along
        /// with the request's remote host and address.
        /// </summary>
        private void WriteToLogFile(string option)
        {
            if (Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value))
            {
                string userName = Session["netBioName"] + @"\" + Session["userName"];
                LogFileGenerator logFileGenerator = new LogFileGenerator(_application, (string)Session["logFileFolder"], (string)Session["logFileHeader"], userName, Request.ServerVariables["REMOTE_HOST"],
                    Request.ServerVariables["REMOTE_ADDR"], "");

                logFileGenerator.CreateLogFile(option);
            }
        }

        /// <summary>
        /// Sends a notification only when the tab's emailNotification element has enabled="true".
        /// It uses the ADPerson from Session["person"], the SMTP settings and the template folder,
        /// with the option's label as the subject of the message.
        /// </summary>
        private void SendEmailNotification(string verificationOption)
        {
            XElement element = _verificationTab.Element("emailNotification");

            if (Utility.IsTrue(element.Attribute("enabled").Value))
            {
                ADPerson person = (ADPerson)Session["person"];
                EmailGenerator emailGenerator = new EmailGenerator(person, _appSettings.EmailSmtp, element, Server.MapPath(_emailFolder), "", null);
                emailGenerator.SendEmail(verificationOption);
            }
        }

        /// <summary>
        /// Replaces the whole content panel with the error panel, so after any failure the user
        /// sees only the message. Every caller passes an empty message, leaving the text to
        /// ErrorMessages.GetErrorMessage and the exception.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errMessages = new ErrorMessages();
            lblError.Text = errMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
