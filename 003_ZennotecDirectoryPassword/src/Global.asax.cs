using System;
using System.ComponentModel;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Security.Principal;

namespace Zennotec.DirectoryPassword
{
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}
		protected void Application_Start(Object sender, EventArgs e)
		{

		}
        
        protected void Session_Start(Object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		/// <summary>
		/// This runs on every request, so the roles are rebuilt from the cookie each time.
		/// </summary>
		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
			var cookieName = FormsAuthentication.FormsCookieName;

			// Extract the forms authentication cookie
			var authCookie = Context.Request.Cookies[cookieName];

			if (null == authCookie)
			{
				// There is no authentication cookie.
				return;
			}

			FormsAuthenticationTicket authTicket = null;
			try
			{
				authTicket = FormsAuthentication.Decrypt(authCookie.Value);
			}
			catch (Exception)
			{
				// Decrypt throws on a malformed or altered value. The request then continues
				// without these roles attached.
				return;
			}

			if (null == authTicket)
			{
				// Cookie failed to decrypt.
				return;
			}

			// When the ticket was created, the UserData property was assigned a
			// pipe delimited string of role names.
			var roles = authTicket.UserData.Split(new char[] { '|' });

			// Create an Identity object
			var id = new FormsIdentity(authTicket);

			// This principal will flow throughout the request.
			var principal = new GenericPrincipal(id, roles);
			// Attach the new principal object to the current HttpContext object
			Context.User = principal;
		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}

		protected void Application_End(Object sender, EventArgs e)
		{

		}
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
