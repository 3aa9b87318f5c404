/*
 * Serves the login form. On first load it fills the labels, captcha, forgot-password link and
 * domain list from the settings file and the registry. On submit, a server validator checks the
 * credentials against the chosen directory domain, and the click handler then issues a forms
 * authentication cookie. AuthenticateUser runs during page validation and leaves the user name in
 * _userName, which LogInButton_Click reads on the same request. An optional list of organizational
 * units narrows which authenticated users may log in.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Xml.Linq;

using Zennotec.Common;
using Utility = Zennotec.Common.Utility;

namespace Zennotec.DirectoryUpdate
{
    public partial class Login : System.Web.UI.Page
    {
        /// <summary>
        /// Identifies this application to RegistryHelper and ADUser.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryUpdate;
        /// <summary>
        /// Loaded again from the XML file in Page_Load on every request, postbacks included, since
        /// fields do not survive between requests.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Set by AuthenticateUser and possibly replaced by GetADUser with the account name;
        /// LogInButton_Click reads it later in the same request.
        /// </summary>
        private string _userName;

        // Kept per page in view state, so postbacks keep it and requests don't share it.
        protected string pageTitle { get { return (string)ViewState["pageTitle"] ?? ""; } set { ViewState["pageTitle"] = value; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

                if (!Page.IsPostBack) InitializePage();
            }
            catch (Exception ex)
            {
                // On failure the error panel replaces the form and a fixed title is used, because
                // the configured title may not have been read.
                ShowErrorMessage(ex);
                pageTitle = "Log In - Directory Update";
            }
        }

        private void InitializePage()
        {
            // Every attribute read here must exist on the element; a missing one throws, and
            // Page_Load then shows the error panel instead of the form.
            XElement pageElement = _appSettings.LoginPage;

            pageTitle = pageElement.Attribute("title").Value;
            imgLogo.ImageUrl = pageElement.Attribute("logo").Value;
            lblHeader.Text = pageElement.Attribute("headerText").Value;

            lblUserName.InnerText = pageElement.Attribute("userNameLabel").Value;
            lblPassword.InnerText = pageElement.Attribute("passwordLabel").Value;
            btnLogIn.Text = pageElement.Attribute("loginButtonText").Value;

            lblNote.Text = pageElement.Attribute("note").Value;
            lblVersion.Text = "Version: " + Utility.GetVersion(System.Reflection.Assembly.GetExecutingAssembly(), true);

            string errorMessage = _appSettings.RequiredFieldErrorMessage;
            // Each message is the field's label followed by the shared suffix; for example, the
            // label "User name" and the suffix " is required." give "User name is required.".
            reqUserNameValidator.ErrorMessage = lblUserName.InnerText + errorMessage;
            reqPasswordValidator.ErrorMessage = lblPassword.InnerText + errorMessage;

            // The list is filled even when the domain panel stays hidden, because AuthenticateUser
            // always takes the domain from ddlDomain's selected value.
            PopulateDomainList(pageElement.Attribute("defaultDomain").Value);

            if (Utility.IsTrue(pageElement.Attribute("domainVisible").Value))
            {
                domainPanel.Visible = true;
                lblDomain.InnerText = pageElement.Attribute("domainLabel").Value;
            }

            XElement captchaElement = _appSettings.Captcha;
            if (Utility.IsTrue(captchaElement.Attribute("visible").Value))
            {
                captchaPanel.Visible = true;

                lblCaptcha.InnerHtml = captchaElement.Attribute("text").Value;
                // int.Parse throws on a length that is not a number, which sends the page to the
                // error panel.
                captcha.CaptchaImage.TextLength = int.Parse(captchaElement.Attribute("length").Value);
                captcha.CaptchaLinkButtonText = captchaElement.Attribute("refreshButtonText").Value;
                captcha.ErrorMessage = captchaElement.Attribute("errorMessage").Value;
            }

            if (Utility.IsTrue(_appSettings.ForgotPasswordButton.Attribute("visible").Value))
            {
                forgotPasswordPanel.Visible = true;
                forgotPasswordLink.Text = _appSettings.ForgotPasswordButton.Attribute("text").Value;
                forgotPasswordLink.NavigateUrl = _appSettings.ForgotPasswordButton.Attribute("url").Value;
            }

            txtUserName.Focus();
        }

        private void PopulateDomainList(string defaultDomain)
        {
            // Each registry entry becomes an item whose shown text is the key and whose value is
            // the entry. The text later prefixes the ticket user name, and the value is handed to
            // ADUser.
            RegistryHelper registry = new RegistryHelper(_application);

            var domains = registry.GetDomainCollection();
            foreach (string key in domains.AllKeys)
                ddlDomain.Items.Add(new ListItem(key, domains[key]));

            // An empty default, or one that matches no item text, leaves the list's first item
            // selected.
            if (defaultDomain.Length > 0)
            {
                for (int i = 0; i < ddlDomain.Items.Count; ++i)
                {
                    if (Utility.IsEqual(ddlDomain.Items[i].Text, defaultDomain))
                    {
                        ddlDomain.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        protected void AuthenticateUser(object source, ServerValidateEventArgs args)
        {
            // Server validation handler whose args.IsValid sets Page.IsValid for
            // LogInButton_Click. The password is checked with a domain-bound ADUser, which is then
            // disposed and replaced by a lookup of the account itself, so its distinguished name
            // can be tested against the allowed OUs.
            ADUser user = null;

            try
            {
                _userName = txtUserName.Text.Trim();
                string password = txtPassword.Text;

                user = new ADUser(_application, ddlDomain.SelectedValue);

                if (user.IsAuthenticated(_userName, password))
                {
                    bool isAuthorized = true;

                    // Disposed before it is replaced, so only the looked-up user is left for the
                    // finally block to dispose.
                    user.Dispose();
                    user = GetADUser();

                    // The OU check applies only when the setting is enabled; otherwise every
                    // authenticated user is authorized.
                    if (Utility.IsTrue(_appSettings.AuthorizedOrganizationalUnits.Attribute("enabled").Value))
                    {
                        List<string> authorizedOuList = _appSettings.GetAuthorizedOuList();

                        isAuthorized = IsAuthorizedUser(authorizedOuList, user.DistinguishedName);
                    }

                    if (isAuthorized)
                    {
                        args.IsValid = true;
                    }
                    else
                    {
                        args.IsValid = false;
                        passwordValidator.ErrorMessage = _appSettings.LoginPage.Attribute("unauthorizedUserErrorMessage").Value;
                    }
                }
                else
                {
                    args.IsValid = false;
                    // A wrong user name or password and an unauthorized user both fail through
                    // passwordValidator, each with its own configured message.
                    passwordValidator.ErrorMessage = _appSettings.LoginPage.Attribute("invalidLoginErrorMessage").Value;
                }
            }
            catch (Exception ex)
            {
                // Any directory or settings error counts as a failed login and also replaces the
                // form with the error panel.
                args.IsValid = false;
                ShowErrorMessage(ex);
            }
            finally
            {
                user?.Dispose();
            }
        }

        private ADUser GetADUser()
        {
            ADUser user = null;
            string domain = ddlDomain.SelectedValue;

            // When Utility.IsUPN accepts the name, the account is looked up by principal name, and
            // _userName is replaced with its account name. Both login forms therefore give the
            // same DOMAIN\name ticket.
            if (Utility.IsUPN(_userName))
            {
                user = new ADUser(_application, domain, _userName, System.DirectoryServices.AccountManagement.IdentityType.UserPrincipalName);
                _userName = user.SamAccountName;
            }
            else
                user = new ADUser(_application, domain, _userName, System.DirectoryServices.AccountManagement.IdentityType.SamAccountName);

            return user;
        }

        /// <summary>
        /// Collects every OU component of the distinguished name in lower case and grants access if
        /// any of them, at any level, is in the list. For example,
        /// "CN=User1,OU=Sales,OU=Staff,DC=corp" yields "sales" and "staff". List.Contains is
        /// case-sensitive, so only list entries written in lower case can match.
        /// </summary>
        private bool IsAuthorizedUser(List<string> authorizedOuList, string distinguishedName)
        {
            bool authorized = false;
            string[] items = distinguishedName.Split(',');
            List<string> userOuList = new List<string>();

            foreach (string item in items)
                if (item.StartsWith("OU=")) userOuList.Add(item.Split('=')[1].ToLower());

            foreach (string ou in userOuList)
            {
                if (authorizedOuList.Contains(ou))
                {
                    authorized = true;
                    break;
                }
            }

            return authorized;
        }

        protected void LogInButton_Click(object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                string domain = ddlDomain.SelectedItem.Text;
                string username = domain + "\\" + _userName;

                // The ticket is not persistent and expires 30 minutes after it is issued; the user
                // is then redirected back from the login page under the same name.
                FormsAuthenticationTicket ticket = new FormsAuthenticationTicket
                (username, false, 30);

                string encryptedTicket = FormsAuthentication.Encrypt(ticket);
                System.Web.HttpCookie formCookie = new System.Web.HttpCookie
                (FormsAuthentication.FormsCookieName, encryptedTicket);

                Response.Cookies.Add(formCookie);
                FormsAuthentication.RedirectFromLoginPage(username, false);
            }
        }

        /// <summary>
        /// Hides the whole form and shows the message that ErrorMessages builds from the exception.
        /// </summary>
        private void ShowErrorMessage(Exception ex)
        {
            ErrorMessages error = new ErrorMessages();

            lblErrorMessage.Text = error.GetErrorMessage(ex, "");
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
