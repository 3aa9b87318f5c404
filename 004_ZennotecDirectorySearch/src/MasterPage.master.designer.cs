namespace Zennotec.DirectorySearch
{
    public partial class MasterPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlTitle pageTitle;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl mainBody;
        protected global::System.Web.UI.HtmlControls.HtmlForm masterForm;
        protected global::System.Web.UI.ScriptManager masterScriptManger;
        protected global::System.Web.UI.WebControls.Label lblHelpTitle;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnHelpClose;
        protected global::System.Web.UI.WebControls.Image imgLogo;
        protected global::System.Web.UI.WebControls.Label lblHeader;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnCollape;
        protected global::System.Web.UI.WebControls.HyperLink btnDirectoryUpdate;
        protected global::System.Web.UI.WebControls.LinkButton btnHelp;
        protected global::System.Web.UI.WebControls.LinkButton btnLogOff;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder contentPlaceHolder;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblVersion;
        protected global::Telerik.Web.UI.RadWindowManager WindowManager;
        protected global::Telerik.Web.UI.RadWindow userInfoWindow;
        protected global::Telerik.Web.UI.RadWindow secondUserInfoWindow;
        protected global::System.Web.UI.Timer logOffTimer;
    }
}
