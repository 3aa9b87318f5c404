/*
 * Runs a multi-step self-service password reset and account unlock page against a directory. The
 * user names an account and domain, proves identity with an authenticator code or security
 * questions, then either unlocks the account or sets a new password. Each step is a panel;
 * handlers hide one panel and show the next, and the cancel, finish and session-timer handlers
 * return to the first. The looked-up ADUser, the decrypted question string and the expected answer
 * hashes travel between postbacks in Session, while the user name and password regex travel in
 * ViewState. Settings XML is read on every request, but labels and validators are set up only on
 * the first GET, after the license and settings-version checks pass.
 */
using System;
using System.IO;
using System.Xml;
using System.Web.UI;
using System.Xml.Linq;
using System.Threading;
using System.Text;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI.WebControls;
using System.DirectoryServices.AccountManagement;
using Telerik.Web.UI;
using Zennotec.Common;

namespace Zennotec.DirectoryPassword
{
    public partial class Default : Page
    {
        /// <summary>
        /// Passed to Utility.GetDecryptedString in HasSecurityQuestions and to
        /// Utility.GetHashedValue in AreAnswersCorrect, so both reading the stored questions and
        /// comparing typed answers depend on this one value.
        /// </summary>
        const string _sqKey = "SECURITY_QUESTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Identifies this page to the shared helpers: registry lookup, license check, error
        /// messages, directory objects and the log file.
        /// </summary>
        const Utility.Application _application = Utility.Application.DirectoryPassword;

        /// <summary>
        /// Rebuilt at the start of every Page_Load, so every postback handler can read it.
        /// </summary>
        AppSettings _appSettings;
        /// <summary>
        /// Loaded on the first GET only after the file is found, and reloaded on every postback
        /// without the version check.
        /// </summary>
        PasswordSettings _pwdSettings;
        /// <summary>
        /// Set only by ValidateLicenseKey, which runs on the first GET, so it is not set during
        /// postbacks.
        /// </summary>
        string _domainName;
        /// <summary>
        /// Virtual folder of email templates, mapped to a physical path in SendEmailNotification.
        /// </summary>
        const string _emailFolder = "~/EmailTemplates/";
        /// <summary>
        /// This and the next field are filled by ValidateIdentityVerification and read by
        /// UserIdentityButton_Click in the same request. As plain fields they are not kept across
        /// postbacks, so later steps rely on the radio buttons instead.
        /// </summary>
        bool _authenticatorSetUp;
        bool _securityQuestionSetUp;

        #region Page Event Handlers

        /// <summary>
        /// On the first GET the license and settings versions are checked before any panel is set
        /// up. On postbacks only the password settings are reloaded, because control text and
        /// validators keep their state. Any exception, including the ones ValidateLicenseKey
        /// throws, ends in the error panel.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Loaded before the IsPostBack branch because both branches and all handlers need
                // it.
                string appSettingsFile = Server.MapPath("~/Settings/AppSettings.xml");
                _appSettings = new AppSettings(appSettingsFile);
                // The value is passed straight to File.Exists and PasswordSettings without
                // MapPath, so it is used as a physical path.
                string pwdSettingsFile = _appSettings.DefaultPage.Attribute("passwordSettingFile").Value;

