/*
 * A web user control that lets a signed-in user change their directory password, driven by two XML
 * settings files that are reloaded on every request. On first load, and only when the tab is
 * marked visible, InitializePage fills labels, validator messages, the policy text and the
 * strength indicator, and keeps the policy regex in ViewState. On submit, the ValidatePassword
 * server validator re-checks the current password against the session's domain and screens the new
 * one. UpdatePasswordButton_Click then changes the password through the session's ADUser, logs,
 * emails and shows a timed confirmation. Any failure replaces the content panel with the error
 * panel until Cancel restores it.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.DirectoryServices.AccountManagement;
using Zennotec.Common;

namespace Zennotec.DirectoryUpdate
{
    public partial class PasswordChange : UserControl
    {
        #region Private Variables

        /// <summary>
        /// Control fields do not survive postbacks, so these are rebuilt in Page_Load each time;
        /// the validator and click handlers run after Load and depend on them being set.
        /// </summary>
        AppSettings _appSettings;
        PasswordSettings _pwdSettings;
        readonly Utility.Application _application = Utility.Application.DirectoryUpdate;
        XElement _pwdChangeTab;
        /// <summary>
        /// App-relative template folder, mapped to a physical path only when a notification is
        /// sent.
        /// </summary>
        const string  _emailFolder = "~/EmailTemplates/";

        #endregion


        #region List of Event Handlers

        protected void Page_Load(Object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _pwdSettings = new PasswordSettings(Server.MapPath("~/Settings/PasswordSettings.xml"));
                _pwdChangeTab = _appSettings.PasswordChangeTab;

               
                // Setup runs on the first request only; postbacks rely on view state for control
                // text and for the stored regex, and a hidden tab is never initialized.
                if (!Page.IsPostBack)
                {
                    if (Utility.IsTrue(_pwdChangeTab.Attribute("visible").Value))
                    {
                        InitializePage();
                        txtCurrentPassword.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                // An empty message makes ShowErrorMessage derive the text from the exception.
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported: current password,
        /// then policy regex, then, if blocked strings are enabled, user name and blocked strings.
        /// For example, a wrong current password yields the current-password message whatever the
        /// new password is.
        /// </summary>
        protected void ValidatePassword(Object sender, ServerValidateEventArgs e)
        {
            ADUser user = null;
            var newPassword = txtNewPassword.Text.Trim();
            
            try
            {
                //Check if the user has logged into the system using his/her current password
                user = new ADUser(_application, (string)Session["domainName"]);
                
                if (user.IsAuthenticated((string)Session["userName"], txtCurrentPassword.Text.Trim()))
                {
                    //Check if the new password matches the account policy regex
                    if (!Utility.IsMatchRegex(newPassword, (string)ViewState["passwordRegex"]))
                    {
                        e.IsValid = false;
                        passwordValidator.ErrorMessage = _pwdChangeTab.Attribute("invalidNewPasswordErrorMessage").Value;
                        txtCurrentPassword.Focus();
                    }

                    //Check if the new password contains the user name
                    else if ((bool)_pwdSettings.BlockedStrings.Attribute("enabled"))
                    {
                        if (_pwdSettings.ContainsUserName((string)Session["userName"], newPassword))
                        {
                            e.IsValid = false;
                            passwordValidator.ErrorMessage = _pwdChangeTab.Attribute("blockUserNameErrorMessage").Value;
                            txtCurrentPassword.Focus();
                        }

                        //Check if the new password contain any of the blocked strings
                        else
                        {
                            string blockedString;

                            if (_pwdSettings.ContainsBlockedString(newPassword, out blockedString))
                            {
                                e.IsValid = false;
                                // The matched string is appended after a space so the user sees
                                // which text was rejected.
                                passwordValidator.ErrorMessage = _pwdChangeTab.Attribute("blockedStringErrorMessage").Value + " " + blockedString;
                                txtCurrentPassword.Focus();
                            }
                            else
                            {
                                e.IsValid = true;
                            }
                        }
                    }
                    else
                    {
                        e.IsValid = true;
                    }
                }
                else
                {
                    e.IsValid = false;
                    passwordValidator.ErrorMessage = _pwdChangeTab.Attribute("invalidCurrentPasswordErrorMessage").Value;
                    txtCurrentPassword.Focus();
                }
            }
            catch (Exception ex)
            {
                e.IsValid = false;

                // This directory error is matched by its message text and reported with the
                // configured new-password message instead of the raw exception.
                if (ex.Message.Contains("The server cannot handle directory requests"))
                {
                    ShowErrorMessage(null, _pwdChangeTab.Attribute("invalidNewPasswordErrorMessage").Value);
                }
                else
                {
                    ShowErrorMessage(ex, "");
                }
            }
            finally
            {
                // Runs whether validation passed, failed or threw, so the directory connection is
                // always released.
                if (user != null) user.Dispose();
            }
        }

        /// <summary>
        /// Page.IsValid is only true when ValidatePassword and the field validators all passed. The
        /// change itself uses the ADUser held in the session, not the one created during
        /// validation.
        /// </summary>
        protected void UpdatePasswordButton_Click(Object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                try
                {
                    //Send the new password
                    ADUser user = (ADUser)Session["user"];
                    // Both values are trimmed, matching what ValidatePassword checked.
                    user.ChangePassword(txtCurrentPassword.Text.Trim(), txtNewPassword.Text.Trim());

                    // Logging and email happen only after ChangePassword returns without throwing.
                    WriteToLogFile();
                    SendEmailNotification();

                    System.Threading.Thread.Sleep(500);

                    confirmationMessagePanel.Visible = true;
                    // ConfirmationMessageTimer_Tick hides the panel and stops the timer on its
                    // first tick.
                    confirmationMessageTimer.Enabled = true;
                }
                catch (PasswordException)
                {
                    string message = new ErrorMessages(_application).GetInvalidPasswordRequestErrorMessage();
                    ShowErrorMessage(null, message);
                }
                catch (InvalidOperationException ex)
                {
                    ShowErrorMessage(ex, "");
                }
                catch (NotSupportedException ex)
                {
                    ShowErrorMessage(ex, "");
                }
                catch (Exception ex)
                {
                    ErrorMessages errorMessages = new ErrorMessages(_application);

                    // Detection depends on the exception's message wording, so a differently
                    // worded message falls through to the generic display.
                    if (ex.Message.Contains("The LDAP server is unavailable"))
                    {
                        ShowErrorMessage(null, errorMessages.GetUnavailableLdapServerErrorMessage());
                    }
                    else
                    {
                        ShowErrorMessage(ex, "");
                    }
                }
            }
        }

        /// <summary>
        /// Clears all three fields and swaps the error panel back for the form, the only way back
        /// after ShowErrorMessage hides it.
        /// </summary>
        protected void CancelButton_Click(Object sender, EventArgs e)
        {
            txtCurrentPassword.Text = "";
            txtNewPassword.Text = "";
            txtConfirmNewPassword.Text = "";

            txtCurrentPassword.Focus();

            contentPanel.Visible = true;
            errorPanel.Visible = false;
        }

        protected void ConfirmationMessageTimer_Tick(Object sender, EventArgs e)
        {
            confirmationMessagePanel.Visible = false;
            confirmationMessageTimer.Enabled = false;
        }

        #endregion

        #region Private Methods

        void InitializePage()
        {
            lblPasswordPolicyHeader.Text = _pwdSettings.PasswordPolicies.Attribute("text").Value;
            lblPasswordChangeHeader.Text = _pwdChangeTab.Attribute("headerText").Value;
            lblCurrentPassword.InnerText = _pwdChangeTab.Attribute("currentPasswordLabel").Value;
            lblNewPassword.InnerText = _pwdChangeTab.Attribute("newPasswordLabel").Value;
            lblConfirmNewPassword.InnerText = _pwdChangeTab.Attribute("confirmPasswordLabel").Value;
            btnUpdatePassword.Text = _pwdChangeTab.Attribute("updateButtonText").Value;
            btnCancelPasswordChange.Text = _pwdChangeTab.Attribute("cancelButtonText").Value;
            lblConfirmationMessage.Text = _pwdChangeTab.Attribute("confirmationMessage").Value;
            // The header is the error icon followed by the configured text.
            passwordChangeValidation.HeaderText = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;

            var requiredFieldErrorMessage = _appSettings.RequiredFieldErrorMessage;
            // Each message is the label text plus a shared suffix, so a label "New Password" with
            // suffix " is required." reads "New Password is required."
            reqCurrentPasswordValidator.ErrorMessage = lblCurrentPassword.InnerText + requiredFieldErrorMessage;
            reqNewPasswordValidator.ErrorMessage = lblNewPassword.InnerText + requiredFieldErrorMessage;
            reqConfirmNewPasswordValidator.ErrorMessage = lblConfirmNewPassword.InnerText + requiredFieldErrorMessage;
            compareValidator.ErrorMessage = _pwdChangeTab.Attribute("unmatchedPasswordsErrorMessage").Value;

            string passwordRegex;
            int preferredLength, minLowerCase, minUpperCase, minNumeric, minSymbol;
            // One call returns the display text and, through out parameters, the regex and the
            // counts used below; only the regex is kept for postbacks.
            lblPasswordPolicies.Text = _pwdSettings.GetPasswordPolicies(out passwordRegex, out preferredLength, out minLowerCase, out minUpperCase, out minNumeric, out minSymbol);
            ViewState["passwordRegex"] = passwordRegex;

            var strengthIndicator = _pwdSettings.PasswordStrengthIndicator;

            // The counts configure only the client-side strength indicator and are ignored when it
            // is disabled.
            if ((bool)strengthIndicator.Attribute("enabled"))
            {
                txtNewPassword.PasswordStrengthSettings.ShowIndicator = true;
                txtNewPassword.PasswordStrengthSettings.TextStrengthDescriptions = strengthIndicator.Attribute("textStrengthDescriptions").Value;
                txtNewPassword.PasswordStrengthSettings.PreferredPasswordLength = preferredLength;
                txtNewPassword.PasswordStrengthSettings.MinimumLowerCaseCharacters = minLowerCase;
                txtNewPassword.PasswordStrengthSettings.MinimumUpperCaseCharacters = minUpperCase;
                txtNewPassword.PasswordStrengthSettings.MinimumNumericCharacters = minNumeric;
                txtNewPassword.PasswordStrengthSettings.MinimumSymbolCharacters = minSymbol;
            }
        }

        void WriteToLogFile()
        {
            // Nothing is written unless auditing is enabled in AppSettings.
            var enableAuditing = Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value);

            if (enableAuditing)
            {
                var logFilePath = (string)Session["logFileFolder"];
                var logFileHeader = (string)Session["logFileHeader"];
                var user = (string)Session["netBioName"] + "\\" + (string)Session["userName"];
                var host = Request.ServerVariables["REMOTE_HOST"];
                var ipAddress = Request.ServerVariables["REMOTE_ADDR"];
                // The tab's title is recorded as the action.
                var action = _pwdChangeTab.Attribute("title").Value;
                var logFileGenerator = new LogFileGenerator(_application, logFilePath, logFileHeader, user, host, ipAddress, "");

                logFileGenerator.CreateLogFile(action);
            }
        }

        void SendEmailNotification()
        {
            var notification = _pwdChangeTab.Element("emailNotification");
            // The emailNotification element must exist under the tab, or reading its attribute
            // throws.
            var isEnabled = Utility.IsTrue(notification.Attribute("enabled").Value);

            if (isEnabled)
            { 
                var person = (ADPerson)Session["person"];           
                var emailSmtp = _appSettings.EmailSmtp;
                var emailFolder = Server.MapPath(_emailFolder);
                var emailGenerator = new EmailGenerator(person, emailSmtp, notification, emailFolder, "", null);
                emailGenerator.SendEmail("");    
            }
        }

        /// <summary>
        /// Callers pass either an exception with an empty message or a null exception with prepared
        /// text; GetErrorMessage chooses between them. The form stays hidden until Cancel.
        /// </summary>
        void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            
            lblError.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
        
        #endregion
    }
}
