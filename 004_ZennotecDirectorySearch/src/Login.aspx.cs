using System;
using System.Collections.Specialized;
using System.DirectoryServices.AccountManagement;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Zennotec.Common;


namespace Zennotec.DirectorySearch
{
	public partial class Login : System.Web.UI.Page
	{
		#region Private Variables

		private readonly Utility.Application _application = Utility.Application.DirSearch;
		private AppSettings _appSettings = null;
		/// <summary>
		/// Per-request field, written by AuthenticateUser and read by LogInButton_Click; it stays
		/// null unless AuthenticateUser ran in this request.
		/// </summary>
		private string _userName = null;

        #endregion

        #region Protected Variables

        /// <summary>
        /// Kept in the page's view state, so a postback shows the title that its first request set.
        /// </summary>
        protected string pageTitle
        {
            get { return (string)ViewState["pageTitle"]; }
            set { ViewState["pageTitle"] = value; }
        }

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
            }
            catch (Exception ex)
            {
                // A settings or directory failure still renders the page, showing the error text
                // and a fixed title.
                ShowErrorMessage(ex);

                pageTitle = "Log In - Directory Search";
            }
        }

        #endregion

        #region Private Methods


        private void InitializePage()
        {
            var loginPage = _appSettings.LoginPage;

            pageTitle = loginPage.Attribute("title").Value;
            imgLogo.ImageUrl = loginPage.Attribute("logo").Value;
            lblHeader.Text = loginPage.Attribute("headerText").Value;
            lblUserName.InnerText = loginPage.Attribute("userNameLabel").Value;
            lblPassword.InnerText = loginPage.Attribute("passwordLabel").Value;
            btnLogIn.Text = loginPage.Attribute("loginButtonText").Value;
            lblNote.Text = loginPage.Attribute("note").Value;
            lblVersion.Text = "Version: " + Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

            var requiredFieldMessage = loginPage.Attribute("requiredFieldErrorMessage").Value;
            // The field label is put in front of the shared message, e.g. label "User name" and
            // message " is required." give "User name is required."
            reqUserNameValidator.ErrorMessage = lblUserName.InnerText + requiredFieldMessage;
            reqPasswordValidator.ErrorMessage = lblPassword.InnerText + requiredFieldMessage;

            /// Populate the Domain List
            PopulateDomainList(loginPage.Attribute("defaultDomain").Value);

            // The domain list is filled whether or not this panel is made visible, so ddlDomain
            // has a selection for AuthenticateUser either way.
            if (Utility.IsTrue(loginPage.Attribute("domainVisible").Value))
            {
                domainPanel.Visible = true;
                lblDomain.InnerText = loginPage.Attribute("domainLabel").Value;
            }

            txtUserName.Focus();
        }


        private void PopulateDomainList(string defaultDomain)
        {
            var registryHelper = new RegistryHelper(_application);
            NameValueCollection domainCollection = registryHelper.GetDomainCollection();

            // Each registry entry's key becomes the shown text and its value the submitted value;
            // LogInButton_Click uses the text and AuthenticateUser uses the value.
            foreach (string key in domainCollection.AllKeys)
            {
                ddlDomain.Items.Add(new ListItem(key, domainCollection[key]));
            }

            /// Select the Default Domain if one has been configured
            if (defaultDomain.Length > 0)
            {
                // The first item whose text matches the configured default is selected; with no
                // match, the list keeps its first item selected.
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


        private void ShowErrorMessage(Exception ex)
        {
            var errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, "");
            lblErrorMessage.Visible = true;
        }

        #endregion


        #region Protected Methods


        /// <summary>
        /// Server-side validator handler: args.IsValid feeds Page.IsValid, which LogInButton_Click
        /// checks.
        /// </summary>
        protected void AuthenticateUser(Object source, ServerValidateEventArgs args)
        {
            ADUser newUser = null;

            try
            {
                string domain = ddlDomain.SelectedValue;

                _userName = txtUserName.Text.Trim();
                string password = txtPassword.Text;

                newUser = new ADUser(_application, domain);

                if (newUser.IsAuthenticated(_userName, password))
                {
                    if (Utility.IsUPN(_userName))
                    {
                        newUser.Dispose();
                        newUser = new ADUser(_application, domain, _userName, IdentityType.UserPrincipalName);
                        _userName = newUser.SamAccountName;
                    }

                    args.IsValid = true;
                }
                else
                {
                    args.IsValid = false;
                    // On a failed bind, the invalid-login text from the settings is reported
                    // through the password validator.
                    passwordValidator.ErrorMessage = _appSettings.LoginPage.Attribute("invalidLoginErrorMessage").Value;
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ShowErrorMessage(ex);
            }
            finally
            {
                // Disposes whichever ADUser is current, including the replacement made for a UPN
                // and one created before an exception.
                if (newUser != null)
                {
                    newUser.Dispose();
                }
            }
        }


        protected void LogInButton_Click(Object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                var credentialId = ddlDomain.SelectedItem.Text + "\\" + _userName;

                /// Create and Encrypt the form authentication ticket.
                /// The ticket must specify false to create a one-time 
                /// non-persistent authentication cookie that is destroyed
                /// when the browser session ends or the user logs out.
                var authTicket = new FormsAuthenticationTicket(credentialId, false, 30);
                // The ticket times out after 30 minutes; encrypting it lets
                // Application_AuthenticateRequest decrypt and check it on later requests.
                String encryptedTicket = FormsAuthentication.Encrypt(authTicket);
                var authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket);
                Response.Cookies.Add(authCookie);

                /// Set Form Authentication flag
                Session["formsAuthentication"] = 1;

                /// Redirect to the Directory Search web page
                FormsAuthentication.RedirectFromLoginPage(credentialId, false);
            }
        }


        #endregion
    }
}
