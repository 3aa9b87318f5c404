namespace Zennotec.DirectoryManager
{
    public partial class GroupMgmt
    {
        protected global::System.Web.UI.WebControls.Panel toolBarPanel;
        protected global::System.Web.UI.WebControls.LinkButton btnSave;
        protected global::System.Web.UI.WebControls.LinkButton btnSaveAndClose;
        protected global::System.Web.UI.WebControls.LinkButton btnClose;
        protected global::System.Web.UI.WebControls.Panel groupMgmtPanel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.Panel groupListPanel;
        protected global::System.Web.UI.WebControls.Panel confirmationPanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::System.Web.UI.WebControls.Label lblAvailableGroups;
        protected global::System.Web.UI.WebControls.Label lblCurrentGroups;
        protected global::System.Web.UI.WebControls.Panel groupFilterPanel;
        protected global::Telerik.Web.UI.RadTextBox txtFilter;
        protected global::System.Web.UI.WebControls.LinkButton btnClearFilter;
        protected global::Telerik.Web.UI.RadListBox rlbAvailableGroups;
        protected global::Telerik.Web.UI.RadListBox rlbCurrentGroups;
        protected global::System.Web.UI.WebControls.Label lblNote;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy groupMgmtAjaxManager;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::System.Web.UI.Timer confirmationTimer;
    }
}
