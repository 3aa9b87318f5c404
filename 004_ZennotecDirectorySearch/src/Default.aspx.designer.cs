namespace Zennotec.DirectorySearch
{
  public partial class Default
  {
    protected global::System.Web.UI.HtmlControls.HtmlInputHidden domainName;
    protected global::System.Web.UI.WebControls.Panel contentPanel;
    protected global::Zennotec.DirectorySearch.SearchBox searchBox;
    protected global::Telerik.Web.UI.RadToolBar gridToolBar;
    protected global::Telerik.Web.UI.RadToolBarButton btnA;
    protected global::Telerik.Web.UI.RadToolBarButton btnB;
    protected global::Telerik.Web.UI.RadToolBarButton btnC;
    protected global::Telerik.Web.UI.RadToolBarButton btnD;
    protected global::Telerik.Web.UI.RadToolBarButton btnE;
    protected global::Telerik.Web.UI.RadToolBarButton btnF;
    protected global::Telerik.Web.UI.RadToolBarButton btnG;
    protected global::Telerik.Web.UI.RadToolBarButton btnH;
    protected global::Telerik.Web.UI.RadToolBarButton btnI;
    protected global::Telerik.Web.UI.RadToolBarButton btnJ;
    protected global::Telerik.Web.UI.RadToolBarButton btnK;
    protected global::Telerik.Web.UI.RadToolBarButton btnL;
    protected global::Telerik.Web.UI.RadToolBarButton btnM;
    protected global::Telerik.Web.UI.RadToolBarButton btnN;
    protected global::Telerik.Web.UI.RadToolBarButton btnO;
    protected global::Telerik.Web.UI.RadToolBarButton btnP;
    protected global::Telerik.Web.UI.RadToolBarButton btnQ;
    protected global::Telerik.Web.UI.RadToolBarButton btnR;
    protected global::Telerik.Web.UI.RadToolBarButton btnS;
    protected global::Telerik.Web.UI.RadToolBarButton btnT;
    protected global::Telerik.Web.UI.RadToolBarButton btnU;
    protected global::Telerik.Web.UI.RadToolBarButton btnV;
    protected global::Telerik.Web.UI.RadToolBarButton btnW;
    protected global::Telerik.Web.UI.RadToolBarButton btnX;
    protected global::Telerik.Web.UI.RadToolBarButton btnY;
    protected global::Telerik.Web.UI.RadToolBarButton btnZ;
    protected global::Telerik.Web.UI.RadToolBarButton btnView;
    protected global::Telerik.Web.UI.RadToolBarDropDown btnExport;
    protected global::Telerik.Web.UI.RadGrid userGrid;
    protected global::System.Web.UI.WebControls.Panel errorPanel;
    protected global::System.Web.UI.WebControls.Label lblErrorMessage;
    protected global::Telerik.Web.UI.RadAjaxManager AjaxManagerProxy;
    protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
    protected global::Telerik.Web.UI.RadCodeBlock defaultRadCodeBlock;
  }
}
