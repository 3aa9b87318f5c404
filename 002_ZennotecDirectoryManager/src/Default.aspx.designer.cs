namespace Zennotec.DirectoryManager
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden domainName;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden loggedInUserName;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden queryString;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::Zennotec.DirectoryManager.SearchBox searchBox;
        protected global::Telerik.Web.UI.RadToolBar gridToolbar;
        protected global::Telerik.Web.UI.RadToolBarButton btnAdd;
        protected global::Telerik.Web.UI.RadToolBarButton btnEdit;
        protected global::Telerik.Web.UI.RadToolBarButton btnSeparator;
        protected global::Telerik.Web.UI.RadToolBarDropDown btnExport;
        protected global::Telerik.Web.UI.RadToolBarButton btnExportToExcel;
        protected global::Telerik.Web.UI.RadToolBarButton btnExportToCsv;
        protected global::Telerik.Web.UI.RadToolBarButton btnExportToPdf;
        protected global::Telerik.Web.UI.RadGrid userGrid;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblTemplateTitle;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblTemplate;
        protected global::Telerik.Web.UI.RadComboBox cbTemplates;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnOk;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnCancel;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy AjaxManagerProxy;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::Telerik.Web.UI.RadCodeBlock defaultRadCodeBlock;
    }
}
