namespace Zennotec.DirectoryManager
{
    public partial class PasswordMgmt
    {
        protected global::System.Web.UI.WebControls.Panel toolBarPanel;
        protected global::System.Web.UI.WebControls.LinkButton btnSave;
        protected global::System.Web.UI.WebControls.LinkButton btnSaveAndClose;
        protected global::System.Web.UI.WebControls.LinkButton btnClose;
        protected global::System.Web.UI.WebControls.Panel passwordMgmtPanel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.Panel confirmationPanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::Zennotec.DirectoryManager.PasswordField passwordField;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy passwordMgmtAjaxManager;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::System.Web.UI.Timer confirmationTimer;
    }
}
