/*
 * Hooks ASP.NET application events, though only two handlers contain code. On each request,
 * Application_AuthenticateRequest rebuilds Context.User from the forms authentication cookie,
 * taking roles from the ticket's user data. Application_PreSendRequestHeaders removes the Server
 * response header.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Web.Security;

namespace Zennotec.DirectoryUpdate
{
    public class Global : System.Web.HttpApplication
    {
        public Global()
        {
            InitializeComponent();
        }

        protected void Application_Start(object sender, EventArgs e)
        {

        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            String cookieName = System.Web.Security.FormsAuthentication.FormsCookieName;
            HttpCookie authCookie = Context.Request.Cookies[cookieName];

            // With no cookie the request stays anonymous, and Context.User is left as the pipeline
            // set it.
            if (authCookie == null)
            {
                return;
            }

            FormsAuthenticationTicket authTicket = null;
            try
            {
                authTicket = System.Web.Security.FormsAuthentication.Decrypt(authCookie.Value);
            }
            catch (Exception)
            {
                // A cookie that fails to decrypt is treated like a missing one rather than failing
                // the request.
                return;
            }

            if (authTicket == null)
            {
                return;
            }

            // Roles are read pipe-separated from UserData; for example, "Admins|Editors" gives two
            // roles.
            string[] roles = authTicket.UserData.Split('|');
            FormsIdentity identity = new FormsIdentity(authTicket);
            GenericPrincipal principal = new GenericPrincipal(identity, roles);
            Context.User = principal;
        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }

        protected void Application_PreSendRequestHeaders()
        {
            // Guarded because the handler may run when there is no current context.
            if (HttpContext.Current != null)
                HttpContext.Current.Response.Headers.Remove("Server");
        }

        #region Web Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
