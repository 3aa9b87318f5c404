/*
 * Rebuilds the request's user from the forms-authentication cookie on every request: the cookie is
 * decrypted into a ticket, the ticket's user data is split on '|' into role names, and a
 * GenericPrincipal holding those roles becomes Context.User. It also removes the Server header
 * from each response before headers are sent. The other lifecycle handlers are empty.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Security;

namespace Zennotec.DirectoryManager
{
    public class Global : HttpApplication
    {
        private IContainer components = null;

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

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
            String cookieName = FormsAuthentication.FormsCookieName;
            HttpCookie authCookie = Context.Request.Cookies[cookieName];

            // With no forms cookie, Context.User is left as the pipeline set it.
            if (authCookie == null)
            {
                return;
            }

            FormsAuthenticationTicket authTicket = null;

            // A cookie that cannot be decrypted is ignored rather than failing the request; the
            // user is simply not replaced.
            try
            { 
                authTicket = FormsAuthentication.Decrypt(authCookie.Value);
            }
            catch (Exception)
            {
                return;
            }

            if (authTicket == null) { return; }

            // For example, UserData "Admins|Editors" gives the roles "Admins" and "Editors"; an
            // empty UserData gives a single empty string.
            var roles = authTicket.UserData.Split(new[] { '|' });
            FormsIdentity identity = new FormsIdentity(authTicket);
            System.Security.Principal.GenericPrincipal principal = new System.Security.Principal.GenericPrincipal(identity, roles);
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
            // HttpContext.Current can be null when this runs outside a request context, so the
            // header removal is skipped then.
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Response.Headers.Remove("Server");
            }
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
