/*
 * Configures the tabbed detail layout: a content page sets the tab flags, and on first load the
 * master shows the enabled tabs. Each tab's title comes from AppSettings.xml, or from
 * AdvancedModeSettings.xml for group management. A startup script selects a default tab when the
 * user information tab is off. The tab strip appears only when more than one tab is enabled. Any
 * failure while reading settings hides the content panel and shows a formatted error instead.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Zennotec.Common;
using Telerik.Web.UI;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Web.Configuration;

namespace Zennotec.DirectoryManager
{
    public partial class DetailPage : System.Web.UI.MasterPage
    {
        #region Private Variables

        /// <summary>
        /// Every tab starts hidden; only a flag switched on through its setter makes InitializePage
        /// reveal that tab.
        /// </summary>
        private bool _userInfoEnabled = false;
        private bool _passwordMgmtEnabled = false;
        private bool _identityVerificationEnabled = false;
        private bool _accountMgmtEnabled = false;
        private bool _groupMgmtEnabled = false;

        #endregion

        #region Properties

        /// <summary>
        /// Write-only; the value goes straight into the HTML title element.
        /// </summary>
        public string PageTitle
        {
            set { pageTitle.Text = value; }
        }

        /// <summary>
        /// The flag setters are write-only and are read only in InitializePage, so a content page
        /// must set them before this master's Load event. Setting them in the content page's own
        /// Page_Load works, because the page loads before its child controls such as the master.
        /// </summary>
        public bool UserInfoEnabled
        {
            set { _userInfoEnabled = value; }
        }

        public bool PasswordMgmtEnabled
        {
            set { _passwordMgmtEnabled = value; }
        }

        public bool IdentityVerificationEnabled
        {
            set { _identityVerificationEnabled = value; }
        }

        public bool AccountMgmtEnabled
        {
            set { _accountMgmtEnabled = value; }
        }

        public bool GroupMgmtEnabled
        {
            set { _groupMgmtEnabled = value; }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Tab setup happens only on the first request, so flag changes made during a postback have
        /// no effect here.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                InitializePage();
            }
        }

        /// <summary>
        /// The tabs are handled in a fixed order: user info, identity verification, password,
        /// account, group. That order decides which tab gets selected by default.
        /// </summary>
        private void InitializePage()
        {
            try
            {
                AppSettings appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                // Counts visible tabs so the strip can be hidden when it would show a single tab.
                int tabsEnabled = 0;

                if (_userInfoEnabled)
                {
                    userInfoTab.Visible = true;
                    // The title is appended to the anchor's existing inner markup rather than
                    // replacing it.
                    userInfoTab.InnerHtml += appSettings.UserInfoTab.Attribute("title").Value;
                    tabsEnabled++;
                }
                if (_identityVerificationEnabled)
                {
                    identityVerificationTab.Visible = true;
                    identityVerificationTab.InnerHtml += appSettings.IdentityVerificationTab.Attribute("title").Value;
                    tabsEnabled++;
                    // User info needs no script, so it is presumably the markup default. For
                    // example, with user info off and identity verification on, the
                    // SelectTab('identityVerification') script is registered.
                    if (!_userInfoEnabled) // Select default tab (no other tabs have been selected)
                    {
                        ScriptManager.RegisterStartupScript(this, GetType(), "SelectTab", "SelectTab('identityVerification');", true);
                    }
                }
                if (_passwordMgmtEnabled)
                {
                    passwordMgmtTab.Visible = true;
                    passwordMgmtTab.InnerHtml += appSettings.PasswordManagementTab.Attribute("title").Value;
                    tabsEnabled++;
                    // Example: with only password and account enabled, this branch registers
                    // 'passwordMgmt', and the account branch's condition then fails, so one script
                    // is registered.
                    if (!_userInfoEnabled && !_identityVerificationEnabled) // Select default tab (no other tabs have been selected)
                    {
                        ScriptManager.RegisterStartupScript(this, GetType(), "SelectTab", "SelectTab('passwordMgmt');", true);
                    }
                }
                if (_accountMgmtEnabled)
                {
                    accountMgmtTab.Visible = true;
                    accountMgmtTab.InnerHtml += appSettings.AccountManagementTab.Attribute("title").Value;
                    tabsEnabled++;
                    if (!_userInfoEnabled && !_identityVerificationEnabled && !_passwordMgmtEnabled) // Select default tab (no other tabs have been selected)
                    {
                        ScriptManager.RegisterStartupScript(this, GetType(), "SelectTab", "SelectTab('accountMgmt');", true);
                    }
                }

                // The group tab's title lives in the advanced-mode settings file, not
                // AppSettings.xml. The group tab never registers a select script.
                AdvancedModeSettings advancedModeSettings = new AdvancedModeSettings(Server.MapPath("~/AdvancedMode/Settings/AdvancedModeSettings.xml"));
                if (_groupMgmtEnabled)
                {
                    groupMgmtTab.Visible = true;
                    groupMgmtTab.InnerHtml += advancedModeSettings.GroupManagement.Attribute("title").Value;
                    tabsEnabled++;
                }

                // Example: if only the group tab is enabled, tabsEnabled is 1 and the strip stays
                // hidden while that tab's content still renders.
                if (tabsEnabled > 1) // If there is only one tab enabled, no need to show the tab strip 
                {
                    tabStrip.Visible = true;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// With a null exception the label keeps its current text, but the error panel is still
        /// shown and the content hidden.
        /// </summary>
        private void ShowErrorMessage(Exception ex)
        {
            if (ex != null) // Show specific error message
            {
                ErrorMessages errorMessages = new ErrorMessages();
                lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, "");
            }

            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        #endregion
    }
}
