namespace Zennotec.DirectorySearch
{
    public partial class UserInfo
    {
        protected global::System.Web.UI.HtmlControls.HtmlTitle tilte;

        protected global::System.Web.UI.HtmlControls.HtmlForm detailsForm;

        protected global::System.Web.UI.ScriptManager detailScriptManager;

        protected global::System.Web.UI.WebControls.Panel toolBarPanel;

        protected global::System.Web.UI.HtmlControls.HtmlButton btnPrint;

        protected global::System.Web.UI.HtmlControls.HtmlButton btnClose;

        protected global::System.Web.UI.WebControls.Panel contentPanel;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabStrip;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor userInfoTab;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor orgChartTab;

        protected global::System.Web.UI.WebControls.Panel userInfoPanel;

        protected global::System.Web.UI.WebControls.Panel sectionsPanel;

        protected global::System.Web.UI.WebControls.Panel orgChartPanel;

        protected global::Telerik.Web.UI.RadOrgChart userOrgChart;

        protected global::System.Web.UI.WebControls.Panel errorPanel;

        protected global::System.Web.UI.WebControls.Label lblErrorMessage;

        protected global::Telerik.Web.UI.RadAjaxManager AjaxManager;

        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
    }
}
