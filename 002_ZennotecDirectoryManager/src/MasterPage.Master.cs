/*
 * Shared master layout for the signed-in pages. On the first request it reads the title, logo,
 * greeting, navigation links, help box and log-off settings from AppSettings.xml. It saves the
 * title in ViewState so that postbacks, which skip setup, can restore it. Content pages supply the
 * user name through LoggedInUserName before this page's Load, and set the version label through
 * SetVersion. Log-off is reached through the button or the idle timer, and both use one method
 * that signs out and redirects.
 */
using System;
using System.Xml.Linq;
using System.Reflection;
using System.Web.Security;
using System.Web.UI;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    public partial class MasterPage : System.Web.UI.MasterPage
    {
        private AppSettings _appSettings = null;

        /// <summary>
        /// While null, the greeting label is left unset.
        /// </summary>
        private string _loggedInUserName = null;
        public string LoggedInUserName
        {
            set { _loggedInUserName = value; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

                if (!Page.IsPostBack)
                {
                    InitializePage();
                }
                else
                {
                    // On postback InitializePage does not run, so the title comes from the copy
                    // saved on the first request.
                    pageTitle.Text = (string)ViewState["pageTitle"];
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// daysRemaining is shown only for an evaluation build, and advanceMode matters only when
        /// licensed. For example, (false, any, 5) with version v gives "Evaluation Version v&lt;br
        /// /&gt;5 day(s) remaining".
        /// </summary>
        public void SetVersion(bool licensedVersion, bool advanceMode, int daysRemaining = 0)
        {
            string version = Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

            if (licensedVersion)
            {
                if (advanceMode)
                { 
                    lblVersion.Text = "Version: " + version + " - Advanced Mode"; 
                }
                else { lblVersion.Text = "Version: " + version; }
            }
            else
            {
                lblVersion.Text = "Evaluation Version " + version + "<br />" + daysRemaining.ToString() + " day(s) remaining";
            }
        }

        private void InitializePage()
        {
            XElement pageSettings = _appSettings.DefaultPage;
            pageTitle.Text = pageSettings.Attribute("title").Value;
            ViewState["pageTitle"] = pageTitle.Text;
            imgLogo.ImageUrl = pageSettings.Attribute("logo").Value;

            if (_loggedInUserName != null)
            {
                // The greeting and the name are joined with one space.
                lblCurrentUser.Text = pageSettings.Attribute("greetingMessage").Value + " " + _loggedInUserName;
            }

            XElement directorySearch = _appSettings.DefaultPage.Element("directorySearch");

            if (Utility.IsTrue(directorySearch.Attribute("visible").Value))
            {
                btnDirectorySearch.Visible = true;
                // The configured text is appended to whatever text the markup already gives the
                // link.
                btnDirectorySearch.Text = btnDirectorySearch.Text + directorySearch.Attribute("text").Value;
                btnDirectorySearch.NavigateUrl = directorySearch.Attribute("url").Value;
            }

            XElement directoryUpdate = _appSettings.DefaultPage.Element("directoryUpdate");

            if (Utility.IsTrue(directoryUpdate.Attribute("visible").Value))
            {
                btnDirectoryUpdate.Visible = true;
                btnDirectoryUpdate.Text = btnDirectoryUpdate.Text + directoryUpdate.Attribute("text").Value;
                btnDirectoryUpdate.NavigateUrl = directoryUpdate.Attribute("url").Value;
            }

            XElement helpSettings = _appSettings.Help;

            if (Utility.IsTrue(helpSettings.Attribute("visible").Value))
            {
                btnHelp.Visible = true;
                btnHelp.Text = btnHelp.Text + helpSettings.Attribute("text").Value;
                lblHelpTitle.Text = helpSettings.Attribute("headerText").Value;
                btnHelpClose.InnerText = helpSettings.Attribute("closeButtonText").Value;
                lblMessage.Text = helpSettings.Element("message").Value;
            }
            else
            {
                // Help is hidden explicitly when it is not configured as visible.
                btnHelp.Visible = false;
            }

            XElement logOffSettings = _appSettings.LogOff;

            if (Utility.IsTrue(logOffSettings.Attribute("visible").Value))
            {
                btnLogOff.Visible = true;
                btnLogOff.Text = btnLogOff.Text + logOffSettings.Attribute("text").Value;
                // The enabled timer calls LogOff on each tick, so an idle page logs off after the
                // interval GetTimeout derives from the timeout attribute.
                logOffTimer.Enabled = true;
                logOffTimer.Interval = Utility.GetTimeout(logOffSettings.Attribute("timeout").Value);
            }
            else
            {
                btnLogOff.Visible = false;
            }
        }

        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            // Hiding the placeholder keeps the content page's output from showing next to the
            // error.
            contentPlaceHolder.Visible = false;
        }

        protected void LogOff_ButtonClick(object sender, EventArgs e)
        {
            LogOff();
        }

        protected void LogOffTimer_Tick(object sender, EventArgs e)
        {
            LogOff();
        }

        /// <summary>
        /// Shared by the button and the timer so both take the same sign-out path.
        /// </summary>
        private void LogOff()
        {
            try
            {
                FormsAuthentication.SignOut();

                // Clears the flag set by Login when the ticket was issued.
                Session["formsAuthentication"] = null;

                string logoffRedirectUrl = _appSettings.LogOff.Attribute("url").Value;

                // An empty log-off URL sends the user back to the referring page instead.
                if (logoffRedirectUrl.Length > 0)
                {
                    Response.Redirect(logoffRedirectUrl, true);
                }
                else
                {
                    Response.Redirect(Request.UrlReferrer.ToString(), true);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }
    }
}
