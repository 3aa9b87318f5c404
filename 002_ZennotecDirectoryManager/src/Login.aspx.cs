/*
 * Shows a login form whose text comes from AppSettings.xml and checks a directory user against a
 * domain picked from a list that RegistryHelper supplies. On first load Page_Load builds the
 * settings and InitializePage fills the labels and the domain list. On postback the
 * AuthenticateUser server validator checks the password, resolves the account name, checks group
 * membership and stores the groups in session. LogInButton_Click then issues a forms
 * authentication ticket. It relies on _userName having been set by AuthenticateUser earlier in the
 * same postback, because that field does not survive between requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    public partial class Login : Page
    {
        /// <summary>
        /// Rebuilt in Page_Load on every request, postbacks included, so AuthenticateUser can read
        /// it.
        /// </summary>
        private AppSettings _appSettings = null;
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;
        /// <summary>
        /// Kept in ViewState because InitializePage does not run again on postback; reads as an
        /// empty string if it was never set.
        /// </summary>
        protected string pageTitle
        {
            get { return (string)ViewState["pageTitle"] ?? ""; }
            set { ViewState["pageTitle"] = value; }
        }
        /// <summary>
        /// Set by AuthenticateUser; after a UPN login it holds the sAMAccountName instead of the
        /// typed text.
        /// </summary>
        private string _userName = null;

        protected void Page_Load(object sender, EventArgs e)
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
                ShowErrorMessage(ex);
                // A fallback title, because the settings may be what failed to load.
                pageTitle = "Log In - Directory Manager";
            }
        }

        private void InitializePage()
        {
            XElement pageSettings = _appSettings.LoginPage;
            // Attribute(...).Value throws if an attribute is missing, and Page_Load's catch turns
            // that into the error panel.
            pageTitle = pageSettings.Attribute("title").Value;
            imgLogo.ImageUrl = pageSettings.Attribute("logo").Value;
            lblHeader.Text = pageSettings.Attribute("headerText").Value;
            lblUserName.InnerText = pageSettings.Attribute("userNameLabel").Value;
            lblPassword.InnerText = pageSettings.Attribute("passwordLabel").Value;
            btnLogIn.Text = pageSettings.Attribute("loginButtonText").Value;
            lblNote.Text = pageSettings.Attribute("note").Value;
            lblVersion.Text = "Version: " + Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

            string requiredFieldErrorMessage = _appSettings.RequiredFieldErrorMessage;
            // Each message is the label text followed by the shared suffix from the settings.
            reqUserNameValidator.ErrorMessage = lblUserName.InnerText + requiredFieldErrorMessage;
            reqPasswordValidator.ErrorMessage = lblPassword.InnerText + requiredFieldErrorMessage;

            // The list is filled even when its panel stays hidden, so ddlDomain.SelectedValue
            // still gives AuthenticateUser a server.
            PopulateDomainList(pageSettings.Attribute("defaultDomain").Value);

            if (Utility.IsTrue(pageSettings.Attribute("domainVisible").Value))
            {
                domainPanel.Visible = true;
                lblDomain.InnerText = pageSettings.Attribute("domainLabel").Value;
            }

            txtUserName.Focus();
        }

        /// <summary>
        /// Each entry shows the display name and carries the server as its value. The default is
        /// matched against the display text, and the first match wins. With an empty default or no
        /// match, the dropdown keeps its first item selected.
        /// </summary>
        private void PopulateDomainList(string defaultDomain)
        {
            RegistryHelper registryHelper = new RegistryHelper(_application);
            NameValueCollection domainCollection = registryHelper.GetDomainCollection();

            foreach (string displayName in domainCollection.AllKeys)
            {
                ddlDomain.Items.Add(new ListItem(displayName, domainCollection[displayName]));
            }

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
        /// Works in two steps: a server-level ADUser checks the credentials, then a new ADUser
        /// bound to the identity reads the groups. Any failure leaves args.IsValid false, so the
        /// click handler stops.
        /// </summary>
        protected void AuthenticateUser(object source, ServerValidateEventArgs args)
        {
            ADUser user = null;

            try
            {
                string server = ddlDomain.SelectedValue;
                _userName = txtUserName.Text.Trim();
                string password = txtPassword.Text;

                user = new ADUser(_application, server);

                if (user.IsAuthenticated(_userName, password))
                {
                    // The first object is disposed before the variable is reassigned; the finally
                    // block disposes only the second one.
                    user.Dispose();
                    // A UPN login is converted to its SamAccountName, so the group lookup and the
                    // ticket name both use the account-name form.
                    if (Utility.IsUPN(_userName))
                    {
                        user = new ADUser(_application, server, _userName, IdentityType.UserPrincipalName);
                        _userName = user.SamAccountName;
                    }
                    else
                    {
                        user = new ADUser(_application, server, _userName, IdentityType.SamAccountName);
                    }

                    List<string> userGroups = user.GetGroups(_userName);

                    // Authorization is checked against Utility.Tab.all using the user's group
                    // names.
                    if (_appSettings.IsAuthorizedUser(userGroups, Utility.Tab.all))
                    {
                        args.IsValid = true;

                        Session["userGroups"] = userGroups;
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
                if (user != null) { user.Dispose(); }
            }
        }

        protected void LogInButton_Click(object sender, EventArgs e)
        {
            if (!Page.IsValid) { return; }

            // The ticket name is the domain's display text, a backslash and the account name, for
            // example "CORP\jdoe".
            string domainAndUserName = ddlDomain.SelectedItem.Text + @"\" + _userName;

            // A non-persistent ticket that expires after 30 minutes.
            FormsAuthenticationTicket userTicket = new FormsAuthenticationTicket(domainAndUserName, false, 30);
            string encryptedTicket = FormsAuthentication.Encrypt(userTicket);
            HttpCookie userCookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket);

            Response.Cookies.Add(userCookie);
            Session["formsAuthentication"] = 1;

            FormsAuthentication.RedirectFromLoginPage(domainAndUserName, false);
        }

        /// <summary>
        /// Hides the form and shows the formatted message in its place.
        /// </summary>
        private void ShowErrorMessage(Exception ex)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, "");
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
