/*
 * Supplies the shared page frame. On first load it reads settings for the logo, title, greeting,
 * and the search, help and log-off buttons, and decides which of the four tabs to show and which
 * one to select. The tab choices read the ADUser stored in session state, so a session user must
 * be in place before that first load. LogOff, reached by the button or the log-off timer, signs
 * out, disposes and clears the session entries, and deletes the stored photo before redirecting.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Security;

using Zennotec.Common;

namespace Zennotec.DirectoryUpdate
{
    public partial class MasterPage : System.Web.UI.MasterPage
    {
        protected static string _pageTitle = "";
        /// <summary>
        /// Loaded again on every request, postbacks included, because LogOff reads its redirect URL
        /// from it.
        /// </summary>
        private AppSettings _appSettings;
        private string _displayName;

        /// <summary>
        /// Only read by InitializePage on first load; if it was never set by then, no greeting is
        /// shown.
        /// </summary>
        public string UserDisplayName { set { _displayName = value; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

                if (!Page.IsPostBack)
                {
                    // Application state is shared by all users and is written again on each first
                    // load of any page using this master.
                    Application["Telerik.Web.UI.Key"] = Utility.GetTelerikWebUIKey();
                    InitializePage();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Example: SetVersion(false, 12) shows "Evaluation Version " and the version, a line break
        /// from the &lt;br /&gt;, and then "12 day(s) remaining".
        /// </summary>
        public void SetVersion(bool licensedVersion, int daysRemaining = 0)
        {
            string version = Utility.GetVersion(System.Reflection.Assembly.GetExecutingAssembly(), true);

            if (licensedVersion)
                lblVersion.Text = "Version: " + version;
            else
                lblVersion.Text = "Evaluation Version " + version + "<br />" + daysRemaining + " day(s) remaining";
        }

        private void InitializePage()
        {
            // logo and title

            System.Xml.Linq.XElement pageElement = _appSettings.DefaultPage;

            pageTitle.Text = pageElement.Attribute("title").Value;
            imgLogo.ImageUrl = pageElement.Attribute("logo").Value;
            if (_displayName != null)
                lblCurrentUser.Text = pageElement.Attribute("greetingMessage").Value + " " + _displayName;

            // directory search

            System.Xml.Linq.XElement componentElement = _appSettings.DirectorySearch;
            // This flag goes through the XAttribute bool conversion, while the other visibility
            // flags go through Utility.IsTrue.
            if ((bool)componentElement.Attribute("visible"))
            {
                btnSearch.Visible = true;
                // The configured text is appended to the button's existing text rather than
                // replacing it.
                btnSearch.Text += componentElement.Attribute("text").Value;
                btnSearch.NavigateUrl = componentElement.Attribute("url").Value;
            }

            // help 

            componentElement = _appSettings.Help;

            if (Utility.IsTrue(componentElement.Attribute("visible").Value))
            {
                btnHelp.Visible = true;
                btnHelp.Text += componentElement.Attribute("text").Value;
                lblHelpTitle.Text = componentElement.Attribute("headerText").Value;
                btnHelpClose.InnerText = componentElement.Attribute("closeButtonText").Value;

                lblMessage.Text = componentElement.Element("message").Value;
            }
            else btnHelp.Visible = false;

            // logOff 

            componentElement = _appSettings.LogOff;

            if (Utility.IsTrue(componentElement.Attribute("visible").Value))
            {
                btnLogOff.Visible = true;
                btnLogOff.Text += componentElement.Attribute("text").Value;

                logOffTimer.Enabled = true;
                // The interval comes from Utility.GetTimeout applied to the configured timeout;
                // each tick runs LogOff.
                logOffTimer.Interval = Utility.GetTimeout(componentElement.Attribute("timeout").Value);
            }
            else btnLogOff.Visible = false;

            // if both are not visible, then remove the collapse button 

            if (btnHelp.Visible == false && btnLogOff.Visible == false) btnCollape.Visible = false;

            // tabs

            bool userInfoVisible = Utility.IsTrue(_appSettings.UserInfoTab.Attribute("visible").Value);

            ADUser user = (ADUser)Session["user"];
            // The password tab also needs the session user to be allowed to change its password.
            bool passwordChangeVisible = Utility.IsTrue(_appSettings.PasswordChangeTab.Attribute("visible").Value) && !user.CannotChangePassword;

            bool identityVerificationVisible = Utility.IsTrue(_appSettings.IdentityVerificationTab.Attribute("visible").Value);
            bool groupManagementVisible = Utility.IsTrue(_appSettings.GroupManagementTab.Attribute("visible").Value);

            // Counts the shown tabs; the tab strip and its bordered content panel appear only when
            // two or more are visible.
            int visibleCount = 0;

            if (userInfoVisible)
            {
                userInfoTab.InnerHtml += _appSettings.UserInfoTab.Attribute("title").Value;

                userInfoTab.Visible = true;
                visibleCount++;
            }

            if (passwordChangeVisible)
            {
                passwordChangeTab.InnerHtml += _appSettings.PasswordChangeTab.Attribute("title").Value;

                passwordChangeTab.Visible = true;
                visibleCount++;

                // When user info is hidden, a startup script selects the first visible tab, in the
                // order password change, identity verification, group management. All three share
                // the key "SelectTab", so at most one is emitted.
                if (!userInfoVisible)
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "SelectTab", "SelectTab('passwordChange');", true);
            }

            if (identityVerificationVisible)
            {
                identityVerificationTab.InnerHtml += _appSettings.IdentityVerificationTab.Attribute("title").Value;

                identityVerificationTab.Visible = true;
                visibleCount++;

                if (!userInfoVisible && !passwordChangeVisible)
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "SelectTab", "SelectTab('identityVerification');", true);
            }

            if (groupManagementVisible)
            {
                groupManagementTab.InnerHtml += _appSettings.GroupManagementTab.Attribute("title").Value;

                groupManagementTab.Visible = true;
                visibleCount++;

                if (!userInfoVisible && !passwordChangeVisible & !identityVerificationVisible)
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "SelectTab", "SelectTab('groupManagement');", true);
            }

            if (visibleCount > 1)
            {
                tabStrip.Visible = true;
                contentPanel.CssClass = "border-right border-left border-bottom p-3";
            }
        }

        private void ShowErrorMessage(Exception ex, string message = "")
        {
            ErrorMessages error = new ErrorMessages();

            lblErrorMessage.Text = error.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        protected void LogOff_ButtonClick(object sender, EventArgs e)
        {
            LogOff();
        }

        /// <summary>
        /// The timer tick logs off exactly as the button does.
        /// </summary>
        protected void logOffTimer_Tick(object sender, EventArgs e)
        {
            LogOff();
        }

        /// <summary>
        /// Disposes the session user before the session entries are cleared, and deletes the photo
        /// at the stored path. An empty configured URL sends the user back to the referring page,
        /// or to the current page when there was none.
        /// </summary>
        public void LogOff()
        {
            try
            {
                FormsAuthentication.SignOut();
                ((ADUser)Session["user"])?.Dispose();

                Session["user"] = null;
                Session["person"] = null;
                Session["userName"] = null;

                Utility.DeletePhoto(Session["photoPath"]);
                Session["photoPath"] = null;

                string url = _appSettings.LogOff.Attribute("url").Value;

                // An empty configured URL sends the user back to the referring page, or to this
                // page when the browser sent no referrer.
                if (url.Length > 0)
                    Response.Redirect(url, true);
                else
                    Response.Redirect((Request.UrlReferrer ?? Request.Url).ToString(), true);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }
    }
}
