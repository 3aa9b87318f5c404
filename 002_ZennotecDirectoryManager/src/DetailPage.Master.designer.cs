namespace Zennotec.DirectoryManager
{
    public partial class DetailPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlTitle pageTitle;
        protected global::System.Web.UI.HtmlControls.HtmlForm detailsForm;
        protected global::System.Web.UI.ScriptManager detailScriptManager;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabStrip;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor userInfoTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor identityVerificationTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor passwordMgmtTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor accountMgmtTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor groupMgmtTab;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder userInfoHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder identityVerificationHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder passwordMgmtHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder accountMgmtHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder groupMgmtHolder;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::Telerik.Web.UI.RadAjaxManager AjaxManager;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder userInfoScriptHolder;
    }
}