                if (!IsPostBack)
                {
                    // Throws on an invalid or expired license; the catch below turns that into the
                    // error panel, and none of the Initialize calls run.
                    ValidateLicenseKey();
                    string appSettingsVersion = GetVersion(appSettingsFile);

                    // An empty path or a missing file shows the not-found message instead of
                    // failing inside PasswordSettings.
                    if (pwdSettingsFile.Length > 0 && File.Exists(pwdSettingsFile))
                    {
                        _pwdSettings = new PasswordSettings(pwdSettingsFile);
                        string pwdSettingsVersion = GetVersion(pwdSettingsFile);

                        // Both files carry a version in their top-level XML comment. The page is
                        // only set up when the two versions match, so a settings file written for
                        // a different version is refused.
                        if (Utility.IsEqual(appSettingsVersion, pwdSettingsVersion))
                        {
                            // Each Initialize method only fills text and validator settings for
                            // its panel, so their order does not matter. InitializePasswordReset
                            // must run here because it stores the password regex in ViewState for
                            // ValidatePassword.
                            InitializePage();
                            InitializeUserIdentity();
                            InitializeIdentityVerification();
                            InitializeAuthenticator();
                            InitializeSecurityQuestions();
                            InitializePasswordReset();
                            InitializeAccountUnlock();
                        }
                        else
                        {
                            ErrorMessages errorMessages = new ErrorMessages();
                            ShowErrorMessage(null, errorMessages.GetInvalidPasswordSettingsErrorMessage(_application, appSettingsVersion));
                        }
                    }
                    else
                    {
                        ErrorMessages errorMessages = new ErrorMessages();
                        ShowErrorMessage(null, errorMessages.GetPasswordSettingsNotFoundErrorMessage(pwdSettingsFile, appSettingsVersion));
                    }
                }
                else
                {
                    // Reloaded on every postback because the validators and handlers read password
                    // settings, and fields do not survive between requests.
                    _pwdSettings = new PasswordSettings(pwdSettingsFile);

                    // Keeps the cursor in the new-password box after a failed reset postback.
                    if (passwordResetPanel.Visible)
                    {
                        txtPassword.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                // An empty message with a non-null exception lets ErrorMessages build the text
                // from the exception.
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Returns the last space-separated word of the document's first top-level XML comment. For
        /// example, a comment reading " Version 3.2.4 " is trimmed and split into "Version" and
        /// "3.2.4", so the result is "3.2.4".
        /// </summary>
        private string GetVersion(string file)
        {
            // <!-- Version 3.2.4 ... --> XML comment statement
            XmlDocument document = new XmlDocument();
            document.Load(file);
            // "comment()" is evaluated against the document node, so only a comment outside the
            // root element counts. Without one, SelectSingleNode returns null and the call throws,
            // which Page_Load's catch reports.
            string[] split = document.SelectSingleNode("comment()").Value.TrimStart().TrimEnd().Split(' ');
            return split[split.Length - 1];
        }

        /// <summary>
        /// Checks the license for the first domain stored in the registry and tells the master page
        /// which edition to show. On failure it throws with a localized message rather than
        /// returning, so the caller's catch stops page setup.
        /// </summary>
        private void ValidateLicenseKey()
        {
            RegistryHelper registryHelper = new RegistryHelper(_application);

            NameValueCollection domainCollection = registryHelper.GetDomainCollection();
            // Only the first registry entry is checked, although PopulateDomainList offers every
            // entry in the dropdown.
            _domainName = domainCollection[0];
            bool isValidDomain;
            int numOfUsers;
            bool isFreeEdition;

            // The out values are read even when the check fails: isValidDomain then selects
            // between the invalid-key and expired messages.
            if (Utility.IsValidVersion(_application, _domainName, out isValidDomain, out numOfUsers, out isFreeEdition))
            {
                if (isValidDomain)
                {
                    // A valid domain shows the full edition, so no user count is passed. Otherwise
                    // numOfUsers is passed to the master page.
                    Master.SetVersion(true, 0);
                }
                else
                {
                    Master.SetVersion(false, numOfUsers);
                }
            }
            else
            {
                // A key that matches the domain but fails the check is reported as invalid;
                // otherwise the license is reported as expired.
                ErrorMessages errorMessages = new ErrorMessages(_application);

                if (isValidDomain)
                {
                    throw new Exception(errorMessages.GetInvalidKeyErrorMessage(_domainName));
                }
                else
                {
                    throw new Exception(errorMessages.GetExpirationErrorMessage());
                }
            }
        }

        #endregion Page Event Handlers

        #region Page Initializers

        /// <summary>
        /// Applies the shared button captions and the session timeout from the DefaultPage settings
        /// element. Every continue button also gets the icon markup from Utility.GetContinueIcon
        /// appended to its text.
        /// </summary>
        private void InitializePage()
        {
            XElement defaultPage = _appSettings.DefaultPage;
            string continueButtonText = defaultPage.Attribute("continueButtonText").Value + Utility.GetContinueIcon();
            btnUserIdentity.Text = continueButtonText;
            btnIdentityVerification.Text = continueButtonText;
            btnSecurityQuestions.Text = continueButtonText;
            btnAuthenticator.Text = continueButtonText;
            btnAccountUnlock.Text = continueButtonText;
            string cancelButtonText = defaultPage.Attribute("cancelButtonText").Value;
            btnCancelVerification.Text = cancelButtonText;
            btnCancelSecurityQuestions.Text = cancelButtonText;
            btnCancelAuthenticator.Text = cancelButtonText;
            btnCancelAccountUnlock.Text = cancelButtonText;
            btnCancelPasswordReset.Text = cancelButtonText;
            btnPasswordReset.Text = defaultPage.Attribute("submitButtonText").Value;
            btnFinish.Text = defaultPage.Attribute("finishButtonText").Value;

            // Set the session timeout.
            sessionTimer.Interval = Utility.GetTimeout(_appSettings.DefaultPage.Attribute("sessionTimeout").Value);
        }

        /// <summary>
        /// Sets up the first panel: labels, the domain row, the required-field message, the
        /// optional CAPTCHA and the domain list. The CAPTCHA row is only turned on here, so when it
        /// is disabled it keeps its markup visibility.
        /// </summary>
        private void InitializeUserIdentity()
        {
            // Initialize user identity panel.
            XElement userIdentity = _appSettings.UserIdentity;
            lblUserIdentityHeader.Text = userIdentity.Attribute("headerText").Value;
            lblUserName.InnerHtml = userIdentity.Attribute("userNameLabel").Value;
            lblDomain.InnerHtml = userIdentity.Attribute("domainLabel").Value;
            domainRow.Visible = Utility.IsTrue(userIdentity.Attribute("domainVisible").Value);

            // Setup validation.
            userIdentityValidation.HeaderText = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;
            // The label text comes first in the message, so with the label "User name" the message
            // starts "User name" followed by the shared required-field suffix.
            reqUserNameValidator.ErrorMessage = lblUserName.InnerHtml + _appSettings.RequiredFieldErrorMessage;

            // Setup CAPTCHA.
            XElement captcha = _appSettings.Captcha_DP;

            // All CAPTCHA attributes are read only when it is visible. int.Parse throws on a
            // non-numeric length, which Page_Load reports.
            if (Utility.IsTrue(captcha.Attribute("visible").Value))
            {
                captcharRow.Visible = true;
                lblCaptcha.InnerHtml = captcha.Attribute("text").Value;
                // The length attribute sets how many characters the CAPTCHA image shows.
                radCaptcha.CaptchaImage.TextLength = int.Parse(captcha.Attribute("length").Value);
                radCaptcha.CaptchaLinkButtonText = captcha.Attribute("refreshButtonText").Value;
                radCaptcha.ErrorMessage = captcha.Attribute("errorMessage").Value;
            }

            // Initialize domain list.
            PopulateDomainList(userIdentity.Attribute("defaultDomain").Value);

            // Set the initial focus.
            txtUserName.Focus();
        }

        /// <summary>
        /// Resets the page to the first step. It clears the greeting and user name, hides every
        /// other panel and the error panel, and stops the session timer, which
        /// UserIdentityButton_Click starts again.
        /// </summary>
        private void ShowUserIdentityPanel()
        {
            userIdentityPanel.Visible = true;
            contentPanel.Visible = true;
            // Clears the greeting that ValidateUserIdentity placed in the master page header.
            Master.FormHeader = "";
            txtUserName.Text = "";
            txtUserName.Focus();

            // Make sure that all other panels are hidden.
            identityVerificationPanel.Visible = false;
            authenticatorPanel.Visible = false;
            securityQuestionPanel.Visible = false;
            passwordResetPanel.Visible = false;
            accountUnlockPanel.Visible = false;
            confirmationPanel.Visible = false;
            errorPanel.Visible = false;
            // The timer only runs between a successful identity step and the end of the process.
            sessionTimer.Enabled = false;
        }

        #endregion Page Initializers

        #region User Identity Event Handlers

        /// <summary>
        /// Server validator for the identity step: looks up the account in the selected domain and,
        /// on success, stores the ADUser in Session and the resolved user name in ViewState for
        /// every later step. Exception messages are matched by text to tell a bad service account
        /// or an unreachable server from other errors.
        /// </summary>
        protected void ValidateUserIdentity(object source, ServerValidateEventArgs args)
        {
            // Bad credentials is handled below.
            try
            {
                // Use the selected domain regardless of the login domain.
                string domainName = ddlDomain.SelectedValue;
                string userName = txtUserName.Text.Trim();
                ADUser user;

                // A UPN is looked up as such. Anything else is treated as a SamAccountName, after
                // any "DOMAIN\" prefix is removed.
                if (Utility.IsUPN(userName))
                {
                    // User Principal Name
                    user = new ADUser(_application, domainName, userName, IdentityType.UserPrincipalName);

                    // Capture the user name for the log file generation (an unknown UPN is refused below).
                    userName = user.ValidUser ? user.SamAccountName : userName;
                }
                else
                {
                    // Email address, domain user, or SamAccountName
                    if (Utility.IsDomainLogin(userName))
                    {
                        // For "CORP\jsmith" this keeps "jsmith"; the CORP part is dropped in
                        // favour of the dropdown selection.
                        userName = userName.Split('\\')[1];
                    }

                    user = new ADUser(_application, domainName, userName, IdentityType.SamAccountName);
                }

                // ValidUser reports whether the lookup found the account; the ADUser is kept in
                // Session only in that case.
                if (user.ValidUser)
                {
                    args.IsValid = true;
                    Master.FormHeader = _appSettings.DefaultPage.Attribute("greetingMessage").Value + " " + user.FullName;
                    // Every later handler casts this entry back to ADUser, so it must be set
                    // before any of them run.
                    Session["user"] = user;
                    ViewState["userName"] = userName;
                }
                else
                {
                    // Setting the message here, rather than in markup, lets the text come from the
                    // settings file.
                    args.IsValid = false;
                    userIdentityValidator.ErrorMessage = _appSettings.UserIdentity.Attribute("invalidUserNameErrorMessage").Value;
                    txtUserName.Focus();
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ErrorMessages errorMessages = new ErrorMessages(_application);

                // Failures are sorted by text in the exception message, so a message worded
                // differently by the directory library falls through to the generic branch.
                if (ex.Message.Contains("user name") || ex.Message.Contains("password"))
                {
                    // Invalid service account.
                    ShowErrorMessage(null, errorMessages.GetInvalidServiceAccountErrorMessage());
                }
                else if (ex.Message.Contains("The server is not operational"))
                {
                    ShowErrorMessage(null, errorMessages.GetServerNotOperationalErrorMessage());
                }
                else
                {
                    ShowErrorMessage(ex, "");
                }
            }
        }

        /// <summary>
        /// Validator that applies the account-status rules when the AccountStatusValidation setting
        /// is enabled. An account that cannot change its password passes only if it is locked out,
        /// enabled and not expired. Any other account passes if it is enabled and not expired. When
        /// the setting is off, every account passes.
        /// </summary>
        protected void ValidateAccountStatus(object source, ServerValidateEventArgs args)
        {
            try
            {
                ADUser user = (ADUser)Session["user"];
                XElement accountValidation = _appSettings.AccountStatusValidation;
                bool enabled = Utility.IsTrue(accountValidation.Attribute("enabled").Value);
                accountStatusValidator.ErrorMessage = Utility.GetWarningIcon() + accountValidation.Attribute("message").Value;

                // With the setting disabled, none of the account flags are read.
                if (enabled)
                {
                    // Such an account is only useful here for an unlock, so it must be locked out.
                    if (user.CannotChangePassword)
                    {
                        if (user.AccountLockedOut)
                        {
                            if (user.AccountEnabled && !user.AccountExpired)
                            {
                                args.IsValid = true;
                            }
                            else
                            {
                                args.IsValid = false;
                            }
                        }
                        else
                        {
                            args.IsValid = false;
                        }
                    }
                    else
                    {
                        // Account enabled and not expired.
                        if (user.AccountEnabled && !user.AccountExpired)
                        {
                            args.IsValid = true;
                        }
                        else
                        {
                            args.IsValid = false;
                        }
                    }
                }
                else
                {
                    args.IsValid = true;
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Like ValidateAccountStatus, but the can-change-password rule applies even when status
        /// checking is disabled. An account that cannot change its password and is not locked out
        /// always fails. When the setting is on, any other account must also be enabled and not
        /// expired.
        /// </summary>
        protected void ValidatePasswordChangeAndAccountStatus(object source, ServerValidateEventArgs args)
        {
            try
            {
                ADUser user = (ADUser)Session["user"];
                XElement accountValidation = _appSettings.AccountStatusValidation;
                bool enabled = Utility.IsTrue(accountValidation.Attribute("enabled").Value);
                accountStatusValidator.ErrorMessage = Utility.GetWarningIcon() + accountValidation.Attribute("message").Value;

                // An account that can change its password only needs the enabled and not-expired
                // check, and only when the setting is on.
                if (!user.CannotChangePassword)
                {
                    // Account enabled and not expired.
                    if (enabled)
                    {
                        if (user.AccountEnabled && !user.AccountExpired)
                        {
                            args.IsValid = true;
                        }
                        else
                        {
                            args.IsValid = false;
                        }
                    }
                    else
                    {
                        args.IsValid = true;
                    }
                }
                else
                {
                    // An account that cannot change its password can only be unlocked, so it has
                    // to be locked out.
                    if (user.AccountLockedOut)
                    {
                        // Account enabled, not expired, and locked out.
                        if (enabled)
                        {
                            if (user.AccountEnabled && !user.AccountExpired)
                            {
                                args.IsValid = true;
                            }
                            else
                            {
                                args.IsValid = false;
                            }
                        }
                        else
                        {
                            args.IsValid = true;
                        }
                    }
                    else
                    {
                        // The user has nothing to do here: no reset is allowed and there is
                        // nothing to unlock.
                        args.IsValid = false;
                    }
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Passes when the user has at least one verification method set up. As a side effect it
        /// records which methods are set up, for UserIdentityButton_Click.
        /// </summary>
        protected void ValidateIdentityVerification(object source, ServerValidateEventArgs args)
        {
            // Also stores the decrypted questions in Session when security questions are set up,
            // which ShowSecurityQuestions needs later.
            bool hasVerificationSetUp = HasVerificationSetUp(out _authenticatorSetUp, out _securityQuestionSetUp);

            if (hasVerificationSetUp)
            {
                args.IsValid = true;
            }
            else
            {
                args.IsValid = false;
            }
        }

        /// <summary>
        /// Runs the three validation groups in order, stopping at the first that fails. The later
        /// groups read the Session user that the first one stores. After all three pass, it starts
        /// the session timer and shows the method choice, or the only method set up.
        /// </summary>
        protected void UserIdentityButton_Click(object sender, EventArgs e)
        {
            // Page.IsValid after each Validate call reflects every validator run so far, so one
            // failing group stops the later ones.
            Validate("userIdentity");

            if (Page.IsValid)
            {
                Validate("accountStatus");

                if (Page.IsValid)
                {
                    // Must run before the branch below, because its validator fills
                    // _authenticatorSetUp and _securityQuestionSetUp.
                    Validate("identityVerification");

                    if (Page.IsValid)
                    {
                        userIdentityPanel.Visible = false;
                        sessionTimer.Enabled = true;

                        // With both methods set up, the user chooses, and the authenticator is
                        // preselected. With one, that method is shown directly; the else branch
                        // assumes security questions because the validation above guarantees at
                        // least one.
                        if (_authenticatorSetUp && _securityQuestionSetUp)
                        {
                            identityVerificationPanel.Visible = true;
                            rbAuthenticator.Checked = true;
                            rbSecurityQuestions.Checked = false;
                            lblAuthenticator.Focus();
                        }
                        else
                        {
                            if (_authenticatorSetUp)
                            {
                                ShowAuthenticator();
                            }
                            else // Security questions
                            {
                                ShowSecurityQuestions();
                            }
                        }

                        // Holds the response for half a second before it is sent.
                        Thread.Sleep(500);
                    }
                }
            }
        }

        #endregion User Identity Event Handlers

        #region Identity Verification Event Handlers

        /// <summary>
        /// Works out which verification methods the user can use. A method counts only when it is
        /// enabled in the password settings and the user's directory data holds it: a valid
        /// authenticator key, or a non-empty decrypted question string. Returns true if either
        /// counts.
        /// </summary>
        private bool HasVerificationSetUp(out bool authenticatorSetUp, out bool securityQuestionSetUp)
        {
            bool hasVerificationSetUp = false;
            authenticatorSetUp = false;
            securityQuestionSetUp = false;

            // Check if authenticator app is setup.
            bool isEnabledAA = (bool)_pwdSettings.AuthenticatorApp.Attribute("enabled");
            // The explicit bool cast of an XAttribute throws when the attribute is missing, and
            // the caller's error handling then applies.
            bool isEnabledSQ = (bool)_pwdSettings.SecurityQuestions.Attribute("enabled");

            // IsAuthenticatorEnabled is only called when the setting is enabled, because &&
            // short-circuits.
            if (isEnabledAA && IsAuthenticatorEnabled())
            {
                hasVerificationSetUp = true;
                authenticatorSetUp = true;
            }

            // Check if security questions are setup.
            string securityQuestions;

            // HasSecurityQuestions also decrypts the question string, which is kept only when this
            // branch is taken.
            if (isEnabledSQ && HasSecurityQuestions(out securityQuestions))
            {
                hasVerificationSetUp = true;
                securityQuestionSetUp = true;
                // Kept in Session because ShowSecurityQuestions runs on this postback or a later
                // one, after this method's local values are gone.
                Session["securityQuestions"] = securityQuestions;
            }

            return hasVerificationSetUp;
        }

        /// <summary>
        /// Fills the method-choice panel from the AuthenticatorApp_DP and SecurityQuestions_DP
        /// settings, the same elements that label the method panels themselves.
        /// </summary>
        private void InitializeIdentityVerification()
        {
            XElement identityVerification = _appSettings.IdentityVerification;
            lblIdentityVerificationHeader.Text = identityVerification.Attribute("headerText").Value;
            identityVerificationValidator.ErrorMessage = Utility.GetWarningIcon() + identityVerification.Attribute("notSetUpErrorMessage").Value;
            lblAuthenticator.InnerHtml = _appSettings.AuthenticatorApp_DP.Attribute("label").Value;
            lblAuthenticatorDescription.Text = _appSettings.AuthenticatorApp_DP.Attribute("description").Value;
            lblSecurityQuestions.InnerHtml = _appSettings.SecurityQuestions_DP.Attribute("label").Value;
            lblSecurityQuestionDescription.Text = _appSettings.SecurityQuestions_DP.Attribute("description").Value;
        }

        /// <summary>
        /// Handles the method choice, offered only when both methods are set up. The radio button
        /// decides which panel opens, since the set-up flags from the earlier request are gone.
        /// </summary>
        protected void IdentityVerificationButton_Click(object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                identityVerificationPanel.Visible = false;

                // Security questions are the fallback whenever the authenticator option is not
                // checked.
                if (rbAuthenticator.Checked)
                {
                    ShowAuthenticator();
                }
                else
                {
                    ShowSecurityQuestions();
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Opens the code-entry panel with an empty code box.
        /// </summary>
        private void ShowAuthenticator()
        {
            authenticatorPanel.Visible = true;
            txtVerificationCode.Focus();
            txtVerificationCode.Text = "";
        }

        #endregion Identity Verification Event Handlers

        #region Authenticator Event Handlers

        /// <summary>
        /// Sets up the authenticator panel. The required-code message is built from the label's
        /// InnerHtml just after InnerText sets it, so the message reuses the label text.
        /// </summary>
        private void InitializeAuthenticator()
        {
            XElement authenticator = _appSettings.AuthenticatorApp_DP;
            authenticatorPanel.GroupingText = authenticator.Attribute("label").Value;
            lblAuthenticatorHeader.Text = authenticator.Attribute("headerText").Value;
            lblVerificationCode.InnerText = authenticator.Attribute("verificationCodeLabel").Value;
            // Reads InnerHtml after setting InnerText, so HTML-encoded characters in the label
            // appear encoded in the message.
            reqVerificationCode.ErrorMessage = Utility.GetErrorIcon() + lblVerificationCode.InnerHtml + _appSettings.RequiredFieldErrorMessage;
            txtVerificationCode.Text = "";
        }

        /// <summary>
        /// True when the user's directory attribute named by the AuthenticatorApp settings holds a
        /// key that TwoFactorAuthentication accepts.
        /// </summary>
        private bool IsAuthenticatorEnabled()
        {
            ADUser user = (ADUser)Session["user"];
            string attribute = _pwdSettings.AuthenticatorApp.Attribute("attribute").Value;
            // GetProperty's result is used through Length below, so this code expects a string,
            // not null, for an empty attribute.
            string authenticatorKey = user.GetProperty(attribute);

            TwoFactorAuthentication tfa = new TwoFactorAuthentication();
            bool isValidKey = tfa.IsAuthenticatorKeyValid(authenticatorKey);

            // The non-short-circuit & evaluates both sides; the key check above has already run
            // either way.
            return authenticatorKey.Length > 0 & isValidKey;
        }

        /// <summary>
        /// Validator for the authenticator code, with a lockout counter kept in a directory
        /// attribute as "count|start". While the current window is open and the count has reached
        /// the limit, the code is not checked at all. A correct code clears the counter. A wrong
        /// code either starts a new window with count 1 or adds one to the count in the current
        /// window.
        /// </summary>
        protected void ValidateVerificationCode(object source, ServerValidateEventArgs args)
        {
            try
            {
                XElement identityVerificationSettings = _pwdSettings.IdentityVerification;
                string lockoutDurationAttribute = identityVerificationSettings.Attribute("lockoutDurationAttribute").Value;
                // Convert.ToInt32 only accepts whole minutes; a fractional value throws and lands
                // in the catch.
                double lockoutDuration = Convert.ToInt32(identityVerificationSettings.Attribute("lockoutDuration").Value);
                string startInvalidDateTime;
                // Returns 0 and an empty start when the attribute is empty or malformed, which
                // IsOutsideAttemptWindow treats as outside any window.
                int invalidResets = GetInvalidAttemps(lockoutDurationAttribute, out startInvalidDateTime);
                bool outsideAttempWindow = IsOutsideAttemptWindow(startInvalidDateTime, lockoutDuration);
                int maxInvalidResets = Convert.ToInt32(identityVerificationSettings.Attribute("invalidResetAttempts").Value);
                XElement identityVerification = _appSettings.IdentityVerification;
                XElement authenticator = _appSettings.AuthenticatorApp_DP;
                verificationCodeValidator.ErrorMessage = Utility.GetErrorIcon();

                // For example, with a limit of 3 and a 30-minute window, a third failure 10
                // minutes after the first makes the count 3. Further attempts are refused until 30
                // minutes after the first failure; the next one after that is checked again.
                if (invalidResets < maxInvalidResets | outsideAttempWindow)
                {
                    // Validate verification code.
                    string attribute = _pwdSettings.AuthenticatorApp.Attribute("attribute").Value;
                    string authenticatorKey = ((ADUser)Session["user"]).GetProperty(attribute);
                    TwoFactorAuthentication tfa = new TwoFactorAuthentication();

                    // The key is read again rather than cached, because only Session survives
                    // between requests.
                    if (tfa.IsAuthenticatorCodeValid(authenticatorKey, txtVerificationCode.Text.Trim()))
                    {
                        args.IsValid = true;

                        // Reset the lockout duration.
                        SetLockoutDurationAttribute(lockoutDurationAttribute, 0, "");
                    }
                    else
                    {
                        args.IsValid = false;
                        verificationCodeValidator.ErrorMessage += authenticator.Attribute("invalidCodeErrorMessage").Value;

                        if (outsideAttempWindow)
                        {
                            // The old window has ended, so this failure starts a fresh one: count
                            // 1, starting now, stored in the sortable "s" format in UTC.
                            SetLockoutDurationAttribute(lockoutDurationAttribute, 1, DateTime.UtcNow.ToString("s"));
                        }
                        else
                        {
                            // Stays in the current window: the start time is kept and only the
                            // count grows, so a window lasts from its first failure.
                            invalidResets += 1;
                            SetLockoutDurationAttribute(lockoutDurationAttribute, invalidResets, startInvalidDateTime);

                            if (invalidResets >= maxInvalidResets)
                            {
                                verificationCodeValidator.ErrorMessage += identityVerification.Attribute("maxInvalidAttemptErrorMessage").Value;
                            }
                        }
                    }
                }
                else
                {
                    // Locked out within the window: the code is neither checked nor counted.
                    args.IsValid = false;
                    verificationCodeValidator.ErrorMessage += identityVerification.Attribute("maxInvalidAttemptErrorMessage").Value;
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        #endregion Authenticator Event Handlers

        #region Security Question Event Handlers

        /// <summary>
        /// Sets only the panel title and header. The questions themselves are placed by
        /// ShowSecurityQuestions each time the panel opens.
        /// </summary>
        private void InitializeSecurityQuestions()
        {
            XElement securityQuestions = _appSettings.SecurityQuestions_DP;
            securityQuestionPanel.GroupingText = securityQuestions.Attribute("label").Value;
            lblQuestionHeader.Text = securityQuestions.Attribute("headerText").Value;
        }

        /// <summary>
        /// Decrypts the user's stored question string and reports whether anything remains after
        /// trimming. The string is returned through the out parameter so the caller can keep it in
        /// Session.
        /// </summary>
        private bool HasSecurityQuestions(out string securityQuestions)
        {
            ADUser user = (ADUser)Session["user"];
            string attribute = _pwdSettings.SecurityQuestions.Attribute("attribute").Value;

            // The attribute name comes from the password settings; the decrypted text is trimmed
            // so whitespace alone does not count as set up.
            securityQuestions = Utility.GetDecryptedString(user.GetProperty(attribute), _sqKey).Trim();
            return securityQuestions.Length > 0;
        }

        /// <summary>
        /// Fills the question controls from the Session string of "question=answer" pairs separated
        /// by ';'. The answer values are kept in Session in the same order as the controls, for
        /// AreAnswersCorrect.
        /// </summary>
        private void ShowSecurityQuestions()
        {
            // Get security question and answer list.
            securityQuestionPanel.Visible = true;
            securityQuestion1.SetFocus();
            // For "Pet=H1;City=H2;School=H3" this gives three pairs, each split on '=' below into
            // question and stored answer value.
            string[] questionAndAnswerArray = ((string)Session["securityQuestions"]).Split(';');
            List<string> questionAndAnswerList = new List<string>(questionAndAnswerArray);

            // Get user-defined number of questions to display.
            int numOfPairs = questionAndAnswerList.Count;
            int questionsToShow = Convert.ToInt32(_pwdSettings.SecurityQuestions.Attribute("questionsToVerify").Value);

            // Caps the count at the pairs available. With questionsToVerify set to 3 and only 2
            // pairs stored, 2 questions are shown.
            if (numOfPairs < questionsToShow)
            {
                questionsToShow = numOfPairs;
            }

            // Select the questions to be displayed.
            // Get a list of random pairs.
            List<string> randomQuestionAndAnswerList = Utility.GetRandomList(questionAndAnswerList);

            // Create answer list.
            List<string> answerList = new List<string>(questionsToShow);
            SecurityQuestionField securityQuestionField;

            // Takes the first questionsToShow entries of the list from Utility.GetRandomList, so
            // which pairs appear depends on its ordering.
            for (int i = 0; i < questionsToShow; i++)
            {
                int controlNumber = (i + 1);
                // Index 0 is the question shown to the user; index 1 is the stored answer value
                // and never reaches the page.
                string[] questionAndAnswer = randomQuestionAndAnswerList[i].Split('=');
                // Controls are found by name, securityQuestion1, securityQuestion2 and so on, so
                // the markup must hold at least as many as questionsToVerify allows.
                securityQuestionField = (SecurityQuestionField)securityQuestionPanel.FindControl("securityQuestion" + controlNumber.ToString());
                securityQuestionField.Visible = true;
                securityQuestionField.QuestionValue = questionAndAnswer[0];
                securityQuestionField.AnswerValue = "";
                // Position i in this list matches control securityQuestion(i+1), the pairing
                // AreAnswersCorrect relies on.
                answerList.Add(questionAndAnswer[1]);
            }

            // Save the answer list.
            Session["answerList"] = answerList;
        }

        /// <summary>
        /// Compares each shown answer with its stored value in Session order and stops at the first
        /// mismatch. Typed answers are upper-cased before hashing, so letter case does not affect
        /// the result.
        /// </summary>
        private bool AreAnswersCorrect()
        {
            bool answersCorrect = true;
            List<string> answerList = (List<string>)Session["answerList"];

            for (int i = 0; i < answerList.Count; i++)
            {
                SecurityQuestionField securityQuestionField = (SecurityQuestionField)securityQuestionPanel.FindControl("securityQuestion" + (i + 1).ToString());
                // First tries GetHashedValue with the flag set to true.
                string answerValue = Utility.GetHashedValue(securityQuestionField.AnswerValue.ToUpper(), _sqKey, true);

                if (!Utility.IsEqual(answerValue, answerList[i]))
                {
                    // If that fails, the same answer is hashed with the flag set to false; a match
                    // under either form is accepted.
                    answerValue = Utility.GetHashedValue(securityQuestionField.AnswerValue.ToUpper(), _sqKey, false);

                    if (!Utility.IsEqual(answerValue, answerList[i]))
                    {
                        answersCorrect = false;
                        break;
                    }
                }
            }

            return answersCorrect;
        }

        /// <summary>
        /// Validator for the security answers, with the same lockout counting as
        /// ValidateVerificationCode, stored in the same directory attribute. Failures with either
        /// method therefore add to one shared count and window.
        /// </summary>
        protected void ValidateSecurityQuestions(object source, ServerValidateEventArgs args)
        {
            try
            {
                XElement identityVerificationSettings = _pwdSettings.IdentityVerification;
                string lockoutDurationAttribute = identityVerificationSettings.Attribute("lockoutDurationAttribute").Value;
                double lockoutDuration = Convert.ToInt32(identityVerificationSettings.Attribute("lockoutDuration").Value);
                string startInvalidDateTime;
                int invalidResets = GetInvalidAttemps(lockoutDurationAttribute, out startInvalidDateTime);
                bool outsideAttempWindow = IsOutsideAttemptWindow(startInvalidDateTime, lockoutDuration);
                int maxInvalidResets = Convert.ToInt32(identityVerificationSettings.Attribute("invalidResetAttempts").Value);
                XElement identityVerification = _appSettings.IdentityVerification;
                XElement securityQuestions = _appSettings.SecurityQuestions_DP;
                securityQuestionValidator.ErrorMessage = Utility.GetErrorIcon();

                // For example, with a limit of 3, two wrong authenticator codes followed by one
                // wrong answer set make the count 3 and lock both methods for the rest of the
                // window.
                if (invalidResets < maxInvalidResets | outsideAttempWindow)
                {
                    // Validate security questions.
                    if (AreAnswersCorrect())
                    {
                        SetLockoutDurationAttribute(lockoutDurationAttribute, 0, "");
                        args.IsValid = true;
                    }
                    else
                    {
                        args.IsValid = false;
                        securityQuestionValidator.ErrorMessage += securityQuestions.Attribute("incorrectAnswerErrorMessage").Value;
                        // Returns focus to the first question so the user can re-enter the
                        // answers.
                        securityQuestion1.SetFocus();

                        if (outsideAttempWindow)
                        {
                            // The previous window has ended, so the count restarts at 1 with the
                            // current UTC time as the new start.
                            SetLockoutDurationAttribute(lockoutDurationAttribute, 1, DateTime.UtcNow.ToString("s"));
                        }
                        else
                        {
                            invalidResets += 1;
                            SetLockoutDurationAttribute(lockoutDurationAttribute, invalidResets, startInvalidDateTime);

                            if (invalidResets >= maxInvalidResets)
                            {
                                securityQuestionValidator.ErrorMessage += identityVerification.Attribute("maxInvalidAttemptErrorMessage").Value;
                            }
                        }
                    }
                }
                else
                {
                    args.IsValid = false;
                    securityQuestionValidator.ErrorMessage += identityVerification.Attribute("maxInvalidAttemptErrorMessage").Value;
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        #endregion Security Question Event Handlers

        #region Password Reset Event Handlers

        /// <summary>
        /// Sets up the password-reset panel. The policy text, regex and strength-indicator minimums
        /// all come from one PasswordSettings.GetPasswordPolicies call, so the text shown and the
        /// checks applied are built from the same settings.
        /// </summary>
        private void InitializePasswordReset()
        {
            passwordResetValidation.HeaderText = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;

            // Initialize password policy panel.
            XElement passwordPolicies = _pwdSettings.PasswordPolicies;
            lblPasswordPolicyHeader.Text = passwordPolicies.Attribute("text").Value;

            string passwordRegex;
            int prefLength;
            int minLower;
            int minUpper;
            int minNumeric;
            int minSymbol;
            // Along with the display text, the out values feed the strength indicator below and
            // the regex check in ValidatePassword.
            lblPasswordPolicies.Text = _pwdSettings.GetPasswordPolicies(out passwordRegex, out prefLength, out minLower, out minUpper, out minNumeric, out minSymbol);
            // Stored in ViewState because this method runs only on the first GET, while
            // ValidatePassword runs on a later postback.
            ViewState["passwordRegex"] = passwordRegex;

            // Initialize password reset panel.
            XElement passwordReset = _appSettings.PasswordReset;
            lblPasswordResetHeader.Text = passwordReset.Attribute("headerText").Value;
            lblPassword.InnerHtml = passwordReset.Attribute("newPasswordLabel").Value;
            lblConfirmPassword.InnerHtml = passwordReset.Attribute("confirmPasswordLabel").Value;

            // Initialize password strength indicator.
            XElement strengthIndicator = _pwdSettings.PasswordStrengthIndicator;

            // When disabled, the indicator settings keep whatever the markup gives them.
            if ((bool)strengthIndicator.Attribute("enabled"))
            {
                // https://docs.telerik.com/devtools/aspnet-ajax/controls/passwordstrength/designtime/properties
                txtPassword.PasswordStrengthSettings.ShowIndicator = true;
                txtPassword.PasswordStrengthSettings.TextStrengthDescriptions = strengthIndicator.Attribute("textStrengthDescriptions").Value;
                txtPassword.PasswordStrengthSettings.PreferredPasswordLength = prefLength;
                txtPassword.PasswordStrengthSettings.MinimumLowerCaseCharacters = minLower;
                txtPassword.PasswordStrengthSettings.MinimumUpperCaseCharacters = minUpper;
                txtPassword.PasswordStrengthSettings.MinimumNumericCharacters = minNumeric;
                txtPassword.PasswordStrengthSettings.MinimumSymbolCharacters = minSymbol;
            }

            string requiredFieldErrorMessage = _appSettings.RequiredFieldErrorMessage;
            reqPasswordValidator.ErrorMessage = lblPassword.InnerHtml + requiredFieldErrorMessage;
            reqConfirmPasswordValidator.ErrorMessage = lblConfirmPassword.InnerHtml + requiredFieldErrorMessage;
            compareValidator.ErrorMessage = passwordReset.Attribute("unmatchedPasswordsErrorMessage").Value;
        }

        /// <summary>
        /// Validator for the new password. It checks the policy regex first, and only when the
        /// blocked-strings setting is enabled does it also refuse passwords that contain the user
        /// name or a blocked string. Each refusal sets its own message and returns focus to the
        /// password box.
        /// </summary>
        protected void ValidatePassword(object source, ServerValidateEventArgs args)
        {
            // This is the SamAccountName-style name ValidateUserIdentity kept, with any UPN or
            // "DOMAIN\" form already reduced.
            string userName = (string)ViewState["userName"];
            string newPassword = txtPassword.Text.Trim();
            XElement passwordReset = _appSettings.PasswordReset;

            try
            {
                // Validate password policies.
                if (!Utility.IsMatchRegex(newPassword, (string)ViewState["passwordRegex"]))
                {
                    args.IsValid = false;
                    passwordValidator.ErrorMessage = passwordReset.Attribute("invalidNewPasswordErrorMessage").Value;
                    txtPassword.Focus();
                }
                else
                {
                    // The user-name check sits inside this setting, so turning blocked strings off
                    // also allows passwords that contain the user name.
                    if ((bool)_pwdSettings.BlockedStrings.Attribute("enabled"))
                    {
                        string blockedString = "";

                        // Checked before the blocked-string list, so a password matching both
                        // reports the user-name message.
                        if (_pwdSettings.ContainsUserName(userName, newPassword))
                        {
                            args.IsValid = false;
                            passwordValidator.ErrorMessage = passwordReset.Attribute("blockUserNameErrorMessage").Value;
                            txtPassword.Focus();
                        }
                        else if (_pwdSettings.ContainsBlockedString(newPassword, out blockedString))
                        {
                            args.IsValid = false;
                            // Names the matched blocked string after the configured message, for
                            // example the message followed by " admin".
                            passwordValidator.ErrorMessage = passwordReset.Attribute("blockedStringErrorMessage").Value + " " + blockedString;
                            txtPassword.Focus();
                        }
                        else
                        {
                            args.IsValid = true;
                        }
                    }
                    else
                    {
                        args.IsValid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Writes the new password for the Session user, then shows the confirmation, writes the
        /// audit log and sends the notification email. With a Demo app setting present, the
        /// directory write is skipped but everything after it still runs. Failures are sorted by
        /// exception text into permission or access messages.
        /// </summary>
        protected void PasswordResetButton_Click(object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                XElement passwordReset = _appSettings.PasswordReset;

                try
                {
                    // We need to allow demos in test environments so that we can record the AD update operations.
                    if (ConfigurationManager.AppSettings["Demo"] == null)
                    {
                        // The Session user is the same ADUser looked up during the identity step,
                        // so no second lookup is made.
                        ADUser user = (ADUser)Session["user"];
                        user.SetPassword(txtPassword.Text.Trim(), true, false);
                    }

                    // Display confirmation message.
                    passwordResetPanel.Visible = false;
                    confirmationPanel.Visible = true;
                    lblConfirmation.Text = passwordReset.Attribute("confirmationMessage").Value;
                    lblConfirmation.Focus();
                    // Logging and email run only after SetPassword returned without throwing; an
                    // exception skips them and goes to the catch.
                    WriteToLogFile(passwordReset);
                    SendEmailNotification(passwordReset);
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    // Invalid service account permissions.
                    if (ex.Message.Contains("UnwillingToPerform") || ex.Message.Contains("The server cannot handle directory requests"))
                    {
                        // The matched texts are reported as a refused password request, through a
                        // dedicated message.
                        ErrorMessages errorMessages = new ErrorMessages(_application);
                        ShowErrorMessage(null, errorMessages.GetInvalidPasswordRequestErrorMessage());
                    }
                    else if (ex.Message.Contains("Access denied error"))
                    {
                        ErrorMessages errorMessages = new ErrorMessages(_application);
                        ShowErrorMessage(null, errorMessages.GetServiceAccountAccessDeniedErrorMessage());
                    }
                    else
                    {
                        ShowErrorMessage(ex, "");
                    }
                }
            }
            else
            {
                txtPassword.Focus();
            }
        }

        #endregion Password Reset Event Handlers

        #region Account Unlock Event Handlers

        /// <summary>
        /// Fills the unlock panel's header and the captions of its two options, unlock or reset.
        /// </summary>
        private void InitializeAccountUnlock()
        {
            XElement accountUnlock = _appSettings.AccountUnlock;
            lblAccountUnlockHeader.Text = accountUnlock.Attribute("headerText").Value;
            lblUnlockAccount.InnerHtml = accountUnlock.Attribute("unlockAccountOptionText").Value;
            lblResetPassword.InnerHtml = accountUnlock.Attribute("resetPasswordOptionText").Value;
        }

        /// <summary>
        /// Either unlocks the Session user and shows the confirmation, with logging and email, or
        /// moves on to the password-reset panel without changing the account. The reset option is
        /// only offered when the account can change its password, as VerificationButton_Click
        /// decides.
        /// </summary>
        protected void AccountUnlockButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Any choice other than unlock is treated as a password reset.
                if (rbUnlockAccount.Checked)
                {
                    // Account unlock process.
                    XElement accountUnlock = _appSettings.AccountUnlock;
                    ADUser user = (ADUser)Session["user"];
                    // Called on the same ADUser that the identity step looked up, so it acts on
                    // that account.
                    user.UnlockAccount();

                    // Display confirmation message.
                    accountUnlockPanel.Visible = false;
                    confirmationPanel.Visible = true;
                    lblConfirmation.Text = accountUnlock.Attribute("confirmationMessage").Value;
                    lblConfirmation.Focus();
                    WriteToLogFile(accountUnlock);
                    SendEmailNotification(accountUnlock);
                }
                else
                {
                    // Prepares an empty reset form with the same title and focus as
                    // VerificationButton_Click uses.
                    accountUnlockPanel.Visible = false;
                    passwordResetPanel.Visible = true;
                    passwordResetPanel.GroupingText = _appSettings.PasswordReset.Attribute("title").Value;
                    txtPassword.Text = "";
                    txtPassword.Focus();
                    txtConfirmPassword.Text = "";
                }

                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        #endregion Account Unlock Event Handlers

        #region Other Event Handlers

        /// <summary>
        /// Runs after either verification method passes. A locked-out account goes to the unlock
        /// choice. Any other account goes straight to the password reset. Accounts that cannot
        /// change their password reach this step only through the account-status rules, and for
        /// them the reset option is hidden.
        /// </summary>
        protected void VerificationButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    securityQuestionPanel.Visible = false;
                    authenticatorPanel.Visible = false;
                    ADUser user = (ADUser)Session["user"];

                    // Reads the lock state cached in the Session ADUser from the identity step.
                    if (user.AccountLockedOut)
                    {
                        accountUnlockPanel.Visible = true;
                        accountUnlockPanel.GroupingText = _appSettings.AccountUnlock.Attribute("title").Value;
                        rbUnlockAccount.Checked = true;
                        rbResetPassword.Checked = false;
                        lblUnlockAccount.Focus();

                        // Hides the reset option together with its label, so a user who may not
                        // change the password can only unlock.
                        if (user.CannotChangePassword)
                        {
                            rbResetPassword.Visible = false;
                            lblResetPassword.Visible = false;
                        }
                        else
                        {
                            rbResetPassword.Visible = true;
                            lblResetPassword.Visible = true;
                        }
                    }
                    else
                    {
                        passwordResetPanel.Visible = true;
                        passwordResetPanel.GroupingText = _appSettings.PasswordReset.Attribute("title").Value;
                        txtPassword.Text = "";
                        txtPassword.Focus();
                        txtConfirmPassword.Text = "";
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Every cancel button returns to the first step without clearing Session; the next
        /// identity check replaces the stored user.
        /// </summary>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            ShowUserIdentityPanel();
        }

        /// <summary>
        /// Sends the user to the configured URL, or back to the first step when none is set.
        /// </summary>
        protected void FinishButton_Click(object sender, EventArgs e)
        {
            string redirectionUrl = _appSettings.DefaultPage.Attribute("redirectionUrl").Value;

            // An empty redirectionUrl attribute means staying on this page.
            if (redirectionUrl.Length > 0)
            {
                Response.Redirect(redirectionUrl, true); // The error, Cannot set headers after they are sent to the client, seems to be resolved when true is specified.
            }
            else
            {
                ShowUserIdentityPanel();
            }
        }

        /// <summary>
        /// Fires when the configured session time runs out during the process. It disposes the
        /// stored ADUser and clears it, so later handlers cannot act on it, then returns to the
        /// first step.
        /// </summary>
        protected void SessionTimer_Tick(object sender, EventArgs e)
        {
            ADUser user = (ADUser)Session["user"];
            if (user != null)
            {
                user.Dispose();
            }
            // Cleared even when it was already null, so the key never keeps a disposed object.
            Session["user"] = null;
            ShowUserIdentityPanel();
        }

        #endregion Other Event Handlers

        #region Utilities

        /// <summary>
        /// Fills the domain dropdown from the registry and preselects the first entry whose text
        /// matches defaultDomain. With an empty default or no match, the dropdown's own default
        /// selection stays.
        /// </summary>
        private void PopulateDomainList(string defaultDomain)
        {
            RegistryHelper registryHelper = new RegistryHelper(_application);
            NameValueCollection domainCollection = registryHelper.GetDomainCollection();

            foreach (string key in domainCollection.AllKeys)
            {
                // The registry key becomes the shown text and its value the item value.
                // ValidateUserIdentity and SendEmailNotification use the value, while
                // WriteToLogFile uses the text.
                ddlDomain.Items.Add(new ListItem(key, domainCollection[key]));
            }

            // Matching is done against the text, the registry key, not the value.
            if (defaultDomain.Length > 0)
            {
                for (int i = 0; i < ddlDomain.Items.Count; i++)
                {
                    if (Utility.IsEqual(ddlDomain.Items[i].Text, defaultDomain))
                    {
                        ddlDomain.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the "count|start" lockout attribute. For example, "2|" followed by a sortable
        /// timestamp returns 2 and that timestamp. An empty attribute returns 0 and an empty start.
        /// </summary>
        private int GetInvalidAttemps(string lockoutDurationAttribute, out string startInvalidDateTime)
        {
            ADUser user = (ADUser)Session["user"];
            string lockoutValue = user.GetProperty(lockoutDurationAttribute);
            int invalidResetAttempts = 0;
            startInvalidDateTime = "";

            if (lockoutValue.Length > 0)
            {
                // A value without '|' gives one element, so split[1] throws and the catch resets
                // both outputs.
                string[] split = lockoutValue.Split('|');

                try
                {
                    invalidResetAttempts = Convert.ToInt32(split[0]);
                    // Parsing here only proves the start is a date; the string is stored unchanged
                    // so it can be written back as is.
                    DateTime.Parse(split[1]);
                    startInvalidDateTime = split[1];
                }
                catch
                {
                    // Any unreadable value is treated as no failures, and the next failure starts
                    // a new window.
                    invalidResetAttempts = 0;
                    startInvalidDateTime = "";
                }
            }

            return invalidResetAttempts;
        }

        /// <summary>
        /// True when no window is recorded or the window has ended, meaning the failure count may
        /// be ignored. For example, with a start time plus a 30-minute duration, a check 29 minutes
        /// after the start is inside and returns false; one 31 minutes after returns true.
        /// </summary>
        private bool IsOutsideAttemptWindow(string startInvalidDateTime, double lockoutDuration)
        {
            bool outsideAttempWindow = true;

            if (startInvalidDateTime.Length > 0)
            {
                // The stored "s" value has no zone, and DateTime.Compare compares ticks regardless
                // of Kind, so it is compared as if it were UTC, which is how it was written.
                DateTime endDateTime = DateTime.Parse(startInvalidDateTime).AddMinutes(lockoutDuration);
                DateTime utcDateTime = DateTime.UtcNow;

                if (DateTime.Compare(utcDateTime, endDateTime) <= 0) // If utcDateTime is less than or equal to endDateTime.
                {
                    outsideAttempWindow = false;
                }
            }

            return outsideAttempWindow;
        }

        /// <summary>
        /// Writes the lockout counter back to the Session user's directory attribute. A count of 0
        /// clears the attribute. Any other count is stored as "count|start", for example 3 with its
        /// start time, the format GetInvalidAttemps reads.
        /// </summary>
        private void SetLockoutDurationAttribute(string lockoutDurationAttribute, int invalidAttemps, string startInvalidDateTime)
        {
            ADUser user = (ADUser)Session["user"];

            // Clearing rather than writing "0|" lets GetInvalidAttemps take its empty-value path.
            if (invalidAttemps == 0)
            {
                user.SetProperty(lockoutDurationAttribute, "");
            }
            else
            {
                // The start string is written as given, so callers pass either the existing start
                // or a new UTC "s" timestamp.
                StringBuilder sb = new StringBuilder();
                sb.Append(invalidAttemps.ToString());
                sb.Append("|");
                sb.Append(startInvalidDateTime);
                user.SetProperty(lockoutDurationAttribute, sb.ToString());
            }
        }

        /// <summary>
        /// When auditing is enabled, records the completed action under the mode element's title.
        /// The user is identified as the dropdown text, a backslash and the stored user name, along
        /// with the client's REMOTE_HOST and REMOTE_ADDR server variables.
        /// </summary>
        private void WriteToLogFile(XElement mode)
        {
            XElement auditingLogFile = _appSettings.AuditingLogFile;

            if (Utility.IsTrue(auditingLogFile.Attribute("enabled").Value))
            {
                // With the dropdown text "CORP" and the stored name "jsmith", the user field is
                // "CORP\jsmith".
                LogFileGenerator lfg = new LogFileGenerator(
                    _application, // Used for configuring the log file.
                    _appSettings.AuditingLogFileFolder,
                    _appSettings.AuditingLogFileHeader,
                    ddlDomain.SelectedItem.Text + @"\" + (string)ViewState["userName"],
                    Request.ServerVariables["REMOTE_HOST"],
                    Request.ServerVariables["REMOTE_ADDR"],
                    "");

                lfg.CreateLogFile(mode.Attribute("title").Value);
            }
        }

        /// <summary>
        /// Sends the email configured under the emailNotification child of the given mode element,
        /// which is the PasswordReset or AccountUnlock settings. The recipient is a fresh directory
        /// lookup of the stored SamAccountName in the selected domain.
        /// </summary>
        private void SendEmailNotification(XElement mode)
        {
            XElement emailNotification = mode.Element("emailNotification");

            if (Utility.IsTrue(emailNotification.Attribute("enabled").Value))
            {
                // Looks the person up by SamAccountName, which ValidateUserIdentity stored even
                // when the user typed a UPN.
                ADPerson person = new ADPerson(_application, ddlDomain.SelectedValue, (string)ViewState["userName"], IdentityType.SamAccountName);
                EmailGenerator eg = new EmailGenerator(person, _appSettings.EmailSmtp, emailNotification, Server.MapPath(_emailFolder), "", null);
                eg.SendEmail("");
            }
        }

        /// <summary>
        /// Replaces the whole content area with an error. With an exception, ErrorMessages builds
        /// the text from it; with null, the given message is shown. Only ShowUserIdentityPanel
        /// hides the error panel again.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        #endregion Utilities

        #region Property Overrides

        /// <summary>
        /// Hides Page.Master with a typed cast, so this page can call SetVersion and set FormHeader
        /// on its own master page class.
        /// </summary>
        public new MasterPage Master
        {
            get
            {
                return (MasterPage)base.Master;
            }
        }

        #endregion Property Overrides
    }
}
