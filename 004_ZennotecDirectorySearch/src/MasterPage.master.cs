/*
 * Provides the shared frame of the directory pages. On first load it fills the title, logo, header
 * and the optional directory-update, help and log-off controls from the defaultPage, help and
 * logOff settings in AppSettings.xml; on postbacks it only restores the title saved in ViewState.
 * Log-off can come from the button or from logOffTimer, and both end in LogOff, which signs out,
 * clears the session flag the login page set, and redirects. Errors replace the content area with
 * an error panel, and content pages call SetVersion to fill the version line.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Security;
using Telerik.Web.UI;

using Zennotec.Common;


namespace Zennotec.DirectorySearch
{
	public partial class MasterPage : System.Web.UI.MasterPage
	{
		#region Private Variables

		/// <summary>
		/// Reloaded on each request, because LogOff reads the logOff settings on postbacks.
		/// </summary>
		private AppSettings _appSettings = null;

        #endregion

        #region Constructors and Destructors

        #endregion

        #region Events

        protected void Page_Load(Object sender, EventArgs e)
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
                    // The title is not rebuilt on postbacks, so it is taken from the copy
                    // InitializePage stored in ViewState.
                    pageTitle.Text = (string)ViewState["pageTitle"];
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// daysRemaining is shown only for an evaluation copy. Licensed with advanced mode gives
        /// "Version: &lt;v&gt; - Advanced Mode"; evaluation with 12 days gives "Evaluation Version
        /// &lt;v&gt;&lt;br /&gt;12 day(s) remaining", and the break tag puts the count on a second
        /// line of the label.
        /// </summary>
        public void SetVersion(bool licensedVersion, bool advanceMode, int daysRemaining = 0)
        {
            var version = Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

            if (licensedVersion)
            {
                if (advanceMode)
                {
                    lblVersion.Text = "Version: " + version + " - Advanced Mode";
                }
                else
                {
                    lblVersion.Text = "Version: " + version;
                }
            }
            else
            {
                lblVersion.Text = "Evaluation Version " + version + "<br />" + daysRemaining.ToString() + " day(s) remaining";
            }
        }


        #endregion

        #region Private Methods

        private void InitializePage()
        {
            var defaultPage = _appSettings.DefaultPage;

            pageTitle.Text = defaultPage.Attribute("title").Value;
            ViewState["pageTitle"] = pageTitle.Text;
            imgLogo.ImageUrl = defaultPage.Attribute("logo").Value;
            lblHeader.Text = defaultPage.Attribute("headerText").Value;

            var directoryUpdate = _appSettings.DefaultPage.Element("directoryUpdate");

            if (Utility.IsTrue(directoryUpdate.Attribute("visible").Value))
            {
                btnDirectoryUpdate.Visible = true;
                // Configured text is appended to the button's existing text, not substituted for
                // it; the same holds for the help and log-off buttons.
                btnDirectoryUpdate.Text += directoryUpdate.Attribute("text").Value;
                btnDirectoryUpdate.NavigateUrl = directoryUpdate.Attribute("url").Value;
            }

            var help = _appSettings.Help;

            if (Utility.IsTrue(help.Attribute("visible").Value))
            {
                btnHelp.Visible = true;
                btnHelp.Text += help.Attribute("text").Value;
                lblHelpTitle.Text = help.Attribute("headerText").Value;
                // The help dialog's close button takes its text from defaultPage, not from the
                // help element.
                btnHelpClose.InnerText = defaultPage.Attribute("closeButtonText").Value;
                lblMessage.Text = help.Element("message").Value;
            }

            var logOff = _appSettings.LogOff;

            if (Utility.IsTrue(logOff.Attribute("visible").Value))
            {
                btnLogOff.Visible = true;
                btnLogOff.Text += logOff.Attribute("text").Value;
                // The timer runs only when log-off is visible. Its interval is whatever
                // Utility.GetTimeout returns for the configured timeout, and each tick calls
                // LogOff.
                logOffTimer.Enabled = true;
                logOffTimer.Interval = Utility.GetTimeout(logOff.Attribute("timeout").Value);
            }
        }


        private void ShowErrorMessage(Exception ex, String message)
        {
            var errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            // Hiding the placeholder keeps the content page from rendering, so only the error is
            // shown.
            contentPlaceHolder.Visible = false;
        }

        #endregion

        #region Methods

        protected void LogOff_ButtonClick(Object sender, EventArgs e)
        {
            LogOff();
        }


        protected void LogOffTimer_Tick(Object sender, EventArgs e)
        {
            LogOff();
        }


        private void LogOff()
        {
            try
            {
                /// Log Off
                FormsAuthentication.SignOut();

                /// Reset Form Authentication Flag
                Session["formsAuthentication"] = null;

                var logOff = _appSettings.LogOff;
                // An empty url sends the user back to the referring page. If the request has no
                // referrer, UrlReferrer is null, ToString throws, and the catch shows the error
                // panel instead.
                var url = logOff.Attribute("url").Value;

                /// Redirect to URL configured in appSettings
                /// or back to the Referring Web Page.
                if (url.Length > 0)
                {
                    Response.Redirect(url);
                }
                else
                {
                    Response.Redirect(Request.UrlReferrer.ToString());
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }


        #endregion
    }
}
