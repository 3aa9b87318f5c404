namespace Zennotec.DirectoryUpdate
{
    public partial class MasterPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlTitle pageTitle;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl mainBody;
        protected global::System.Web.UI.HtmlControls.HtmlForm masterForm;
        protected global::System.Web.UI.ScriptManager MasterScriptManger;
        protected global::System.Web.UI.WebControls.Label lblHelpTitle;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnHelpClose;
        protected global::System.Web.UI.WebControls.Image imgLogo;
        protected global::System.Web.UI.WebControls.Label lblCurrentUser;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnCollape;
        protected global::System.Web.UI.WebControls.HyperLink btnSearch;
        protected global::System.Web.UI.WebControls.LinkButton btnHelp;
        protected global::System.Web.UI.WebControls.LinkButton btnLogOff;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabStrip;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor userInfoTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor passwordChangeTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor identityVerificationTab;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor groupManagementTab;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder userInfoHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder passwordChangeHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder identityVerificationHolder;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder groupManagementHolder;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblVersion;
        protected global::Telerik.Web.UI.RadAjaxManager AjaxManager;
        protected global::System.Web.UI.Timer logOffTimer;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder userInfoScriptHolder;
    }
}
