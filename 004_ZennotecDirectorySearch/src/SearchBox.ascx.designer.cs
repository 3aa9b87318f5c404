namespace Zennotec.DirectorySearch
{
    public partial class SearchBox
    {
        protected global::System.Web.UI.WebControls.Panel searchBox;
        protected global::System.Web.UI.WebControls.DropDownList ddlSearchField;
        protected global::System.Web.UI.WebControls.Panel searchValuePanel;
        protected global::System.Web.UI.WebControls.TextBox txtSearchValue;
        protected global::System.Web.UI.WebControls.DropDownList ddlSearchValue;
        protected global::Telerik.Web.UI.RadComboBox cbSearchValue;
        protected global::System.Web.UI.WebControls.LinkButton btnSearch;
        protected global::System.Web.UI.WebControls.Button btnClear;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy AjaxManagerProxy;
    }
}
