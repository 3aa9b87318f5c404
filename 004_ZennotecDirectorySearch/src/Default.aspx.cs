using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Web.UI;    //Page object
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Telerik.Web.UI;   //RadGrid object
using Zennotec.Common;

namespace Zennotec.DirectorySearch
{
  /// <summary>
  /// Takes information entered by the user and performs a directory search.
  /// </summary>
  /// <remarks>
  /// <list type="number">
  ///  <item>
  ///    <description>Gets the settings files.</description>
  ///  </item>
  ///  <item>
  ///    <description>Validate the license key.</description>
  ///  </item>
  ///  <item>
  ///   <description>Create the user grid.</description>
  ///  </item>  
  /// </list>
  /// </remarks>
  public partial class Default : Page
  {
    #region Declarations

    private readonly Utility.Application _application = Utility.Application.DirSearch;

    #region Configuration Settings

    /// <summary>
    /// The AppSettings object.
    /// </summary>
    /// <remarks>
    /// The AppSettings object will be loaded by retrieving the AppSettings.xml file from the Settings folder.
    /// </remarks>
    private AppSettings _appSettings;

    /// <summary>
    /// The DirectorySettings object.
    /// </summary>
    /// <remarks>
    /// The DirectorySettings object will be loaded by retrieving the DirectorySettings.xml file from the Settings folder.
    /// </remarks>
    private DirectorySettings _dirSettings;

    #endregion

    #region Account Filter

    /// <summary>
    /// The XML attribute containing the filter name.
    /// </summary>
    private string _accountFilterAttribute = "";

    /// <summary>
    /// The XML attribute containing the filter value.
    /// </summary>
    private string _accountFilterValue = "";

    #endregion

    #region Custom LDAP Filter

    /// <summary>
    /// The XML attribute containing the LDAP filter.
    /// </summary>
    private string _customLdapFilterValue = "";

    #endregion

    #region UserGrid

    /// <summary>
    /// Indicates whether to sort the grid on the next postback.
    /// </summary>
    private bool _sortUserGrid = true;

    /// <summary>
    /// Indicates whether to scroll the grid to its initial position on the next postback.
    /// </summary>
    private readonly bool _scrollTop = true;

    #endregion

    #endregion

    #region Properties

    /// <summary>
    /// Gets a reference to the current page's Master page.
    /// </summary>
    /// <remarks>
    /// This property is required to access the properties and methods of the MasterPage.
    /// </remarks>
    public new MasterPage Master => (MasterPage)base.Master;

    #endregion

    #region Page Events

    /// <summary>
    /// Gets the settings files.  
    /// Verifies that a valid license key has been entered into the Registry.  
    /// Creates the UserGrid based on the user's selections.
    /// Creates the user grid.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e" ></param>
    /// <remarks>
    /// This procedure will run only once per page request.
    /// </remarks>
    protected void Page_Load(object sender, EventArgs e)
    {
      // The settings files are read on every request, postbacks included, because the fields
      // holding them are not kept between requests. One-time page setup runs only on the first
      // request, and its state lives in ViewState.
      try
      {
        _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
        _dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));

