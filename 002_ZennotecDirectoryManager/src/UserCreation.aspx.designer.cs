namespace Zennotec.DirectoryManager
{
    public partial class UserCreation
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm userCreationForm;
        protected global::System.Web.UI.ScriptManager userCreationScriptManager;
        protected global::System.Web.UI.WebControls.Panel toolBarPanel;
        protected global::System.Web.UI.WebControls.LinkButton btnGeneralFields;
        protected global::System.Web.UI.WebControls.LinkButton btnBack;
        protected global::System.Web.UI.WebControls.LinkButton btnGeneratedFields;
        protected global::System.Web.UI.WebControls.LinkButton btnSetPassword;
        protected global::System.Web.UI.WebControls.LinkButton btnCreate;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnPrint;
        protected global::System.Web.UI.WebControls.LinkButton btnEdit;
        protected global::System.Web.UI.WebControls.LinkButton btnAdd;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnClose;
        protected global::System.Web.UI.WebControls.Panel userCreationPanel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.Panel generalFields;
        protected global::System.Web.UI.WebControls.ValidationSummary generalFieldValidation;
        protected global::System.Web.UI.WebControls.Panel generatedFields;
        protected global::System.Web.UI.WebControls.ValidationSummary generatedFieldValidation;
        protected global::System.Web.UI.WebControls.CustomValidator commonNameValidator;
        protected global::System.Web.UI.WebControls.CustomValidator userNameValidator;
        protected global::System.Web.UI.WebControls.CustomValidator userPrincipalNameValidator;
        protected global::System.Web.UI.WebControls.CustomValidator emailValidator;
        protected global::System.Web.UI.WebControls.CustomValidator homeDirectoryValidator;
        protected global::System.Web.UI.WebControls.Panel passwordPanel;
        protected global::Zennotec.DirectoryManager.PasswordField passwordField;
        protected global::System.Web.UI.WebControls.Panel reviewPanel;
        protected global::System.Web.UI.WebControls.Panel confirmationPanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::Telerik.Web.UI.RadListView accountInfoView;
        protected global::Telerik.Web.UI.RadListView generalInfoView;
        protected global::System.Web.UI.WebControls.Panel notePanel;
        protected global::System.Web.UI.WebControls.Label lblNoteMessage;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::Telerik.Web.UI.RadAjaxManager ajaxManager;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel smallLoadingPanel;
        protected global::System.Web.UI.WebControls.Image loadingImage;
        protected global::System.Web.UI.Timer confirmationTimer;
    }
}
