namespace Zennotec.DirectoryUpdate
{
    public partial class GroupManagement
    {
        protected global::System.Web.UI.WebControls.Panel controlPanel;
        protected global::System.Web.UI.WebControls.Label lblGroupName;
        protected global::System.Web.UI.WebControls.Panel modalBodyPanel;
        protected global::System.Web.UI.WebControls.Label lblMemberList;
        protected global::System.Web.UI.WebControls.Button btnRemoveMember;
        protected global::System.Web.UI.WebControls.ListBox memberListBox;
        protected global::System.Web.UI.WebControls.ValidationSummary validationSummary;
        protected global::System.Web.UI.WebControls.CustomValidator newMemberValidator;
        protected global::System.Web.UI.WebControls.Label lblAddMemberHeader;
        protected global::Telerik.Web.UI.RadComboBox objectLookupField;
        protected global::System.Web.UI.WebControls.Button btnAddMember;
        protected global::System.Web.UI.WebControls.LinkButton btnUpdate;
        protected global::System.Web.UI.WebControls.LinkButton btnCancel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.Panel groupMgmtPanel;
        protected global::System.Web.UI.WebControls.Panel confirmationPanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::System.Web.UI.WebControls.Label lblGroupMgmtHeader;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblGroupList;
        protected global::Telerik.Web.UI.RadGrid groupListGrid;
        protected global::System.Web.UI.WebControls.Label lblNote;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy groupMgmtAjaxManager;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::System.Web.UI.Timer confirmationTimer;
        protected global::Telerik.Web.UI.RadCodeBlock groupMgmtCodeBlock;
    }
}
