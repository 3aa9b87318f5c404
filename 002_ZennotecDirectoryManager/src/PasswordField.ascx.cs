/*
 * Password-entry control. On the first, non-postback load, and only if Enabled was set true before
 * Page_Load, it reads app and password settings from XML and fills in labels, validator messages,
 * and the optional must-change and generate panels. It also fills in the policy text and the
 * strength indicator, and stores the policy regex and minimum length in ViewState for postbacks.
 * Generate fills both boxes with a random password shown as plain text; Clear switches back to
 * masked entry. ValidatePassword checks the trimmed password against the stored regex on the
 * server.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Zennotec.Common;
using Telerik.Web.UI;
using System.Xml.Linq;
using System.IO;

namespace Zennotec.DirectoryManager
{
	public partial class PasswordField : System.Web.UI.UserControl
	{
		#region Fields
		/// <summary>
		/// Reloaded by Page_Load on every request, postbacks included.
		/// </summary>
		private AppSettings _appSettings;
		/// <summary>
		/// Assigned only during first-load setup. Postback handlers read from ViewState instead.
		/// </summary>
		private PasswordSettings _passwordSettings;
		/// <summary>
		/// Must be set before Page_Load runs, or nothing is set up.
		/// </summary>
		private bool _passwordMgmtEnabled = false;
		#endregion

		#region Properties
		public bool Enabled
		{
			set
			{
				_passwordMgmtEnabled = value;
			}
		}

		public string Label
		{
			get
			{
				return this.lblPassword.InnerText;
			}
		}

		public string Value
		{
			get
			{
				return this.txtPassword.Text;
			}
		}

		public bool PasswordChangeRequired  // User Must Change Password value
		{
			get
			{
				return this.cbRequireChangePassword.Checked;
			}
		}
		#endregion

		#region Methods
		protected void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// Runs on every request so _appSettings is available to later handlers.
				_appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

				if (!Page.IsPostBack)
				{
					if (_passwordMgmtEnabled)
						InitializePage();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		private void InitializePage()
		{
			// Every attribute read from the settings elements must exist, because .Value is taken
			// directly.
			string passwordSettingFile = _appSettings.PasswordManagementTab.Attribute("passwordSettingFile").Value;

			// A custom settings file is used only if its path is non-empty and the file exists;
			// otherwise the bundled file under ~/Settings is used.
			if ((passwordSettingFile.Length > 0) && File.Exists(passwordSettingFile))
				_passwordSettings = new PasswordSettings(passwordSettingFile);
			else
				_passwordSettings = new PasswordSettings(Server.MapPath("~/Settings/PasswordSettings.xml"));

			InitializePasswordField();
		}

		private void InitializePasswordField()
		{
			XElement element = _appSettings.PasswordManagementTab;
			this.lblPasswordResetHeader.Text = element.Attribute("headerText").Value;
			this.lblPassword.InnerText = element.Attribute("passwordLabel").Value;
			this.lblConfirmPassword.InnerText = element.Attribute("confirmPasswordLabel").Value;
			this.txtPassword.Focus();


			if (Utility.IsTrue(element.Attribute("userMustChangePassword").Value))
			{
				this.reqChangePasswordPanel.Visible = true;
				this.cbRequireChangePassword.Checked = true;
				this.lblRequireChangePassword.Text = element.Attribute("userMustChangePasswordText").Value;
			}

			this.passwordResetValidation.HeaderText = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;

			string requiredFieldErrorMsg = _appSettings.RequiredFieldErrorMessage;

			// Each message is the field label followed by the shared required-field suffix.
			this.reqPasswordValidator.ErrorMessage = this.lblPassword.InnerText + requiredFieldErrorMsg;
			this.reqConfirmPasswordValidator.ErrorMessage = this.lblConfirmPassword.InnerText + requiredFieldErrorMsg;

			this.passwordValidator.ErrorMessage = element.Attribute("invalidPasswordErrorMessage").Value;
			this.comparePasswordValidator.ErrorMessage = element.Attribute("unmatchedPasswordsErrorMessage").Value;

			if (Utility.IsTrue(element.Attribute("generatePasswordButtonVisible").Value))
			{
				this.randomPasswordPanel.Visible = true;
				this.btnGeneratePassword.Text = element.Attribute("generatePasswordButtonText").Value;
				this.btnClearPassword.Text = element.Attribute("clearPasswordButtonText").Value;
			}

			this.lblPasswordPolicyHeader.Text = _passwordSettings.PasswordPolicies.Attribute("text").Value;

			string passwordRegex = "";
			int minPasswordLength = 0;
			int minLowerCaseChars = 0;
			int minUpperCaseChars = 0;
			int minNumericChars = 0;
			int minSymbolChars = 0;
			// Returns the policy display text and fills the limits. Only the regex and minimum
			// length go into ViewState, because the postback handlers need them.
			this.lblPasswordPolicies.Text = _passwordSettings.GetPasswordPolicies(out passwordRegex, out minPasswordLength, out minLowerCaseChars, out minUpperCaseChars, out minNumericChars, out minSymbolChars);
			this.ViewState["passwordRegex"] = passwordRegex;
			this.ViewState["minPwdLength"] = minPasswordLength;

			/* Use Telerik password indicator control */
			XElement passwordStrengthIndicator = _passwordSettings.PasswordStrengthIndicator;
			// Explicit bool conversion of the attribute; it throws if the attribute is missing or
			// not "true"/"false".
			if ((bool)passwordStrengthIndicator.Attribute("enabled"))
			{
				this.txtPassword.PasswordStrengthSettings.ShowIndicator = true;
				this.txtPassword.PasswordStrengthSettings.TextStrengthDescriptions = passwordStrengthIndicator.Attribute("textStrengthDescriptions").Value;
				this.txtPassword.PasswordStrengthSettings.PreferredPasswordLength = minPasswordLength;
				this.txtPassword.PasswordStrengthSettings.MinimumLowerCaseCharacters = minLowerCaseChars;
				this.txtPassword.PasswordStrengthSettings.MinimumUpperCaseCharacters = minUpperCaseChars;
				this.txtPassword.PasswordStrengthSettings.MinimumNumericCharacters = minNumericChars;
				this.txtPassword.PasswordStrengthSettings.MinimumSymbolCharacters = minSymbolChars;
			}

		}

		protected void GeneratePasswordButton_Click(object sender, EventArgs e)
		{
			try
			{
				// ViewState["minPwdLength"] exists only if the control was set up on the first
				// load.
				RandomPasswordGenerator generator = new RandomPasswordGenerator((int)this.ViewState["minPwdLength"]);
				string password = generator.GenerateRandomPassword();
				// Switched to single line so the generated password can be read;
				// ClearPasswordButton_Click restores password mode.
				this.txtPassword.TextMode = InputMode.SingleLine;
				this.txtConfirmPassword.TextMode = InputMode.SingleLine;
				this.txtPassword.Text = password;
				this.txtConfirmPassword.Text = password;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		protected void ClearPasswordButton_Click(object sender, EventArgs e)
		{
			this.txtPassword.TextMode = InputMode.Password;
			this.txtConfirmPassword.TextMode = InputMode.Password;
			this.txtPassword.Text = "";
			this.txtConfirmPassword.Text = "";
			this.txtPassword.Focus();
		}

		protected void ValidatePassword(object sender, ServerValidateEventArgs e)
		{
			try
			{
				/* This only validates the "simple" password policies. */
				e.IsValid = Utility.IsMatchRegex(this.txtPassword.Text.Trim(), (string)this.ViewState["passwordRegex"]);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion

	}
}
