/*
 * A user control that sets the password of a directory account held in session, then writes an
 * audit log entry and sends an email when each is enabled in AppSettings.xml. The host must set
 * Enabled before Page_Load; only then, on first load, are the button texts and labels filled and
 * the password field enabled. ToolBar_OnClick serves all three buttons. Close only clears the
 * session variables. Save shows a confirmation panel that ConfirmationTimer_Tick hides. Save and
 * Close runs the client script CloseRadWindow and clears the session variables.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    public partial class PasswordMgmt : UserControl
    {
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;
        private AppSettings _appSettings = null;
        private bool _passwordMgmtEnabled = false;
        /// <summary>
        /// Write-only; a value set after this control's Page_Load on the first request has no
        /// effect.
        /// </summary>
        public bool Enabled
        {
            set { _passwordMgmtEnabled = value; }
        }

        private const string _emailFolder = @"~/EmailTemplates/";

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

                if (!Page.IsPostBack)
                {
                    if (_passwordMgmtEnabled)
                    {
                        InitializePage();
                        passwordField.Enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        private void InitializePage()
        {
            XElement userInfoTabSettings = _appSettings.UserInfoTab;
            // Appended with += so any text already in the markup stays in front.
            btnSave.Text += userInfoTabSettings.Attribute("saveButtonText").Value;
            btnSaveAndClose.Text += userInfoTabSettings.Attribute("saveAndCloseButtonText").Value;
            btnClose.Text += userInfoTabSettings.Attribute("closeButtonText").Value;

            XElement passwordMgmtTabSettings = _appSettings.PasswordManagementTab;
            passwordMgmtPanel.GroupingText = passwordMgmtTabSettings.Attribute("title").Value;
            lblConfirmationMessage.Text = passwordMgmtTabSettings.Attribute("confirmationMessage").Value;
        }

        protected void ToolBar_OnClick(object sender, EventArgs e)
        {
            try
            {
                SingleUpdate sgu = new SingleUpdate();
                string toolBarButtonId = ((LinkButton)sender).ID;

                // Close is handled before Page.IsValid, so the dialog can be closed with empty or
                // invalid input.
                if (toolBarButtonId == "btnClose")
                {
                    sgu.DeleteSessionVariables();
                    return;
                }

                if (!Page.IsValid) { return; }

                ADUser user = (ADUser)Session["user"];
                // Depends on Session["user"] having been set by the host page. The second argument
                // carries the field's change-required flag.
                user.SetPassword(passwordField.Value, passwordField.PasswordChangeRequired);

                // Logging and email run only after SetPassword returns; if it throws, both are
                // skipped.
                WriteToLogFile();

                SendEmailNotification();

                if (toolBarButtonId == "btnSave")
                {
                    confirmationPanel.Visible = true;
                    confirmationTimer.Enabled = true;
                }
                else
                {
                    ScriptManager.RegisterStartupScript(Page, Page.GetType(), "saveAndClose", "CloseRadWindow();", true);
                    sgu.DeleteSessionVariables();
                }
            }
            catch (Exception ex)
            {
                ErrorMessages errorMessages = new ErrorMessages(_application);

                // Two known directory messages are matched by substring and swapped for friendlier
                // text; any other exception is shown through the general formatter.
                if (ex.Message.Contains("A value in the request is invalid"))
                {
                    ShowErrorMessage(null, errorMessages.GetInvalidPasswordRequestErrorMessage());
                }
                else if (ex.Message.Contains("The LDAP server is unavailable"))
                {
                    ShowErrorMessage(null, errorMessages.GetUnavailableLdapServerErrorMessage());
                }
                else
                {
                    ShowErrorMessage(ex, "");
                }
            }
        }

        /// <summary>
        /// Disabling the timer makes the confirmation hide only once.
        /// </summary>
        protected void ConfirmationTimer_Tick(object sender, EventArgs e)
        {
            confirmationPanel.Visible = false;
            confirmationTimer.Enabled = false;
        }

        /// <summary>
        /// Logs only when the enabled attribute is true. Every field except the client host and
        /// address comes from session values that this control does not set.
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

                // The password field's label is passed as the entry written to the log.
                logFileGenerator.CreateLogFile(passwordField.Label);
            }
        }

        private void SendEmailNotification()
        {
            // Element returns null when the child is missing, so the next line throws and
            // ToolBar_OnClick shows the error.
            XElement emailNotificationSettings = _appSettings.PasswordManagementTab.Element("emailNotification");

            if (Utility.IsTrue(emailNotificationSettings.Attribute("enabled").Value))
            {
                EmailGenerator emailGenerator = new EmailGenerator((ADPerson)Session["person"],
                _appSettings.EmailSmtp,
                emailNotificationSettings, Server.MapPath(_emailFolder),
                (string)Session["loggedInUserName"],
                null);

                emailGenerator.SendEmail("");
            }
        }

        /// <summary>
        /// Callers pass either the exception or a prepared message with a null exception.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
