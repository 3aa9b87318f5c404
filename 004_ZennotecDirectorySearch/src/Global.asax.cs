/*
 * Hooks the ASP.NET application and session lifecycle, and only two handlers do any work. When
 * each request is authenticated, the forms-authentication cookie, if present, is decrypted into a
 * ticket, and a principal built from it becomes the request's user. A missing, unreadable or
 * expired ticket leaves the request anonymous. Before headers are sent, the Server header is
 * removed from the response.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;


namespace Zennotec.DirectorySearch
{
    public class Global : HttpApplication
	{
        #region Private Variables

        private IContainer components = null;

        #endregion

        #region Constructors and Destructors

        public Global()
        {
            InitializeComponent();
        }

        #endregion

        #region Events

        protected void Application_Start(Object sender, EventArgs e)
        {}


        protected void Session_Start(Object sender, EventArgs e)
        {}


        protected void Application_BeginRequest(Object sender, EventArgs e)
        {}


        protected void Application_EndRequest(Object sender, EventArgs e)
        {}


        /// <summary>
        /// Checks a cookie for a security ticket to access pages secured
        /// by Forms Authentication.  If a ticket is found and has not expired,
        /// the security identity and role are created and attached to the page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
            String cookieName = FormsAuthentication.FormsCookieName;
            HttpCookie authCookie = Context.Request.Cookies[cookieName];

            if (authCookie == null)
            {
                return;
            }

            FormsAuthenticationTicket authTicket;
            try
            {
                // Decrypt can throw on a malformed or altered cookie value; the empty catch below
                // turns that into an anonymous request instead of an error page.
                authTicket = FormsAuthentication.Decrypt(authCookie.Value);
            }
            catch
            {
                return;
            }

            if (authTicket == null || authTicket.Expired)
            {
                return;
            }

            // Roles come from the ticket's user data split on '|', so "a|b" gives two roles;
            // tickets built with empty user data give a single empty role.
            String[] roles = authTicket.UserData.Split('|');
            var id = new FormsIdentity(authTicket);
            var principal = new GenericPrincipal(id, roles);


            // Setting Context.User here makes the identity visible to authorization checks later
            // in the request pipeline.
            Context.User = principal;
        }


        protected void Application_Error(Object sender, EventArgs e)
        {}


        protected void Session_End(Object sender, EventArgs e)
        {}


        protected void Application_End(Object sender, EventArgs e)
        {}


        protected void Application_PreSendRequestHeaders()
        {
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Response.Headers.Remove("Server");
            }
        }


        #endregion

        #region Web Form Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
