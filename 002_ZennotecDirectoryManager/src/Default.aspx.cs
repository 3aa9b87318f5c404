/*
 * Serves the directory search page. On the first load it resolves the signed-in Windows user in
 * Active Directory and checks group-based access and the license. It then reads XML settings to
 * build the search box, the Telerik user grid, the export buttons and user creation. Values worked
 * out once are carried across postbacks in ViewState (filters, base OU, per-tab permissions,
 * advanced mode) and in Session (user groups and field lists). Search box events and Ajax requests
 * rewrite the fieldFilter and ouFilter entries and rebind the grid, and NeedDataSource queries the
 * directory with them. Expanding a row fills its list view with that person's properties, while
 * edit and add requests encrypt a query string and open a client window through a startup script.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Zennotec.Common;
using Telerik.Web.UI;
using Utility = Zennotec.Common.Utility;

namespace Zennotec.DirectoryManager
{
    public partial class Default : Page
    {
        /// <summary>
        /// Identifies this application to the helper classes built below, such as RegistryHelper,
        /// ADUser, ADUserList, ErrorMessages and the license check.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;
        /// <summary>
        /// Key handed to Utility.GetEncryptedString when building the edit and user-creation query
        /// strings, so the client scripts only ever receive the encrypted form.
        /// </summary>
        private const string _qsKey = "QUERY_STRING_KEY_PLACEHOLDER";
        /// <summary>
        /// Per-request field that stays empty unless the accountFilter setting is enabled; it is
        /// only filled during the first load, and the combined result is kept in
        /// ViewState["initialFilter"] for later postbacks.
        /// </summary>
        private string _accountFilterAttribute = "";
        private string _accountFilterValue = "";
        /// <summary>
        /// Stays empty unless the customLdapFilter setting is enabled; like the account filter it
        /// only feeds GetInitialFilter on the first load.
        /// </summary>
        private string _customLdapFilterValue = "";
        /// <summary>
        /// Per-request flag that starts true on every request. Page and Sort commands and Ajax
        /// rebinds clear it so NeedDataSource does not jump back to page 0 or add the first-column
        /// sort.
        /// </summary>
        private bool _sortUserGrid = true;
        /// <summary>
        /// Per-request flag read by NeedDataSource. The Ajax rebind path clears it so the grid
        /// keeps its scroll position instead of returning to the top.
        /// </summary>
        private bool _scrollTop = true;
        /// <summary>
        /// The three settings objects are reloaded from their XML files at the start of every
        /// request in Page_Load, before any postback event handler that reads them runs.
        /// </summary>
        private AppSettings _appSettings;
        private DirectorySettings _dirSettings;
        private AdvancedModeSettings _advancedModeSettings;

        /// <summary>
        /// Typed view of the master page, used to show the logged-in user's name and the license
        /// version.
        /// </summary>
        public new MasterPage Master => (MasterPage) base.Master;

        /// <summary>
        /// The order of the first-load steps matters. GetADUser fills the domainName hidden field
        /// that every later step reads, and InitializePage must run before the search box and grid
        /// because it stores initialFilter and baseOu. AuthorizeUserPermissions must precede
        /// InitializeUserCreation, which reads ViewState["userCreation"]. Any exception replaces
        /// the page content with the error panel.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));
                _advancedModeSettings = new AdvancedModeSettings(Server.MapPath("~/AdvancedMode/Settings/AdvancedModeSettings.xml"));

                if (!Page.IsPostBack)
                {
                    // Called even under forms authentication, because it also sets the domain name
                    // and the displayed user name.
                    var adUser = GetADUser(out var userName);
                    //If not authenticated using another method (example: forms authentication), then a session var will not be defined and user authorization will be based on AD group membership
                    if (Session["formsAuthentication"] == null)
                    {
                        // Group names come from the directory account resolved above; they decide
                        // both the overall access check here and the per-tab permissions later in
                        // this load.
                        var groups = adUser.GetGroups(userName);

                        // Kept in Session so AuthorizeUserPermissions can read the same list
                        // without another directory query.
                        Session["userGroups"] = groups;
                        //Confirm user has permission to access the tool
                        if (!_appSettings.IsAuthorizedUser(groups, Utility.Tab.all)) throw new Exception(_appSettings.LoginPage.Attribute("unauthorizedUserErrorMessage").Value);
                    }

                    // Throws when the license is invalid or expired, so no initialization below
                    // runs and the error panel is shown instead.
                    ValidateLicenseKey(out var advancedMode);

                    // Kept in ViewState because EditSelectedUser puts it in the query string on a
                    // later postback; a domain change later overwrites it with that domain's
                    // setting.
                    ViewState["advancedMode"] = advancedMode;

                    InitializePage();
                    InitializeSearchBox();
                    InitializeUserGrid();
                    InitializeExport();
                    AuthorizeUserPermissions();
                    InitializeUserCreation(advancedMode);
                }

                //Subscribe to event registered with the RadAjaxManagerProxy control
                var ajaxManager = RadAjaxManager.GetCurrent(Page);
                // Handlers attached in code are not persisted between requests, so this runs on
                // postbacks too, before the Ajax request event is raised.
                ajaxManager.AjaxRequest += AjaxManager_AjaxRequest;
            }
            catch (Exception ex)
            {
                // An empty message lets ErrorMessages build the displayed text from the exception
                // itself.
                ShowErrorMessage(ex, "");
            }
        }

        private ADUser GetADUser(out string userName) 
        {
            try
            {
                var userElements = User.Identity.Name.Split('\\');

                var netBIOSName = userElements[0];
                userName = userElements[1];

                var registry = new RegistryHelper(_application);
                // The NetBIOS name is mapped to a full domain name through the registry. The
                // URL-encoded result in the hidden field is the domain value every later directory
                // call reads.
                domainName.Value = Server.UrlEncode(registry.GetDomainName(netBIOSName));

                // Looks the account up by sAMAccountName in the resolved domain; FullName becomes
                // the header name and the value later sent to the edit and creation windows.
                var user = new ADUser(_application, domainName.Value, userName, IdentityType.SamAccountName);
                var userFullName = user.FullName;
                Master.LoggedInUserName = userFullName;
                loggedInUserName.Value = userFullName;
                return user;
            }
            catch (Exception ex)
            {
                var message = new ErrorMessages(_application);

                // Known directory failures are recognised by substrings of the exception message
                // and replaced with configured messages; any other failure is rethrown as a new
                // exception carrying only its message.
                if (ex.Message.Contains("user name")) throw new Exception(message.GetInvalidServiceAccountErrorMessage());
                if (ex.Message.Contains("server is not operational")) throw new Exception(message.GetServerNotOperationalErrorMessage());
                if (ex.Message.Contains("The server could not be contacted")) throw new Exception(message.GetServerCouldNotBeContactedErrorMessage());

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Three outcomes. A valid license within expiration shows the full version, and advanced
        /// mode follows the setting only for enterprise licenses. A valid license outside
        /// expiration shows the remaining days, and advanced mode follows the setting regardless of
        /// edition. An invalid license throws.
        /// </summary>
        private void ValidateLicenseKey(out bool advancedMode)
        {
            advancedMode = false;

            if (Utility.IsValidVersion(_application, domainName.Value, out var withinExpiration, out var daysToExpiration, out var enterprise))
            {
                if (withinExpiration)
                {
                    Master.SetVersion(true, enterprise);
                    // A non-enterprise license within expiration leaves advancedMode at its
                    // initial false.
                    if (enterprise) advancedMode = _advancedModeSettings.Enabled;
                }
                else
                {
                    Master.SetVersion(false, false, daysToExpiration);
                    advancedMode = _advancedModeSettings.Enabled;
                }
            }
            else
            {
                var message = new ErrorMessages(_application);

                // For an invalid result, withinExpiration picks the message: true means the key
                // does not match the domain, false means expiry.
                if (withinExpiration) throw new Exception(message.GetInvalidKeyErrorMessage(domainName.Value));

                throw new Exception(message.GetExpirationErrorMessage());
            }
        }

        /// <summary>
        /// Reads the default-page settings once and stores the derived filters in ViewState so
        /// postbacks never need these fields again. A missing element or attribute makes .Value
        /// throw a NullReferenceException, which Page_Load turns into the error message.
        /// </summary>
        private void InitializePage()
        {
            var defaultPage = _appSettings.DefaultPage;
            btnEdit.Text = defaultPage.Attribute("editButtonText").Value;

            //Check if account filter is enabled, if so set attribute and value
            var accountFilter = defaultPage.Element("accountFilter");
            if (Utility.IsTrue(accountFilter.Attribute("enabled").Value))
            {
                _accountFilterAttribute = accountFilter.Attribute("attribute").Value;
                _accountFilterValue = accountFilter.Attribute("value").Value;
            }

            //Check if LDAP filter is enabled and assign value
            var ldapFilter = defaultPage.Element("customLdapFilter");
            if (Utility.IsTrue(ldapFilter.Attribute("enabled").Value)) _customLdapFilterValue = ldapFilter.Attribute("value").Value;

            var defaultPageList = _appSettings.UserList;
            // Six inputs are combined into one LDAP filter string. It is the starting value of
            // fieldFilter and the value the Clear button and domain changes restore.
            ViewState["initialFilter"] = Utility.GetInitialFilter(Utility.IsTrue(defaultPageList.Attribute("showContacts").Value), Utility.IsTrue(defaultPageList.Attribute("showDisabledUsers").Value), Utility.IsTrue(defaultPageList.Attribute("showOnlyExchangeEnabledUsers").Value), _accountFilterAttribute, _accountFilterValue, _customLdapFilterValue);
            // ouFilter starts equal to the base OU and is narrowed only when a search returns an
            // OU.
            ViewState["baseOu"] = Utility.GetFormattedOu(_appSettings.GetSearchBaseOu(domainName.Value));
            ViewState["ouFilter"] = ViewState["baseOu"];
        }

        /// <summary>
        /// Each permission is stored as a bool in ViewState. InitializeUserCreation and the
        /// domain-change handler read them, and the edit and add query strings pass them on so the
        /// child windows receive them rather than checking group membership again.
        /// </summary>
        private void AuthorizeUserPermissions()
        {
            var userGroups = (List<string>)Session["userGroups"];

            ViewState["userInfo"] = _appSettings.IsAuthorizedUser(userGroups, Utility.Tab.userInformationTab);
            ViewState["passwordMgmt"] = _appSettings.IsAuthorizedUser(userGroups, Utility.Tab.passwordManagementTab);
            ViewState["identityVerification"] = _appSettings.IsAuthorizedUser(userGroups, Utility.Tab.identityVerificationTab);
            ViewState["accountMgmt"] = _appSettings.IsAuthorizedUser(userGroups, Utility.Tab.accountManagementTab);
            ViewState["userCreation"] = _advancedModeSettings.IsAuthorizedUser(userGroups, Utility.AdvancedMode.userCreation);
            ViewState["userDeletion"] = _advancedModeSettings.IsAuthorizedUser(userGroups, Utility.AdvancedMode.userDeletion);
            ViewState["groupMgmt"] = _advancedModeSettings.IsAuthorizedUser(userGroups, Utility.AdvancedMode.groupManagement);
        }

        /// <summary>
        /// The add button appears only when three conditions all hold: the visible setting is true,
        /// the user has the userCreation permission, and advanced mode is on. Only in that case are
        /// the dialog labels localized and the template list bound.
        /// </summary>
        private void InitializeUserCreation(bool advancedMode)
        {
            var newUser = _advancedModeSettings.UserCreation;

            if (Utility.IsTrue(newUser.Attribute("visible").Value))
                if ((bool)ViewState["userCreation"])
                {
                    //Localize user creation text
                    btnAdd.Text = newUser.Attribute("addButtonText").Value;

                    btnOk.InnerHtml = newUser.Attribute("okButtonText").Value;
                    btnCancel.InnerHtml = newUser.Attribute("cancelButtonText").Value;

                    var templates = newUser.Element("templates");
                    lblTemplateTitle.Text = templates.Attribute("title").Value;
                    lblTemplate.InnerHtml = templates.Attribute("label").Value;
                    var templateList = _advancedModeSettings.GetTemplateList();
                    // Each template shows its name and carries its file as the value; AddNewUser
                    // sends cbTemplates.SelectedValue as the template parameter.
                    cbTemplates.DataSource = templateList;
                    cbTemplates.DataTextField = "name";
                    cbTemplates.DataValueField = "file";
                    cbTemplates.DataBind();

                    btnAdd.Visible = advancedMode;
                }
                else
                {
                    btnAdd.Visible = false;
                }
            else
                btnAdd.Visible = false;
        }

        /// <summary>
        /// The lookup field uses its own filter, built from the lookupFields settings rather than
        /// the grid's initial filter, so suggestions can include or exclude different objects than
        /// the grid.
        /// </summary>
        private void InitializeSearchBox()
        {
            searchBox.Visible = true;
            searchBox.DomainName = domainName.Value;
            searchBox.InitialFilter = (string) ViewState["initialFilter"];

            var lookupFields = _appSettings.LookupFields;
            var useGlobalCatalog = Utility.IsTrue(lookupFields.Attribute("useGlobalCatalog").Value);
            // Stored because NeedDataSource and GetUserProperties cast this entry on every
            // postback and would fail if it were missing.
            ViewState["useGlobalCatalog"] = useGlobalCatalog;
            searchBox.LookupFieldFilter = Utility.GetInitialFilter(Utility.IsTrue(lookupFields.Attribute("showContacts").Value), Utility.IsTrue(lookupFields.Attribute("showDisabledUsers").Value), Utility.IsTrue(lookupFields.Attribute("showOnlyExchangeEnabledUsers").Value), lookupFields.Attribute("accountFilterAttribute").Value, lookupFields.Attribute("accountFilterValue").Value, lookupFields.Attribute("customLdapFilter").Value);

            searchBox.BaseOu = (string) ViewState["baseOu"];
            searchBox.UseGlobalCatalog = useGlobalCatalog;
        }

        /// <summary>
        /// Runs on every request before Page_Load, so the user control's postback events find these
        /// handlers attached when they are raised.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            searchBox.SearchButtonClicked += SearchBox_btnSearchClicked;
            searchBox.ClearButtonClicked += SearchBox_btnClearClicked;
            searchBox.DomainDropDownListSelectedIndexChanged += SearchBox_ddlDomainSelectedIndexChanged;
            searchBox.SearchValueDropDownListSelectedIndexChanged += SearchBox_ddlSearchValueSelectedIndexChanged;
            searchBox.SearchValueComboBoxSelectedIndexChanged += SearchBox_cbSearchValueSelectedIndexChanged;
        }

        /// <summary>
        /// Switching domains resets the base OU and the OU filter for the new domain. The initial
        /// field filter is reused because it does not depend on the domain. Advanced mode is taken
        /// from the search box for that domain, and the add button follows the stored userCreation
        /// permission only when advanced mode is on.
        /// </summary>
        protected void SearchBox_ddlDomainSelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                domainName.Value = searchBox.SelectedDomain;
                ViewState["baseOu"] = Utility.GetFormattedOu(_appSettings.GetSearchBaseOu(domainName.Value));
                ViewState["ouFilter"] = ViewState["baseOu"];
                searchBox.BaseOu = (string) ViewState["baseOu"];
                ViewState["fieldFilter"] = ViewState["initialFilter"];

                ViewState["advancedMode"] = searchBox.AdvancedModeDomain;

                if ((bool)ViewState["advancedMode"])
                    btnAdd.Visible = (bool)ViewState["userCreation"];
                else
                    btnAdd.Visible = false;

                userGrid.Visible = true;
                userGrid.Rebind();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        protected void SearchBox_ddlSearchValueSelectedIndexChanged(object sender, EventArgs e)
        {
            ShowSearchResults();
        }

        protected void SearchBox_cbSearchValueSelectedIndexChanged(object o, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            ShowSearchResults();
        }

        protected void SearchBox_btnSearchClicked(object sender, EventArgs e)
        {
            ShowSearchResults();
        }

        /// <summary>
        /// An empty search value leaves the filters and the grid unchanged. Otherwise the value
        /// becomes fieldFilter, and the returned OU narrows the scope; an empty OU falls back to
        /// the base OU before the grid is rebound.
        /// </summary>
        private void ShowSearchResults()
        {
            try
            {
                var filterValue = searchBox.GetSearchValue(out var ou);

                if (filterValue.Length > 0)
                {
                    ViewState["fieldFilter"] = filterValue;

                    if (ou.Length > 0) ViewState["ouFilter"] = Utility.GetFormattedOu(ou);
                    else ViewState["ouFilter"] = ViewState["baseOu"];

                    userGrid.Visible = true;
                    userGrid.Rebind();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Restores the initial field and OU filters and clears both each column's filter and the
        /// grid's combined filter expression. The showInitialResults setting then decides whether
        /// the grid is rebound or hidden.
        /// </summary>
        protected void SearchBox_btnClearClicked(object sender, EventArgs e)
        {
            try
            {
                ViewState["fieldFilter"] = ViewState["initialFilter"];
                ViewState["ouFilter"] = ViewState["baseOu"];
                searchBox.ClearValue();

                foreach (GridColumn column in userGrid.MasterTableView.Columns)
                {
                    column.CurrentFilterFunction = GridKnownFunction.NoFilter;
                    column.CurrentFilterValue = "";
                }

                userGrid.MasterTableView.FilterExpression = "";

                if (Utility.IsTrue(_appSettings.UserList.Attribute("showInitialResults").Value))
                {
                    userGrid.Visible = true;
                    userGrid.MasterTableView.Rebind();
                }
                else
                {
                    userGrid.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        private void InitializeUserGrid()
        {
            // fieldFilter starts as the initial filter so the first NeedDataSource call returns
            // the default result set.
            ViewState["fieldFilter"] = ViewState["initialFilter"];

            var userList = _appSettings.UserList;
            var filters = _appSettings.Filters;

            var filterByColumn = Utility.IsTrue(userList.Attribute("filterByColumn").Value);
            var showFilterMenu = Utility.IsTrue(userList.Attribute("showFilterMenu").Value);

            // The page size must be an integer string; anything else makes Convert.ToInt32 throw,
            // and Page_Load shows the error.
            userGrid.PageSize = Convert.ToInt32(userList.Attribute("pageSize").Value);

            userGrid.AllowFilteringByColumn = filterByColumn;
            userGrid.MasterTableView.AllowMultiColumnSorting = Utility.IsTrue(userList.Attribute("allowMultiColumnSorting").Value);
            //Create columns
            CreateUserGridColumns(showFilterMenu);
            //Localize column filtering menu
            if (filterByColumn && showFilterMenu) LocalizeColumnFilteringMenu(filters);
            //Hide user grid container initially, if specified in settings
            if (!Utility.IsTrue(userList.Attribute("showInitialResults").Value)) userGrid.Visible = false;
        }

        /// <summary>
        /// Builds the grid's columns from the settings: a hidden userId column first, then one
        /// column per configured field, then optional export-only columns. Each column is added to
        /// the collection before its properties are set, as Telerik requires for programmatic
        /// columns so their settings persist in ViewState.
        /// </summary>
        private void CreateUserGridColumns(bool showFilterMenu)
        {
            var userIdColumn = new GridBoundColumn();
            userGrid.MasterTableView.Columns.Add(userIdColumn);
            userIdColumn.DataField = "userId";
            userIdColumn.Display = false;
            //Create user detail columns
            var fieldList = GetFieldList(Utility.FieldType.UserList);
            // Cached in Session so NeedDataSource can skip rebuilding the field list on every
            // rebind.
            Session["fieldList"] = fieldList;
            //Set session var with list of fields to be displayed when expanding item row
            Session["expandViewFields"] = GetFieldList(Utility.FieldType.ExpandView);
            //Get fields to be initially shown
            var initialFields = _appSettings.GetFieldList(Utility.FieldType.UserListInitial);
            var fieldAttributeList = new List<string>();

            foreach (var field in fieldList)
            {
                var boundColumn = new GridBoundColumn();
                userGrid.MasterTableView.Columns.Add(boundColumn);
                boundColumn.DataField = field.Attribute;
                boundColumn.UniqueName = field.Id;
                boundColumn.HeaderText = field.Label;
                boundColumn.AutoPostBackOnFilter = true;
                // With AutoPostBackOnFilter, typing in a column filter posts back after a 2000 ms
                // pause.
                boundColumn.FilterDelay = 2000;
                boundColumn.CurrentFilterFunction = GetDefaultFilterFunction();
                boundColumn.FilterControlWidth = Unit.Percentage(85);
                boundColumn.ShowFilterIcon = showFilterMenu;
                boundColumn.HeaderStyle.Width = Unit.Pixel(200);
                fieldAttributeList.Add(field.Attribute);

                // Mail, home page and SIP address values are rendered as links;
                // GridToolbar_OnClick clears these format strings before exporting so plain values
                // are written.
                switch (field.Attribute)
                {
                    case "mail":
                        boundColumn.DataFormatString = "<a href=mailto:{0}>{0}</a>";
                        break;
                    case "wwwhomepage":
                        boundColumn.DataFormatString = "<a href={0} target=blank>{0}</a>";
                        break;
                    case "msrtcsip-primaryuseraddress":
                        boundColumn.DataFormatString = "<a href={0}>{0}</a>";
                        break;
                }

                //Hide column initially if not specified in settings
                if (!initialFields.Contains(field.Id)) boundColumn.Display = false;
            }
            //User photo setting
            if (Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("column").Value))
            {
                // These columns are looked up by unique name rather than created here; when the
                // photo column is on, the object type column is turned off.
                userGrid.MasterTableView.GetColumn("photoColumn").Visible = true;
                userGrid.MasterTableView.GetColumn("objectTypeColumn").Visible = false;
            }

            // Every field attribute plus userId and objectType becomes a data key. For fields mail
            // and displayname the keys are mail, displayname, userId, objectType, which is what
            // EditSelectedUser and GetDisplayName read through GetDataKeyValue.
            userGrid.MasterTableView.DataKeyNames = fieldAttributeList.Concat(new[] { "userId", "objectType" }).ToArray();
            //Create object type column for export
            if (Utility.IsTrue(_appSettings.ObjectType.Attribute("export").Value))
            {
                var objectTypeColumn = new GridBoundColumn();
                userGrid.MasterTableView.Columns.Add(objectTypeColumn);
                objectTypeColumn.DataField = "objectType";
                objectTypeColumn.HeaderText = _appSettings.ObjectType.Attribute("text").Value;
                objectTypeColumn.HeaderStyle.Width = Unit.Pixel(150);
                objectTypeColumn.Display = false;
            }
            //Create account status column for export
            if (Utility.IsTrue(_appSettings.AccountStatus.Attribute("export").Value))
            {
                var accountStatusColumn = new GridBoundColumn();
                userGrid.MasterTableView.Columns.Add(accountStatusColumn);
                accountStatusColumn.DataField = "accountStatus";
                accountStatusColumn.HeaderText = _appSettings.AccountStatus.Attribute("text").Value;
                accountStatusColumn.HeaderStyle.Width = Unit.Pixel(150);
                accountStatusColumn.Display = false;
            }
        }

        /// <summary>
        /// The setting is compared in lower case, so "EqualTo" and "equalto" both give EqualTo; any
        /// value other than contains, endswith or equalto, including an empty one, falls back to
        /// StartsWith.
        /// </summary>
        private GridKnownFunction GetDefaultFilterFunction()
        {
            GridKnownFunction defaultFilter;

            switch (_appSettings.Filters.Attribute("defaultFilter").Value.ToLower())
            {
                case "contains":
                    defaultFilter = GridKnownFunction.Contains;
                    break;
                case "endswith":
                    defaultFilter = GridKnownFunction.EndsWith;
                    break;
                case "equalto":
                    defaultFilter = GridKnownFunction.EqualTo;
                    break;
                default:
                    defaultFilter = GridKnownFunction.StartsWith;
                    break;
            }

            return defaultFilter;
        }

        /// <summary>
        /// Items are matched by their default English text and replaced with the configured labels;
        /// items with other text are left unchanged.
        /// </summary>
        private void LocalizeColumnFilteringMenu(XElement filters)
        {
            var filterMenu = userGrid.FilterMenu;

            foreach (RadMenuItem item in filterMenu.Items)
                switch (item.Text)
                {
                    case "Contains":
                        item.Text = filters.Element("contains").Attribute("text").Value;
                        break;
                    case "StartsWith":
                        item.Text = filters.Element("startsWith").Attribute("text").Value;
                        break;
                    case "EndsWith":
                        item.Text = filters.Element("endsWith").Attribute("text").Value;
                        break;
                    case "EqualTo":
                        item.Text = filters.Element("equalTo").Attribute("text").Value;
                        break;
                }
        }

        /// <summary>
        /// Keeps only the four filter functions this page supports. The index advances only when an
        /// item is kept, because RemoveAt shifts the next item into the same slot. For example,
        /// with NoFilter then Contains, NoFilter is removed at 0 and Contains, now at 0, is kept.
        /// </summary>
        protected void UserGrid_Init(object sender, EventArgs e)
        {
            //Remove filter menu options
            var menu = userGrid.FilterMenu;
            var i = 0;
            while (i < menu.Items.Count)
                if (menu.Items[i].Text == "Contains" || menu.Items[i].Text == "EqualTo" || menu.Items[i].Text == "StartsWith" || menu.Items[i].Text == "EndsWith")
                    i++;
                else
                    menu.Items.RemoveAt(i);
        }

        /// <summary>
        /// Page and Sort clear _sortUserGrid so the following NeedDataSource keeps the user's page
        /// and sort. RowClick and ExpandCollapse first collapse the previously remembered row when
        /// a different row was chosen, then share ArrangeUserGridExpandCollapse.
        /// </summary>
        protected void UserGrid_ItemCommand(object source, GridCommandEventArgs e)
        {
            var userGridCommand = e.CommandName;
            var selectedItem = e.Item as GridDataItem;
            bool removeSelectedIndex;

            switch (userGridCommand)
            {
                case "Page":
                    _sortUserGrid = false;
                    break;
                case "Sort":
                    _sortUserGrid = false;
                    break;
                case "RowClick":
                    //Check if previously selected user exists
                    if (ViewState["selectedIndex"] != null)
                        removeSelectedIndex = (int) ViewState["selectedIndex"] != selectedItem.ItemIndex;
                    else
                        removeSelectedIndex = false;
                    //Close previously selected user's expand view
                    if (removeSelectedIndex) userGrid.MasterTableView.Items[(int) ViewState["selectedIndex"]].Expanded = false;

                    ArrangeUserGridExpandCollapse(selectedItem, userGridCommand);
                    break;
                case "ExpandCollapse":
                    if (ViewState["selectedIndex"] != null)
                        removeSelectedIndex = (int) ViewState["selectedIndex"] != selectedItem.ItemIndex;
                    else
                        removeSelectedIndex = false;
                    //Close previously selected user's expand view
                    if (removeSelectedIndex) userGrid.MasterTableView.Items[(int) ViewState["selectedIndex"]].Expanded = false;

                    ArrangeUserGridExpandCollapse(selectedItem, userGridCommand);
                    break;
            }
        }

        /// <summary>
        /// For RowClick, Expanded is toggled, and properties are loaded when the row becomes
        /// expanded. For ExpandCollapse, state is inverted and then negated back, so Expanded keeps
        /// its current value and the row is selected; properties are loaded when the row is
        /// currently collapsed. Either way the index is remembered for the next command and for
        /// PreRender.
        /// </summary>
        private void ArrangeUserGridExpandCollapse(GridDataItem selectedItem, string commandName)
        {
            //Flag indicating user's current expand or collapse state
            var state = selectedItem.Expanded;
            //If user has clicked the expand/collapse button, then change the item's state flag above and select row, otherwise the row has been clicked and we only need to expand or collapse based on current state
            if (commandName == "ExpandCollapse")
            {
                state = !state;
                selectedItem.Selected = true;
            }
            //Performance option where item's values are refreshed or user not retrieved if item's view is being collapsed
            selectedItem.Expanded = !state;
            //If item has been expanded, make sure the view is populated with the user's properties or if the item's view is being collapsed then make sure the user is still retrieved in case the item's view is being expanded
            if ((commandName == "RowClick" && selectedItem.Expanded) || (commandName == "ExpandCollapse" && !selectedItem.Expanded))
            {
                //Get expand view control and obtain user's properties
                var listView = (RadListView) selectedItem.ChildItem.FindControl("listView");
                // The userId cell holds the value GetUserProperties uses as a distinguished name
                // to look up the person.
                GetUserProperties(selectedItem, listView, selectedItem["userId"].Text);
            }

            ViewState["selectedIndex"] = selectedItem.ItemIndex;
        }

        /// <summary>
        /// When no row index is remembered, which is always the case right after NeedDataSource,
        /// the first row can be selected and expanded if selectFirstRow is set. Otherwise the
        /// remembered row is refetched. A null ItemTemplate on the list view means
        /// GetUserProperties has not filled it in this request.
        /// </summary>
        protected void UserGrid_PreRender(object sender, EventArgs e)
        {
            var userList = _appSettings.UserList;

            if (userGrid.MasterTableView.Items.Count > 0)
                if (ViewState["selectedIndex"] == null)
                {
                    if (Utility.IsTrue(userList.Attribute("selectFirstRow").Value))
                    {
                        ViewState["selectedIndex"] = 0;
                        //Expand the first item's row as default
                        var selectedItem = userGrid.MasterTableView.Items[0];
                        selectedItem.Selected = true;
                        var state = selectedItem.Expanded;
                        // The first row's expanded state is toggled, so a row that was collapsed
                        // becomes expanded and its properties are loaded just below.
                        selectedItem.Expanded = !state;

                        var listView = (RadListView) selectedItem.ChildItem.FindControl("listView");
                        /*
                        Set this as a precaution to be sure the proper user's properties are displayed
                        Sometimes when a user is added that already exists in the grid, or after a user has been added that is not part of the initial grid population, the wrong user's properties are displayed.
                        Initially, I wanted to track the selected item's right after the grid has been rebound to get the userId but it turned out that the item gets de-selected after rebinding and PreRender event handler gets called, but if the grid is not rebound then the selected item remains selected even after the PreRender event.
                        */
                        if (selectedItem.Expanded)
                            if (listView.ItemTemplate == null)
                                GetUserProperties(selectedItem, listView, selectedItem["userId"].Text);
                    }
                }
                else
                {
                    //Re-select the previously selected user after the grid has been rebound
                    var selectedItem = userGrid.MasterTableView.Items[(int) ViewState["selectedIndex"]];
                    var listView = (RadListView) selectedItem.ChildItem.FindControl("listView");

                    if (selectedItem.Expanded)
                        if (listView.ItemTemplate == null)
                        {
                            GetUserProperties(selectedItem, listView, selectedItem["userId"].Text);
                            selectedItem.Expanded = true;
                        }
                }
        }

        /// <summary>
        /// Only the main table is handled; detail tables raise this event too and are skipped. The
        /// field list comes from Session when present, and the directory query uses the current
        /// field filter, OU filter and global catalog choice from ViewState.
        /// </summary>
        protected void UserGrid_NeedDataSource(object sender, GridNeedDataSourceEventArgs e)
        {
            //Check if it is the main grid that is being populated and not the child grid
            if (!e.IsFromDetailTable)
            {
                //User grid fields
                List<Field> fields;

                //Check if field list is assigned to session var - this is to avoid entering the loop below each time grid is rebound
                if (Session["fieldList"] != null)
                {
                    fields = (List<Field>) Session["fieldList"];
                }
                else
                {
                    fields = GetFieldList(Utility.FieldType.UserList);
                    Session["fieldList"] = fields;
                }

                var users = new ADUserList(_application, domainName.Value);
                Photo photo = null;

                // The photo field is requested only when the grid shows a photo column; otherwise
                // photo stays null.
                if (Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("column").Value)) photo = _dirSettings.GetPhotoField();

                userGrid.DataSource = users.GetUsersForGrid(fields, photo, (string) ViewState["fieldFilter"], (string) ViewState["ouFilter"], (bool) ViewState["useGlobalCatalog"]);

                //_scrollTop will be true automatically but needs to be set to false in cases like when user is added, PageIndexChanged, and SortCommand have been fired
                if (_scrollTop) userGrid.ClientSettings.Scrolling.ScrollTop = "0";

                //Sort first column in grid. This should not be done if PageIndexChanged and SortCommand have been fired
                if (_sortUserGrid)
                {
                    // A fresh query returns to page 0 and sorts ascending by the first configured
                    // field; an empty field list makes fields[0] throw.
                    userGrid.CurrentPageIndex = 0;

                    var sortFirstColumn = new GridSortExpression();
                    sortFirstColumn.FieldName = fields[0].Attribute;
                    sortFirstColumn.SetSortOrder("Ascending");
                    userGrid.MasterTableView.SortExpressions.AddSortExpression(sortFirstColumn);
                }

                var userList = _appSettings.UserList;
                var filters = _appSettings.Filters;

                //Localize column filtering menu
                if (Utility.IsTrue(userList.Attribute("filterByColumn").Value) && Utility.IsTrue(userList.Attribute("showFilterMenu").Value)) LocalizeColumnFilteringMenu(filters);

                //Reset selected index var. This is in cases where PageIndexChanged and SortCommand have been fired and user has been selected
                ViewState["selectedIndex"] = null;
            }
        }

        /// <summary>
        /// Builds the expanded view for one row. It sets the name label and edit button, gives the
        /// list view an item template for the expand-view fields, loads the person by distinguished
        /// name and binds the returned table. A lookup that does not find the person shows a fixed
        /// message instead, and any exception goes to the error panel.
        /// </summary>
        private void GetUserProperties(GridDataItem item, RadListView listView, string userId)
        {
            try
            {
                //User name label
                var lblDisplayName = (Label) listView.FindControl("lblDisplayName");
                lblDisplayName.Text = GetDisplayName(item);
                //User open full window button
                var btnEditUser = (HtmlButton) listView.FindControl("btnEditUser");
                btnEditUser.InnerHtml = Utility.GetEditIcon() + _appSettings.DefaultPage.Attribute("editButtonText").Value;

                //User detail fields
                List<Field> fields;

                //Check if field list is assigned to session var - this is to avoid entering the loop below each time the user is expended and the view populated
                if (Session["expandViewFields"] != null)
                {
                    fields = (List<Field>) Session["expandViewFields"];
                }
                else
                {
                    fields = GetFieldList(Utility.FieldType.ExpandView);
                    Session["expandViewFields"] = fields;
                }

                listView.ItemPlaceholderID = "userInfoContainer";
                listView.ItemTemplate = new ItemTemplate(fields);

                var user = new ADPerson(_application, domainName.Value, userId, IdentityType.DistinguishedName);

                if (user.ValidUser)
                {
                    var photoPanel = (Panel) listView.FindControl("photoPanel");
                    var infoPanel = (Panel) listView.FindControl("infoPanel");

                    Photo photo = null;

                    // The photo is fetched only when the expandView photo setting is true; a null
                    // photo selects the layout without a photo panel.
                    if (Utility.IsTrue(_appSettings.UserList.Element("photo").Attribute("expandView").Value)) photo = _dirSettings.GetPhotoField();

                    var userProperties = user.GetProperties(fields, photo, (bool) ViewState["useGlobalCatalog"]);

                    if (photo != null)
                    {
                        photoPanel.Visible = true;
                        // With a photo the info panel takes 80% of the width; without one the
                        // photo panel collapses to 0% and the info panel takes 90%.
                        infoPanel.Width = Unit.Percentage(80);
                        var photoField = (PhotoField) listView.FindControl("photoField");
                        photoField.Height = photo.Height;
                        photoField.Width = photo.Width;
                        photoField.DefaultPhoto = photo.DefaultValue;

                        // Only the first row of the returned table is read; a DBNull photo leaves
                        // the configured default photo in place.
                        if (!DBNull.Value.Equals(userProperties.Rows[0]["photo"])) photoField.SetPhoto((byte[]) userProperties.Rows[0]["photo"]);
                    }
                    else
                    {
                        photoPanel.Visible = false;
                        photoPanel.Width = Unit.Percentage(0);
                        infoPanel.Width = Unit.Percentage(90);
                    }

                    listView.DataSource = userProperties;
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
        /// The request argument chooses the action. "edit" and "add" open a window, and any other
        /// value rebinds the grid. Only "update" also re-selects and re-expands the previously
        /// remembered row.
        /// </summary>
        protected void AjaxManager_AjaxRequest(object sender, AjaxRequestEventArgs e)
        {
            try
            {
                //The argument key specified through the AjaxSettings collection of the RadAjaxManagerProxy control determines what action to take, edit or add; otherwise it is a grid rebind and we have to obtain the selected index
                var ajaxRequest = e.Argument;

                if (ajaxRequest == "edit")
                {
                    EditSelectedUser();
                }
                else if (ajaxRequest == "add")
                {
                    AddNewUser();
                }
                else
                {
                    // -1 means no row is re-selected after the rebind.
                    var selectedIndex = -1;

                    if (ajaxRequest == "update")
                        if (ViewState["selectedIndex"] != null)
                            selectedIndex = (int) ViewState["selectedIndex"];

                    // Both flags are cleared so this rebind keeps the current page, sort and
                    // scroll position.
                    _sortUserGrid = false;
                    _scrollTop = false;
                    userGrid.Visible = true;
                    userGrid.Rebind();

                    //The grid is rebound because a user is added from the user creation window; thus we need to select the users's item and populate its view
                    if (selectedIndex > -1)
                    {
                        // The remembered index is reused against the rebound rows; an index beyond
                        // the new row count throws and ends in the error panel.
                        var selectedItem = userGrid.MasterTableView.Items[selectedIndex];
                        selectedItem.Selected = true;
                        var selectedProperties = userGrid.MasterTableView.Items[selectedIndex];
                        var listView = (RadListView) selectedProperties.ChildItem.FindControl("listView");
                        GetUserProperties(selectedProperties, listView, selectedProperties["userId"].Text);
                        selectedProperties.Expanded = true;
                        ViewState["selectedIndex"] = selectedIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Uses the first selected grid row, so calling it with no selection throws in the indexer.
        /// userId and the logged-in name are URL-encoded here, while domainName was already encoded
        /// in GetADUser. The booleans from ViewState are written as True or False, and the
        /// encrypted string is passed to OpenUpdateWindow in a startup script.
        /// </summary>
        private void EditSelectedUser()
        {
            var selectedItem = userGrid.MasterTableView.GetSelectedItems()[0];
            var userId = selectedItem.GetDataKeyValue("userId").ToString();
            var objectType = selectedItem.GetDataKeyValue("objectType").ToString();

            var qs = string.Format("domainName={0}&loggedInUserName={1}&userId={2}&objectType={3}" + "&advancedMode={4}&userInfo={5}&passwordMgmt={6}&identityVerification={7}&accountMgmt={8}&userDeletion={9}&groupMgmt={10}", domainName.Value, Server.UrlEncode(loggedInUserName.Value), Server.UrlEncode(userId), objectType, ViewState["advancedMode"], ViewState["userInfo"], ViewState["passwordMgmt"], ViewState["identityVerification"], ViewState["accountMgmt"], ViewState["userDeletion"], ViewState["groupMgmt"]);
            var encryptedQs = Utility.GetEncryptedString(qs, _qsKey);
            var windowScript = string.Format("OpenUpdateWindow('{0}');", encryptedQs);
            ScriptManager.RegisterStartupScript(this, GetType(), "editUser", windowScript, true);
        }

        /// <summary>
        /// Unlike the edit query string, this one has no userId, objectType or advancedMode; it
        /// carries the chosen template file from cbTemplates instead.
        /// </summary>
        private void AddNewUser()
        {
            var qs = string.Format("domainName={0}&loggedInUserName={1}&template={2}&userInfo={3}" + "&passwordMgmt={4}&identityVerification={5}&accountMgmt={6}&userDeletion={7}&groupMgmt={8}", domainName.Value, Server.UrlEncode(loggedInUserName.Value), cbTemplates.SelectedValue, ViewState["userInfo"], ViewState["passwordMgmt"], ViewState["identityVerification"], ViewState["accountMgmt"], ViewState["userDeletion"], ViewState["groupMgmt"]);
            var encryptedQs = Utility.GetEncryptedString(qs, _qsKey);
            var windowScript = string.Format("OpenUserCreationWindow('{0}');", encryptedQs);
            ScriptManager.RegisterStartupScript(this, GetType(), "addUser", windowScript, true);
        }

        /// <summary>
        /// All export controls stay hidden unless exports are enabled; within that, each of Excel,
        /// CSV and PDF has its own visibility and label.
        /// </summary>
        private void InitializeExport()
        {
            var export = _appSettings.DefaultPage.Element("exports");

            if (Utility.IsTrue(export.Attribute("enabled").Value))
            {
                btnExport.Visible = true;
                btnSeparator.Visible = true;
                btnExport.Text = export.Attribute("text").Value;
                userGrid.ExportSettings.FileName = export.Attribute("fileName").Value;
                //excel export option
                var excel = export.Element("excel");

                btnExportToExcel.Visible = Utility.IsTrue(excel.Attribute("visible").Value);
                btnExportToExcel.Text = excel.Attribute("text").Value;
                //csv export option
                var csv = export.Element("csv");

                btnExportToCsv.Visible = Utility.IsTrue(csv.Attribute("visible").Value);
                btnExportToCsv.Text = csv.Attribute("text").Value;
                //pdf export option
                var pdf = export.Element("pdf");

                btnExportToPdf.Visible = Utility.IsTrue(pdf.Attribute("visible").Value);
                btnExportToPdf.Text = pdf.Attribute("text").Value;
            }
        }

        /// <summary>
        /// Applies the "@" text format, so spreadsheet software keeps values such as leading-zero
        /// numbers as text. Rows are walked from 1 to the row count and columns from 1 to the
        /// number of configured export fields, with each cell addressed as column j, row i.
        /// </summary>
        protected void ExportGrid_InfrastructureExporting(object sender, GridInfrastructureExportingEventArgs e)
        {
            //Set text format
            var exportFields = _appSettings.GetExportFieldList();

            var count = exportFields.Count;
            var rows = e.ExportStructure.Tables[0].Rows;

            for (var i = 1; i <= rows.Count; i++)
                for (var j = 1; j <= count; j++)
                    rows[i].Cells[j, i].Format = "@";
        }

        /// <summary>
        /// Prepares the grid for export: the photo and object type columns are hidden, and link
        /// format strings are removed from bound columns. A bound column is shown only if its
        /// UniqueName is in the export field list. A command argument other than Excel, CSV or PDF
        /// exports nothing.
        /// </summary>
        protected void GridToolbar_OnClick(object sender, RadToolBarEventArgs e)
        {
            try
            {
                //Get selected item/button
                var selectedItem = (RadToolBarButton) e.Item;
                //Do not export photo or object type
                userGrid.MasterTableView.GetColumn("photoColumn").Display = false;
                userGrid.MasterTableView.GetColumn("objectTypeColumn").Display = false;
                //Get export fields
                var exportFields = _appSettings.GetExportFieldList();

                foreach (GridColumn column in userGrid.Columns)
                    if (column.ColumnType == "GridBoundColumn")
                    {
                        //User grid has some bound columns that have hyperlinks; thus in order to export these columns properly, we need to remove the format string
                        ((GridBoundColumn) column).DataFormatString = null;
                        //Hide columns to be excluded from export
                        column.Display = exportFields.Contains(column.UniqueName);
                    }
                //Determine type of export
                switch (selectedItem.CommandArgument)
                {
                    case "Excel":
                        userGrid.MasterTableView.ExportToExcel();
                        break;
                    case "CSV":
                        userGrid.MasterTableView.ExportToCSV();
                        break;
                    case "PDF":
                        userGrid.MasterTableView.ExportToPdf();
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Hides the whole content panel, so any error replaces the page body rather than appearing
        /// beside it. Callers pass either an exception with an empty message or a null exception
        /// with a fixed message.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            var errorMessage = new ErrorMessages();

            lblErrorMessage.Text = errorMessage.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        /// <summary>
        /// Returns an empty string when the row has no displayname data key value; otherwise it
        /// reads the text of the displayname cell.
        /// </summary>
        private string GetDisplayName(GridDataItem item)
        {
            var displayName = "";

            if (item.GetDataKeyValue("displayname") != null) displayName = item["displayname"].Text;

            return displayName;
        }

        /// <summary>
        /// Maps the attribute names configured for the given field type to field definitions from
        /// the directory settings, keeping their order. Attributes with no definition are dropped,
        /// so the grid's column order and first sort field follow the settings file.
        /// </summary>
        private List<Field> GetFieldList(Utility.FieldType fieldType)
        {
            var attributeList = _appSettings.GetFieldList(fieldType);

            var fieldList = new List<Field>();

            foreach (var attribute in attributeList)
            {
                var field = _dirSettings.GetField(attribute);

                if (field != null) fieldList.Add(field);
            }

            return fieldList;
        }
    }
}
