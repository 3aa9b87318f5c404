using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Zennotec.Common;

namespace Zennotec.DirectoryPassword
{
	public class MasterPage : System.Web.UI.MasterPage
	{
		public string FormHeader
		{
			set
			{
				this.lblFormHeader.Text = value;
			}
		}
		#region Instance Fields

		private AppSettings _appSettings;
		protected static string pageTitle = "";

		// Controls
		protected HtmlForm masterForm;
		protected ScriptManager MasterScriptManger;
		protected Label lblHelpTitle;
		protected Label lblHelpMessage;
		protected HtmlButton btnClose;

		// Branding
		protected Image imgLogo;
		protected Label lblFormHeader;
		protected LinkButton btnHelp;
		protected ContentPlaceHolder DefaultContentPlaceHolder;

		// Error Panel
		protected Panel errorPanel;
		protected Label lblErrorMessage;

		// Footer
		protected Label lblNote;
		protected Label lblVersion;

		// Ajax Stuff
		protected Telerik.Web.UI.RadAjaxManager AjaxManager;

		#endregion

		#region Page Events

		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{

				// Settings, license key and branding load only on the first request. On postbacks
				// the controls keep their values through view state, and _appSettings stays null.
				if (!Page.IsPostBack)
				{
					// Get the settings.
					_appSettings = new AppSettings(Server.MapPath(@"~/Settings/AppSettings.xml"));

					// Set the Telerik license key.
					Application["Telerik.Web.UI.Key"] = Utility.GetTelerikWebUIKey();

					// Initialize the page
					InitializePage();
				}

			}
			catch (Exception ex)
			{
				// A missing settings file, attribute or element ends up here. The content area is
				// then hidden and the error panel shown instead.
				ShowErrorMessage(ex);
			}
		}

		#endregion
        
		#region Private Methods

		/// <summary>
		///		Loads the branding and help information.
		/// </summary>
		private void InitializePage()
		{
			// Set the page title.
			pageTitle = _appSettings.DefaultPage.Attribute("title").Value;
			
			// Load the branding.
			this.imgLogo.ImageUrl = _appSettings.DefaultPage.Attribute("logo").Value;
			
			// Load the help message
			System.Xml.Linq.XElement helpNode = _appSettings.Help;
			// This appends with +=, so the help text follows any text the button markup already
			// holds.
			this.btnHelp.Text += helpNode.Attribute("text").Value;
			this.lblHelpTitle.Text = helpNode.Attribute("headerText").Value;
			this.lblHelpMessage.Text = helpNode.Element("message").Value;
			this.btnClose.InnerText = helpNode.Attribute("closeButtonText").Value;

			// Set the notes.
			this.lblNote.Text = _appSettings.DefaultPage.Attribute("note").Value;
		}
        
		/// <summary>
		///		Shows the version.
		/// </summary>
		/// <param name="licensedVersion">Whether the product is licensed.</param>
		/// <param name="daysRemaining">Number of days remaining on an eval.</param>
		public void SetVersion(bool licensedVersion, int daysRemaining = 0)
		{
			var version = Utility.GetVersion(Assembly.GetExecutingAssembly(), true);

			if (licensedVersion == true)
			{
				this.lblVersion.Text = "Version: " + version;
			}
			else
			{
				// Label text is rendered as markup, so the <br /> puts the days on a second line,
				// e.g. "5 day(s) remaining".
				this.lblVersion.Text = "Evaluation Version " + version + "<br />" + daysRemaining + " day(s) remaining";
			}
		}

		/// <summary>
		///		Shows an error message.
		/// </summary>
		/// <param name="ex">Exception to handle.</param>
		private void ShowErrorMessage(Exception ex)
		{
			if (ex != null)
			{
				var error = new ErrorMessages();
				this.lblErrorMessage.Text = error.GetErrorMessage(ex, "");

			}
			// This runs even when ex is null, and the panel then shows whatever message the label
			// already holds.
			errorPanel.Visible = true;
			DefaultContentPlaceHolder.Visible = false;
		}
		#endregion
	}
	/// <summary>
	/// Each value is a single bit, so policies combine with OR. For example, complex plus no
	/// anonymous change is 3.
	/// </summary>
	[Flags]
	public enum PasswordPolicy
	{
		DOMAIN_PASSWORD_COMPLEX = 1,
		DOMAIN_PASSWORD_NO_ANON_CHANGE = 2,
		DOMAIN_PASSWORD_NO_CLEAR_CHANGE = 4,
		DOMAIN_LOCKOUT_ADMINS = 8,
		DOMAIN_PASSWORD_STORE_CLEARTEXT = 16,
		DOMAIN_REFUSE_PASSWORD_CHANGE = 32
	}
}
