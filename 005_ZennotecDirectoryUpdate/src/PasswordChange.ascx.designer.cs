namespace Zennotec.DirectoryUpdate
{
    public partial class PasswordChange
    {
        protected global::System.Web.UI.WebControls.Panel controlPanel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.Panel passwordChangePanel;
        protected global::System.Web.UI.WebControls.Label lblPasswordPolicyHeader;
        protected global::System.Web.UI.WebControls.Label lblPasswordPolicies;
        protected global::System.Web.UI.WebControls.ValidationSummary passwordChangeValidation;
        protected global::System.Web.UI.WebControls.Panel confirmationMessagePanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::System.Web.UI.WebControls.Label lblPasswordChangeHeader;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblCurrentPassword;
        protected global::Telerik.Web.UI.RadTextBox txtCurrentPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqCurrentPasswordValidator;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblNewPassword;
        protected global::Telerik.Web.UI.RadTextBox txtNewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqNewPasswordValidator;
        protected global::System.Web.UI.WebControls.CustomValidator passwordValidator;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblConfirmNewPassword;
        protected global::Telerik.Web.UI.RadTextBox txtConfirmNewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqConfirmNewPasswordValidator;
        protected global::System.Web.UI.WebControls.CompareValidator compareValidator;
        protected global::System.Web.UI.WebControls.LinkButton btnUpdatePassword;
        protected global::System.Web.UI.WebControls.LinkButton btnCancelPasswordChange;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblError;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy AjaxManagerProxy;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::System.Web.UI.Timer confirmationMessageTimer;
    }
}
