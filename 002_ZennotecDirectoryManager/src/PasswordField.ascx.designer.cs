namespace Zennotec.DirectoryManager
{
	public partial class PasswordField
	{
		protected global::System.Web.UI.WebControls.Panel passwordFieldPanel;
		protected global::System.Web.UI.WebControls.ValidationSummary passwordResetValidation;
		protected global::System.Web.UI.WebControls.Label lblPasswordPolicyHeader;
		protected global::System.Web.UI.WebControls.Label lblPasswordPolicies;
		protected global::System.Web.UI.WebControls.Label lblPasswordResetHeader;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblPassword;
		protected global::Telerik.Web.UI.RadTextBox txtPassword;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator reqPasswordValidator;
		protected global::System.Web.UI.WebControls.CustomValidator passwordValidator;
		protected global::System.Web.UI.WebControls.Panel randomPasswordPanel;
		protected global::System.Web.UI.WebControls.Button btnGeneratePassword;
		protected global::System.Web.UI.WebControls.Button btnClearPassword;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblConfirmPassword;
		protected global::Telerik.Web.UI.RadTextBox txtConfirmPassword;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator reqConfirmPasswordValidator;
		protected global::System.Web.UI.WebControls.CompareValidator comparePasswordValidator;
		protected global::System.Web.UI.WebControls.Panel reqChangePasswordPanel;
		protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox cbRequireChangePassword;
		protected global::System.Web.UI.WebControls.Label lblRequireChangePassword;
		protected global::Telerik.Web.UI.RadAjaxManagerProxy passwordFieldAjaxManager;
		protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
	}
}