        //only on the first page request, initialize the page
        if (!Page.IsPostBack)
        {
          // The order matters: the license check sets domainName, which the search box and data
          // queries use. InitializePage fills the ViewState filters that InitializeSearchBox and
          // InitializeUserGrid read.
          ValidateLicenseKey();
          InitializePage();
          InitializeSearchBox();
          InitializeGridToolBar();
          InitializeUserGrid();
        }
      }
      catch (Exception ex)
      {
        ShowErrorMessage(ex, "");
      }
    }

    /// <summary>
    /// Verifies that a license key has been entered and is valid.
    /// </summary>
    private void ValidateLicenseKey()
    {
      RegistryHelper registry = new RegistryHelper(_application);
      NameValueCollection domains = registry.GetDomainCollection();
      // Only the first domain from the registry is used. The value is URL-encoded and kept in a
      // hidden field so postbacks and child controls get the same domain string.
      domainName.Value = Server.UrlEncode(domains[0]);

      if (Utility.IsValidVersion(_application, domainName.Value, out bool isTrial, out int daysLeft, out bool isExpired))
      {
        if (isTrial)
        {
          // A licensed version passes 0 days left; an evaluation passes its days left.
          Master.SetVersion(licensedVersion: true, advanceMode: isExpired, daysRemaining: 0);
        }
        else
        {
          Master.SetVersion(licensedVersion: false, advanceMode: false, daysRemaining: daysLeft);
        }
      }
      else
      {
        ErrorMessages errorMessages = new ErrorMessages(_application);
        // An invalid key raises the invalid-key message when a key is present, and the
        // expiration message otherwise. Page_Load catches the exception and shows the error panel,
        // and the grid is not initialised.
        if (isTrial)
        {
          throw new Exception(errorMessages.GetInvalidKeyErrorMessage(domainName.Value));
        }
        else
        {
          throw new Exception(errorMessages.GetExpirationErrorMessage());
        }
      }
    }

    /// <summary>
    /// Initializes the two filter properties.
    /// (If an account filter is on).
    /// and the "initialFilter" which is needed by the searchbox and the grid
    /// </summary>
    private void InitializePage()
    {
      XElement defaultPage = _appSettings.DefaultPage;

      //initialize the accountFilter object
      XElement accountFilter = defaultPage.Element("accountFilter");
      if (Utility.IsTrue(accountFilter.Attribute("enabled").Value))
      {
        _accountFilterAttribute = accountFilter.Attribute("attribute").Value;
        _accountFilterValue = accountFilter.Attribute("value").Value;
      }

      //initialize the customLdapFilter object
      XElement customLdapFilter = defaultPage.Element("customLdapFilter");
      if (Utility.IsTrue(customLdapFilter.Attribute("enabled").Value))
      {
        _customLdapFilterValue = customLdapFilter.Attribute("value").Value;
      }

      XElement userList = _appSettings.UserList;

      //get the configuration setting indicating whether to use the base domain
      //or the global catalog
      ViewState["useGlobalCatalog"] = Utility.IsTrue(userList.Attribute("useGlobalCatalog").Value);

      //get the configuration setting indicating the maximum number of returned records
      int maxResults = 0;
      if (userList.Attribute("maxResults") != null)
      {
        // A missing or non-numeric maxResults leaves the value at 0, which is what gets passed to
        // the directory query.
        try{ maxResults = Convert.ToInt32(userList.Attribute("maxResults").Value); }
        catch{}
      }
      ViewState["maxResults"] = maxResults;

      //sets the initial filter
      ViewState["initialFilter"] = Utility.GetInitialFilter(Utility.IsTrue(userList.Attribute("showContacts").Value),
                                                            Utility.IsTrue(userList.Attribute("showDisabledUsers").Value),
                                                            Utility.IsTrue(userList.Attribute("showOnlyExchangeEnabledUsers").Value),
                                                            _accountFilterAttribute,
                                                            _accountFilterValue,
                                                            _customLdapFilterValue);

      //gets the OU from the user account config file to scope the AD search to
      ViewState["baseOu"] = Utility.GetFormattedOu(_appSettings.GetSearchBaseOu());

      //initialize the current OU filter
      ViewState["ouFilter"] = ViewState["baseOu"];
    }

    /// <summary>
    /// Initialize the SearchBox Web Control.
    /// </summary>
    private void InitializeSearchBox()
    {
      searchBox.Visible = true;
      searchBox.DomainName = domainName.Value;
      searchBox.InitialFilter = (string)ViewState["initialFilter"];

      XElement userList = _appSettings.UserList;
      // The lookup filter is built like the initial filter but without the account filter or the
      // custom LDAP filter.
      searchBox.LookupFieldFilter = Utility.GetInitialFilter(Utility.IsTrue(userList.Attribute("showContacts").Value),
                                                             Utility.IsTrue(userList.Attribute("showDisabledUsers").Value),
                                                             Utility.IsTrue(userList.Attribute("showOnlyExchangeEnabledUsers").Value), "", "", "");
      searchBox.BaseOu = (string)ViewState["baseOu"];
      searchBox.UseGlobalCatalog = (bool)ViewState["useGlobalCatalog"];
    }

    /// <summary>
    /// Assign the search button and drop-down list event handlers for the user search.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnInit(EventArgs e)
    {
      searchBox.SearchButtonClicked += new EventHandler(this.SearchBox_btnSearchClicked);
      searchBox.ClearButtonClicked += new EventHandler(this.SearchBox_btnClearClicked);
      searchBox.SearchValueDropDownListSelectedIndexChanged += new EventHandler(this.SearchBox_ddlSearchValueSelectedIndexChanged);
      searchBox.SearchValueComboBoxSelectedIndexChanged += new RadComboBoxSelectedIndexChangedEventHandler(this.SearchBox_cbSearchValueSelectedIndexChanged);
    }

    /// <summary>
    /// Hit the AD catalog for results when the user makes a selection from the drop-down lists.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void SearchBox_ddlSearchValueSelectedIndexChanged(object sender, EventArgs e)
    {
      this.ShowSearchResults();
    }

    /// <summary>
    /// Hit the AD catalog for results when the user makes a selection from the drop-down lists.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="e"></param>
    protected void SearchBox_cbSearchValueSelectedIndexChanged(object o, RadComboBoxSelectedIndexChangedEventArgs e)
    {
       this.ShowSearchResults();
    }

    /// <summary>
    /// Displays the user search results in the grid.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void SearchBox_btnSearchClicked(object sender, EventArgs e)
    {
      this.ShowSearchResults();
    }

    private void ShowSearchResults()
    {
      try
      {
        //gets the selected search value and OU
        string searchValue = this.searchBox.GetSearchValue(out string ou);

        //determine if search value was selected
        if (searchValue.Length > 0)
        {
          //sets the search value
          ViewState["fieldFilter"] = searchValue;

          //sets the OU
          if (ou.Length > 0)
          {
            ViewState["ouFilter"] = Utility.GetFormattedOu(ou);
          }
          else
          {
            ViewState["ouFilter"] = ViewState["baseOu"];
          }

          //makes the user grid visible
          this.userGrid.Visible = true;

          //hits Active Directory for the users to display in the user grid
          this.userGrid.Rebind();
        }
      }
      catch (Exception ex)
      {
        this.ShowErrorMessage(ex, "");
      }
    }

    /// <summary>
    /// Resets the directory search results back to the initial search state.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void SearchBox_btnClearClicked(object sender, EventArgs e)
    {
      try
      {
        //resets the searchValue, ou filter, and filter expression 
        this.ViewState["fieldFilter"] = this.ViewState["initialFilter"];
        this.ViewState["ouFilter"] = ViewState["baseOu"];

        //resets the search box
        this.searchBox.ClearValue();

        //resets the grid letter buttons
        foreach (RadToolBarButton btnLetter in this.gridToolBar.GetGroupButtons("letter"))
        {
          // This always sets Checked to false, whatever its earlier value was.
          btnLetter.Checked = btnLetter.Checked == true ? false : false;
        }

        //resets the grid filters and displays the users
        foreach (GridColumn column in userGrid.MasterTableView.Columns)
        {
          column.CurrentFilterFunction = GridKnownFunction.NoFilter;
          column.CurrentFilterValue = "";
        }

        //hits Active Directory for the users to display in the user grid
        this.userGrid.MasterTableView.FilterExpression = "";
        userGrid.Visible = true;
        userGrid.MasterTableView.Rebind();
      }
      catch (Exception ex)
      {
        ShowErrorMessage(ex, "");
      }
    }

    /// <summary>
    /// Initializes the controls on the Grid's Tool Bar.
    /// </summary>
    private void InitializeGridToolBar()
    {
      //hides the grid's alphabetical browse buttons if needed
      if (!(bool)_appSettings.AlphabeticalBrowse.Attribute("visible"))
      {
        foreach (RadToolBarButton btnLetter in this.gridToolBar.GetGroupButtons("letter"))
        {
          btnLetter.Visible = false;
        }
      }

      //initializes the view and export buttons
      XElement defaultPage = _appSettings.DefaultPage;
      this.btnView.Text = defaultPage.Attribute("viewDetailButtonText").Value;
      XElement exports = defaultPage.Element("exports");
      if (Utility.IsTrue(exports.Attribute("enabled").Value))
      {
        this.btnExport.Visible = true;
        this.btnExport.Text = exports.Attribute("text").Value;
        this.userGrid.ExportSettings.FileName = exports.Attribute("fileName").Value;

        //get Excel XML element
        XElement excel = exports.Element("excel");

        //initializes XLS toolbar item
        RadToolBarItem btnXls = this.gridToolBar.FindItemByValue("excel");
        LinkButton linkButton = (LinkButton)btnXls.FindControl("btnExcel");
        btnXls.Visible = Utility.IsTrue(excel.Attribute("visible").Value);
        linkButton.Text += excel.Attribute("text").Value;

        //get CSV XML element
        XElement csv = exports.Element("csv");

        //initializes CSV toolbar item
        RadToolBarItem btnCsv = this.gridToolBar.FindItemByValue("csv");
        linkButton = (LinkButton)btnCsv.FindControl("btnCsv");
        btnCsv.Visible = Utility.IsTrue(csv.Attribute("visible").Value);
        linkButton.Text += csv.Attribute("text").Value;

        //get PDF XML element
        XElement pdf = exports.Element("pdf");

        //initializes PDF toolbar item
        RadToolBarItem btnPdf = this.gridToolBar.FindItemByValue("pdf");
        linkButton = (LinkButton)btnPdf.FindControl("btnPdf");
        btnPdf.Visible = Utility.IsTrue(pdf.Attribute("visible").Value);
        linkButton.Text += pdf.Attribute("text").Value;
      }
    }

    /// <summary>
    /// Performs a browse search when the toolbar's ABC buttons are clicked.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void GridToolBar_OnClick(object sender, RadToolBarEventArgs e)
    {
      try
      {
        RadToolBarButton button = (RadToolBarButton)e.Item;
        string exportType;

        //determine the button's command type
        switch (button.CommandName)
        {
          case "export":
            //get the file type to export
            exportType = button.CommandArgument;

            //sets the export options for the specified type
            this.Export(exportType);
            break;
          default:
            //get the letter to search on
            string letter = button.CommandName;
            //get the cn attribute name
            string sortField = (string)ViewState["sortField"];

            //build the filter string to filter the user list
            StringBuilder sb = new StringBuilder((string)ViewState["initialFilter"]);
            // The letter filter is appended to the initial filter rather than to the current
            // search, so a letter click replaces any earlier search value. The button's
            // CommandName is used as the letter, and sortField holds the first configured field's
            // attribute.
            sb.Append("(" + sortField + "=" + letter + "*)");
            this.ViewState["fieldFilter"] = sb.ToString();

            //resets the ou filter
            this.ViewState["ouFilter"] = ViewState["baseOu"];

            //makes the user grid visible
            this.userGrid.Visible = true;

            //rebinds the grid which executes another Active Directory
            //command and displays the users
            userGrid.Rebind();
            break;
        }
      }
      catch (Exception ex)
      {
        ShowErrorMessage(ex, "");
      }
    }

    /// <summary>
    /// Creates and set properties for the grid.
    /// </summary>
    /// <remarks>
    /// <list type="number">
    ///  <item>
    ///    <description>Gets the "filterByColumn" and "showFilterMenu" attributes.</description>
    ///  </item>
    ///  <item>
    ///    <description>Sets the paging properties.</description>
    ///  </item>
    ///  <item>
    ///    <description>Sets the sorting properties.</description>
    ///  </item>
    ///  <item>
    ///    <description>Sets the columns to display in the grid.</description>
    ///  </item>
    /// </list>
    /// </remarks>
    private void InitializeUserGrid()
    {
      //set the field filter string to be used in filtering the list of users
      ViewState["fieldFilter"] = ViewState["initialFilter"];

      //gets the display settings
      XElement userList = _appSettings.UserList;

      //get the filters settings
      XElement filters = _appSettings.Filters;

      //show the filter menu
      bool filterByColumn = Utility.IsTrue(userList.Attribute("filterByColumn").Value);
      bool showFilterMenu = Utility.IsTrue(userList.Attribute("showFilterMenu").Value);

      //set number of records per page
      this.userGrid.PageSize = Convert.ToInt32(userList.Attribute("pageSize").Value);

      //sets the grid's allow filtering property
      this.userGrid.AllowFilteringByColumn = filterByColumn;

      //show the grid with multiple columns sorted
      this.userGrid.MasterTableView.AllowMultiColumnSorting = Utility.IsTrue(userList.Attribute("allowMultiColumnSorting").Value);
                
      //create grid columns
      this.CreateUserGridColumns(showFilterMenu);

      //localize the filter menu options
      if (filterByColumn && showFilterMenu)
      {
        this.LocalizeColumnFilteringMenu(filters);
      }

      if (Utility.IsTrue(userList.Attribute("showInitialResults").Value))
      {
        //querystring sent from external pages
        if (Request.QueryString.Count > 0)
        {
          var key = Request.QueryString.GetKey(0);
          // Only the first query-string key is used. Both the key and its value are escaped before
          // going into the filter, so characters like '*', '(' or ')' in the URL can't change the
          // filter's structure. For example, ?department=Sales appends "(department=*Sales*)" to
          // the initial filter.
          ViewState["fieldFilter"] = ViewState["fieldFilter"]?.ToString() + "(" + EscapeLdapFilterValue(key) + "=*" + EscapeLdapFilterValue(Request.QueryString[key]) + "*)";
        }
      }
      else
      {
        this.userGrid.Visible = false;
      }
    }

    /// <summary>
    /// Creates the user grid columns.
    /// </summary>
    /// <param name="showFilterMenu">Indicates whether to show the filter menu.</param>
    private void CreateUserGridColumns(bool showFilterMenu)
    {
      //get all possible fields to map
      List<Field> fields = GetFieldList(Utility.FieldType.All);

      //stores the list of fields in grid view state in case the
      //grid must be re-bound after a errors occurs so the fieldList
      //does not need to be rebuilt
      Session["fieldList"] = fields;
    
      //initialize the sort field to the cn field, which will be needed
      //when grid is first loaded
      ViewState["sortField"] = fields[0].Attribute;

      //gets the user's selected columns to display in the user grid
      List<string> columnFields = _appSettings.GetFieldList(Utility.FieldType.UserList);
      List<string> dataKeyFields = new List<string>();

      //add the user's ID to the data key fields to use when expanding the user record
      GridBoundColumn column = new GridBoundColumn();
      this.userGrid.MasterTableView.Columns.Add(column);
      column.DataField = "userId";
      column.Display = false;

      //add the user's data to the grid columns
      foreach (Field fld in fields)
      {
        //add existing columns to dataKeyFields collection for later
        //use when expanding a user's record
        dataKeyFields.Add(fld.Attribute);

        switch (fld.InternalType)
        {
          case Field.Type.HyperLink:
            this.CreateHyperLinkColumn(fld, columnFields, showFilterMenu);
            break;
          default:
            this.CreateBoundColumn(fld, columnFields, showFilterMenu);
            break;
        }
      }

      bool photoColumn = Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("column").Value);
      if (photoColumn == true)
      {
        // These columns are looked up by unique name, so the page markup must define "photoColumn"
        // and "objectTypeColumn".
        this.userGrid.MasterTableView.GetColumn("photoColumn").Visible = true;
        this.userGrid.MasterTableView.GetColumn("objectTypeColumn").Visible = false;
      }

      //set columns to use as the data keys
      this.userGrid.MasterTableView.DataKeyNames = dataKeyFields.ToArray();
    }

    /// <summary>
    /// Creates a GridBoundColumn using the specified attributes.
    /// </summary>
    /// <param name="field">The field to set the column data.</param>
    /// <param name="columnFields">The column fields.</param>
    /// <param name="showFilterMenu">Indicates whether to show the filter menu.</param>
    private void CreateBoundColumn(Field field, List<string> columnFields, bool showFilterMenu)
    {
      //add the user's ID to the data key fields to use when expanding the user record
      GridBoundColumn column = new GridBoundColumn();
      this.userGrid.MasterTableView.Columns.Add(column);
      column.DataField = "userId";
      column.Display = false;

      //add the columns to create the grid
      column = new GridBoundColumn();
      this.userGrid.MasterTableView.Columns.Add(column);
      column.HeaderText = field.Label;
      column.DataField = field.Attribute;
      column.UniqueName = field.Id;
      column.AutoPostBackOnFilter = true;
      // Filtering posts back automatically 2000 ms after typing stops, to avoid a directory query
      // on every keystroke.
      column.FilterDelay = 2000;
      column.CurrentFilterFunction = this.GetDefaultFilterFunction();
      column.FilterControlWidth = Unit.Percentage(85);
      column.ShowFilterIcon = showFilterMenu;
      column.HeaderStyle.Width = Unit.Pixel(200);

      //determine if the field is not in the list of user selected
      //columns and hide column
      if (!columnFields.Contains(field.Id))
      {
        column.Display = false;
      }
    }

    /// <summary>
    /// Creates a GridHyperLinkColumn using the specified attributes.
    /// </summary>
    /// <param name="field">The field to set the column data.</param>
    /// <param name="columnFields">The column fields.</param>
    /// <param name="showFilterMenu">Indicates whether to show the filter menu.</param>
    private void CreateHyperLinkColumn(Field field, List<string> columnFields, bool showFilterMenu)
    {
      GridHyperLinkColumn column = new GridHyperLinkColumn();
      this.userGrid.MasterTableView.Columns.Add(column);

      column.HeaderText = field.Label;
      column.DataTextField = field.Attribute;
      // The URL comes from a companion "<attribute>_hyperLink" field, which the grid data source
      // has to provide. With a hyperlink type, the URL is prefixed with a scheme such as
      // "mailto:". Without one, the link opens in a new window.
      column.DataNavigateUrlFields = new string[] { field.Attribute + "_hyperLink" };
      if (field.HyperlinkType != null)
      {
        column.DataNavigateUrlFormatString = field.HyperlinkType + ":{0}";
      }
      else
      {
        column.Target = "_blank";
      }

      column.UniqueName = field.Id;
      column.AutoPostBackOnFilter = true;
      column.FilterDelay = 2000;
      column.CurrentFilterFunction = this.GetDefaultFilterFunction();
      column.FilterControlWidth = Unit.Percentage(85);
      column.ShowFilterIcon = showFilterMenu;
      column.HeaderStyle.Width = Unit.Pixel(200);

      //determine if the field is in the list of user selected
      //columns and hide column
      if (!columnFields.Contains(field.Id))
      {
        column.Display = false;
      }
    }

    /// <summary>
    /// Gets the default filter function.
    /// </summary>
    /// <returns>The default string filter function set in the AppSettings.xml file.</returns>
    private GridKnownFunction GetDefaultFilterFunction()
    {
      XElement filters = this._appSettings.Filters;
      GridKnownFunction result;

      // The comparison ignores case. Any value other than contains, endswith or equalto, empty
      // included, falls back to StartsWith.
      switch (filters.Attribute("defaultFilter").Value.ToLower())
      {
        case "contains":
          result = GridKnownFunction.Contains;
          break;
        case "endswith":
          result = GridKnownFunction.EndsWith;
          break;
        case "equalto":
          result = GridKnownFunction.EqualTo;
          break;
        default:
          result = GridKnownFunction.StartsWith;
          break;
      }

      return result;
    }

    /// <summary>
    /// Localizes the column filtering menu items.
    /// </summary>
    /// <param name="filters">The filters element from the AppSettings.xml file to localize.</param>
    private void LocalizeColumnFilteringMenu(XElement filters)
    {
      //localize the filter menu
      GridFilterMenu filterMenu = userGrid.FilterMenu;

      foreach (RadMenuItem radMenuItem in filterMenu.Items)
      {
        // Items are matched by their built-in English text. This works only before localisation
        // has renamed them, so a later call leaves already-translated items unchanged.
        switch (radMenuItem.Text)
        {
          case "Contains":
            radMenuItem.Text = filters.Element("contains").Attribute("text").Value;
            break;
          case "StartsWith":
            radMenuItem.Text = filters.Element("startsWith").Attribute("text").Value;
            break;
          case "EndsWith":
            radMenuItem.Text = filters.Element("endsWith").Attribute("text").Value;
            break;
          case "EqualTo":
            radMenuItem.Text = filters.Element("equalTo").Attribute("text").Value;
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Hides the filter options other than Contains, EqualTo, StartsWith and EndsWith.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void UserGrid_Init(object sender, EventArgs e)
    {
      //remove all other filter options
      GridFilterMenu filterMenu = userGrid.FilterMenu;
      int i = 0;

      // The index moves on only when an item is kept, because RemoveAt shifts the next item into
      // the current position.
      while (i < filterMenu.Items.Count)
      {
        if (filterMenu.Items[i].Text == "Contains" || filterMenu.Items[i].Text == "EqualTo" ||
            filterMenu.Items[i].Text == "StartsWith" || filterMenu.Items[i].Text == "EndsWith")
        {
          i++;
        }
        else
        {
          filterMenu.Items.RemoveAt(i);
        }
      }
    }

    /// <summary>
    /// Processes commands of grid's items and performs a specific action.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    /// <remarks>
    /// Available Telerik Web Form Grid commands are:
    /// Add, AddRow, AddServiceRow, Allow, And, AutoFilter, Between, BindAll, Cancel, CancelAll, Cancel2,
    /// ColumnResize, Custom, Deny, DragDrop, Edit, EditService, EndsWith, EqualTo, Filter, FilterClear, FireCommand,
    /// GreaterThan, GreaterThanOrEqualTo, HeaderContextMenu, HeaderContextFilterMenu, HeaderContextMenu,
    /// HierarchyExpandAll, Init, InitInsert, IsNotNull, IsNull, LessThan, LessThanOrEqualTo, MultipleFilter,
    /// NoFilter, NotBetween, NotEqualTo, Or, Page, RebindGrid, RowClick, ExpandCollapse, Select, SelectColumn,
    /// SortAsc, SortDesc, SortClear, StartsWith, StartsWithCaseSensitive, Update, and UpdateAll.
    /// </remarks>
    protected void UserGrid_ItemCommand(object source, GridCommandEventArgs e)
    {
      string itemCommand = e.CommandName;
      GridDataItem item = e.Item as GridDataItem;
      bool collapse;

      switch (itemCommand)
      {
        case "Page":
        case "Sort":
          // Paging and sorting must not reapply the default ascending sort or go back to page 0 in
          // NeedDataSource, or the user's page and sort choice would be lost.
          _sortUserGrid = false;
          break;
        case "RowClick":
        case "ExpandCollapse":
          if (this.ViewState["selectedIndex"] != null)
          {
            // A different row is being opened while another row is remembered as selected, so the
            // old row is collapsed first and only one row stays expanded. This relies on
            // "selectedIndex" still pointing at a row on the current page.
            collapse = (int)ViewState["selectedIndex"] != item.ItemIndex;
          }
          else
          {
            collapse = false;
          }

          if (collapse)
          {
            userGrid.MasterTableView.Items[(int)ViewState["selectedIndex"]].Expanded = false;
          }

          //expand or collapse current row
          bool expandState = item.Expanded;
          if (itemCommand == "ExpandCollapse")
          {
            // A RowClick keeps the current state so that the toggle below flips it. ExpandCollapse
            // pre-flips it instead, so together with the toggle the row ends in its current state,
            // and the row is also selected. The details are loaded only in the case where the row
            // ends up expanded for RowClick, or collapsed for ExpandCollapse.
            expandState = !expandState;
            item.Selected = true;
          }

          //toggle the display settings on the row
          item.Expanded = !expandState;

          if ((itemCommand == "RowClick" && item.Expanded == true) || 
              (itemCommand == "ExpandCollapse" && item.Expanded == false))
          { 
            RadListView listView = (RadListView)item.ChildItem.FindControl("listView");
            this.GetUserProperties(item, listView, item["userId"].Text);
          }

          //remembers the selected index
          this.ViewState["selectedIndex"] = item.ItemIndex;

          break;
      }
    }

    /// <summary>
    /// Automatically expands the first user row by default.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void UserGrid_PreRender(object sender, EventArgs e)
    {
      XElement userList = _appSettings.UserList;

      //get the first row of the grid and expand it by default
      if (this.userGrid.MasterTableView.Items.Count > 0)
      {
        GridDataItem item;
        RadListView listView;

        //when the application first loads, expand the first row by default
        if (this.ViewState["selectedIndex"] == null)
        {
          if (Utility.IsTrue(userList.Attribute("selectFirstRow").Value))
          {
            //first, store reference to the item
            this.ViewState["selectedIndex"] = 0;
            item = this.userGrid.MasterTableView.Items[0];
            item.Selected = true;

            //expand or collapse current row
            bool expandState = item.Expanded;

            //toggle the display settings on the row
            item.Expanded = !expandState;

            //then gets its children
            listView = (RadListView)item.ChildItem.FindControl("listView");
            // Details are loaded only when the row is expanded and the list view has no template
            // yet. This avoids a second directory query when ItemCommand has already filled the
            // row during this request.
            if (item.Expanded && listView.ItemTemplate == null)
            {
              this.GetUserProperties(item, listView, item["userId"].Text);
            }
          }
        }
        else
        {
          //else loop through rows and expand any selected
          item = this.userGrid.MasterTableView.Items[(int)ViewState["selectedIndex"]];
          listView = (RadListView)item.ChildItem.FindControl("listView");
          if (item.Expanded && listView.ItemTemplate == null)
          {
            this.GetUserProperties(item, listView, item["userId"].Text);
            item.Expanded = true;
          }
        }
      }
    }

    /// <summary>
    /// Queries Active Directory for all users given the search criteria and sets
    /// the grid's data source to the results.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// <remarks>
    /// <para>
    /// This subroutine can run multiple times during a page request.
    /// This method uses the private fields _sortUserGrid, _scrollTop to determine
    /// if the datagrid should sort or scroll to the top.  
    /// </para>
    /// </remarks>
    protected void UserGrid_NeedDataSource(object sender, GridNeedDataSourceEventArgs e)
    {
      try
      {
        if (!e.IsFromDetailTable)
        {
          //gets the fields used in grid datasource
          List<Field> fieldList;
          // The field list cached in session by CreateUserGridColumns is reused. It is rebuilt
          // from settings when the session no longer has it.
          if (Session["fieldList"] != null)
          {
            fieldList = (List<Field>)Session["fieldList"];
          }
          else
          {
            fieldList = GetFieldList(Utility.FieldType.All);
          }

          //fills data grid by searching user object class in Active Directory
          ADUserList users = new ADUserList(_application, domainName.Value, (bool)ViewState["useGlobalCatalog"]);

          Photo userColumnPhoto = null;
          bool photoUserColumn = Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("column").Value);
          if (photoUserColumn == true)
          {
            userColumnPhoto = _dirSettings.GetPhotoField();
          }

          this.userGrid.DataSource = users.GetUsersForGrid(fieldList,
                                                           userColumnPhoto,
                                                           (string)ViewState["fieldFilter"],
                                                           (string)ViewState["ouFilter"],
                                                           (int)ViewState["maxResults"]);

          //if search was performed, scroll back to the top
          if (this._scrollTop)
          {
            userGrid.ClientSettings.Scrolling.ScrollTop = "0";
          }

          //if sort command was issued, sort grid results
          if (this._sortUserGrid)
          {
            // Without a page or sort command, every rebind goes back to the first page and adds an
            // ascending sort on the sort field, which is the first configured field.
            this.userGrid.CurrentPageIndex = 0;
            GridSortExpression sortExpression = new GridSortExpression();
            sortExpression.FieldName = (string)ViewState["sortField"];
            sortExpression.SetSortOrder("Ascending");
            this.userGrid.MasterTableView.SortExpressions.AddSortExpression(sortExpression);
          }

          //localize the filter options after retrieving the data
          XElement userList = _appSettings.UserList;
          XElement filters = _appSettings.Filters;
          if (Utility.IsTrue(userList.Attribute("filterByColumn").Value) &&
              Utility.IsTrue(userList.Attribute("showFilterMenu").Value))
          {
            this.LocalizeColumnFilteringMenu(filters);
          }

          //make sure a row is expanded and clear the selected index if there
          //is a refresh
          this.ViewState["selectedIndex"] = null;
        }
      }
      catch (Exception ex)
      {
        ErrorMessages errorMessages = new ErrorMessages(_application);
        // Known directory errors are matched by their message text and replaced with friendlier
        // messages. Any other error is rethrown with only its message, so its stack trace and type
        // are not kept.
        if (ex.Message.Contains("user name"))
        {
          throw new Exception(errorMessages.GetInvalidServiceAccountErrorMessage());
        }
        else if (ex.Message.Contains("server is not operational"))
        {
          throw new Exception(errorMessages.GetServerNotOperationalErrorMessage());
        }
        else if (ex.Message.Contains("The server could not be contacted"))
        {
          throw new Exception(errorMessages.GetServerCouldNotBeContactedErrorMessage());
        }
        else
        {
          throw new Exception(ex.Message);
        }
      }
    }

    /// <summary>
    /// Queries Active Directory for the specified user and sets the expanded view's
    /// data source to the results.
    /// </summary>
    /// <param name="item">The selected user grid row.</param>
    /// <param name="listView">The listview to display the user attributes in.</param>
    /// <param name="userId">The ID of the user to query.</param>
    private void GetUserProperties(GridDataItem item, RadListView listView, string userId)
    {
      try
      {
        //display the user's name
        Label lblDisplayName = (Label)listView.FindControl("lblDisplayName");
        lblDisplayName.Text = GetDisplayName(item);

        //set the text of the view properties button text
        LinkButton btnViewDetails = (LinkButton)listView.FindControl("btnViewDetails");
        btnViewDetails.Text = this._appSettings.DefaultPage.Attribute("viewDetailButtonText").Value;

        //get the list of fields to display in the grid expanded view
        List<Field> expandedFieldList;
        if (Session["expandViewFields"] != null)
        {
          expandedFieldList = (List<Field>)Session["expandViewFields"];
        }
        else
        {
          expandedFieldList = this.GetFieldList(Utility.FieldType.ExpandedView);
          Session["expandViewFields"] = expandedFieldList;
        }

        //create the template to display the user's attributes
        listView.ItemPlaceholderID = "userInfoContainer";
        // The template is built from the expanded-view fields cached in session. Once a template
        // is set, PreRender treats the row as already loaded.
        listView.ItemTemplate = new ItemTemplate(domainName.Value, expandedFieldList, true, false);

        //gets the user's attributes
        ADPerson person = new ADPerson(_application, domainName.Value, userId, (bool)ViewState["useGlobalCatalog"]);
        if (person.ValidUser)
        {
          //display the user's photo
          Panel photoPanel = (Panel)listView.FindControl("photoPanel");
          Panel infoPanel = (Panel)listView.FindControl("infoPanel");

          Photo expandedViewPhoto = null;
          bool photoExpandedView = Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("expandView").Value);
          if (photoExpandedView == true)
          {
            expandedViewPhoto = _dirSettings.GetPhotoField();
          }

          //gets the user's expanded view properties
          DataTable table = person.GetProperties(expandedFieldList, expandedViewPhoto);

          //set the photo and user properties panels
          if (expandedViewPhoto != null)
          {
            //show photo panel
            photoPanel.Visible = true;

            //set user properties panel
            infoPanel.Width = Unit.Percentage(80);
            
            //add user's photo to the control
            PhotoField photoField = (PhotoField)listView.FindControl("photoField");
            photoField.Height = expandedViewPhoto.Height;
            photoField.Width = expandedViewPhoto.Width;
            photoField.DefaultPhoto = expandedViewPhoto.DefaultValue;
            
            // Users without a photo keep the default photo set above.
            if (!DBNull.Value.Equals(table.Rows[0]["photo"]))
            {
              photoField.SetPhoto((byte[])table.Rows[0]["photo"]);
            }
          }
          else
          {
            photoPanel.Visible = false;
            photoPanel.Width = Unit.Percentage(0);
            infoPanel.Width = Unit.Percentage(90);
          }

          //display the user's properties
          listView.DataSource = table;
          listView.DataBind();
        }
        else
        {
          ShowErrorMessage(null, "Unable to retrieve the user's directory information!");
        }
      }
      catch (Exception ex)
      {
        ShowErrorMessage(ex, "");
      }
    }

    /// <summary>
    /// Sets the exported cells to the text format.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void UserGrid_InfrastructureExporting(object sender, GridInfrastructureExportingEventArgs e)
    {
      List<string> fieldList = _appSettings.GetExportFieldList();
      int columnCount = fieldList.Count;
      Telerik.Web.UI.ExportInfrastructure.RowCollection rows = e.ExportStructure.Tables[0].Rows;

      for (int i=1; i <= rows.Count; i++)
      {
        for (int j=1; j <= columnCount; j++)
        {
          // The loops run i from 1 to rows.Count and j from 1 to the export field count because
          // the export structure's row and cell indexers start at 1, so a zero-based loop would
          // skip the first row and column. The "@" format makes every exported cell text, so
          // values such as phone numbers or IDs with leading zeros keep their exact characters in
          // the spreadsheet.
          rows[i].Cells[j, i].Format = "@";
        }
      }
    }

    /// <summary>
    /// Exports the grid based on the given export type.
    /// </summary>
    /// <param name="exportType">The export type (Excel, CSV, PDF).</param>
    private void Export(string exportType)
    {
      //hide photo and status columns, status column must always be at the end 
      this.userGrid.MasterTableView.GetColumn("photoColumn").Display = false;
      this.userGrid.MasterTableView.GetColumn("objectTypeColumn").Display = false;

      //get list of export fields from configuration files
      List<string> fieldList = _appSettings.GetExportFieldList();

      //loop through grid columns and hide columns not to be displayed
      foreach (GridColumn column in this.userGrid.Columns)
      {
        if (column.ColumnType == "GridBoundColumn")
        {
          ((GridBoundColumn)column).DataFormatString = null;
          column.Display = fieldList.Contains(column.UniqueName);
        }
      }

      //export grid to the selected type
      switch (exportType)
      {
        case "Excel":
          this.userGrid.MasterTableView.ExportToExcel();
          break;
        case "CSV":
          this.userGrid.MasterTableView.ExportToCSV();
          break;
        case "PDF":
          this.userGrid.MasterTableView.ExportToPdf();
          break;
      }
    }

    /// <summary>
    /// Exports the grid to the selected file format.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void ExportButton_Clicked(object sender, EventArgs e)
    {
      try
      {
        //hide photo and status columns, status column must always be at the end 
        this.userGrid.MasterTableView.GetColumn("photoColumn").Display = false;
        this.userGrid.MasterTableView.GetColumn("objectTypeColumn").Display = false;

        //get list of export fields from configuration files
        List<string> fieldList = _appSettings.GetExportFieldList();

        //loop through grid columns and hide columns not to be displayed
        foreach (GridColumn column in this.userGrid.Columns)
        {
          if (column.ColumnType == "GridBoundColumn")
          {
            ((GridBoundColumn)column).DataFormatString = null;
            column.Display = fieldList.Contains(column.UniqueName);
          }
        }

        //export grid to the selected type
        switch (((LinkButton)sender).CommandName)
        {
          case "Excel":
            this.userGrid.MasterTableView.ExportToExcel();
            break;
          case "CSV":
            this.userGrid.MasterTableView.ExportToCSV();
            break;
          case "PDF":
            this.userGrid.MasterTableView.ExportToPdf();
            break;
        }
      }
      catch (Exception ex)
      {
        this.ShowErrorMessage(ex, "");
      }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Logs the exception message and displays it to the user in the 
    /// error label.
    /// </summary>
    /// <param name="ex"></param>
    /// <param name="message"></param>
    private void ShowErrorMessage(Exception ex, string message)
    {
      ErrorMessages errorMessages = new ErrorMessages();
      
      lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
      errorPanel.Visible = true;
      contentPanel.Visible = false;
    }

    /// <summary>
    /// Gets the display name for a user item.
    /// </summary>
    /// <param name="item">The item to get the display name from.</param>
    /// <returns>The display name for the user item.</returns>
    private string GetDisplayName(GridDataItem item)
    {
      string result = "";

      if (item.GetDataKeyValue("displayname") != null)
      {
        result = item.GetDataKeyValue("displayname").ToString();
      }
      else if (item.GetDataKeyValue("givenname") != null && item.GetDataKeyValue("sn") != null)
      {
        string firstName = item.GetDataKeyValue("givenname").ToString();
        string lastName = item.GetDataKeyValue("sn").ToString();
        string sortField = (string)ViewState["sortField"];

        //determine if user record is sorted by first or last name
        if (sortField.Equals("sn"))
        {
          result = lastName + ", " + firstName;
        }
        else
        {
          result = firstName + " " + lastName;
        }
      }

      return result;
    }

    /// <summary>
    /// Creates a field list from a list of configured field names.
    /// </summary>
    /// <param name="fieldType">The type of field list to create (all fields, user list, expanded view).</param>
    /// <returns>A list of Field objects.</returns>
    private List<Field> GetFieldList(Utility.FieldType fieldType)
    {
      List<string> fieldNames =  _appSettings.GetFieldList(fieldType);
      List<Field> fields = new List<Field>();
      Field field;
      
      foreach (string fieldName in fieldNames)
      {
        field = _dirSettings.GetField(fieldName);
        // Configured names that have no matching directory field definition are skipped.
        if (field != null)
        {
          fields.Add(field);
        }
      }

      return fields;
    }

    /// <summary>
    /// Escapes the characters that have a special meaning in an LDAP filter.
    /// </summary>
    /// <param name="value">The value to escape.</param>
    /// <returns>The escaped value, or an empty string when the value is null.</returns>
    private static string EscapeLdapFilterValue(string value)
    {
      if (value == null)
      {
        return "";
      }

      StringBuilder sb = new StringBuilder();
      foreach (char c in value)
      {
        switch (c)
        {
          // Each LDAP filter special character becomes a backslash plus its two-digit hex code.
          // For example, "a*b" becomes "a\2ab" and "(x)" becomes "\28x\29". The backslash case
          // must stay, or an escape sequence already in the input would pass through unchanged.
          case '\\': sb.Append("\\5c"); break;
          case '*': sb.Append("\\2a"); break;
          case '(': sb.Append("\\28"); break;
          case ')': sb.Append("\\29"); break;
          case '\0': sb.Append("\\00"); break;
          default: sb.Append(c); break;
        }
      }

      return sb.ToString();
    }

    #endregion
  }
}
