namespace Zennotec.DirectoryUpdate
{
    public partial class Login
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm loginForm;
        protected global::System.Web.UI.ScriptManager loginScriptManger;
        protected global::System.Web.UI.WebControls.Image imgLogo;
        protected global::System.Web.UI.WebControls.Label lblHeader;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.ValidationSummary validationSummary;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblUserName;
        protected global::System.Web.UI.WebControls.TextBox txtUserName;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqUserNameValidator;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblPassword;
        protected global::System.Web.UI.WebControls.TextBox txtPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqPasswordValidator;
        protected global::System.Web.UI.WebControls.CustomValidator passwordValidator;
        protected global::System.Web.UI.WebControls.Panel domainPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblDomain;
        protected global::System.Web.UI.WebControls.DropDownList ddlDomain;
        protected global::System.Web.UI.WebControls.Panel captchaPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblCaptcha;
        protected global::System.Web.UI.WebControls.TextBox txtCaptcha;
        protected global::Telerik.Web.UI.RadCaptcha captcha;
        protected global::System.Web.UI.WebControls.Button btnLogIn;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl forgotPasswordPanel;
        protected global::System.Web.UI.WebControls.HyperLink forgotPasswordLink;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblNote;
        protected global::System.Web.UI.WebControls.Label lblVersion;
    }
}
