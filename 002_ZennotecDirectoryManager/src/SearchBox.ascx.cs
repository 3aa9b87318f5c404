using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Zennotec.Common;
using Telerik.Web.UI;

namespace Zennotec.DirectoryManager
{
    public partial class SearchBox : UserControl
    {
        // Variables for UI characteristics
        private readonly Zennotec.Common.Utility.Application _application = Zennotec.Common.Utility.Application.DirectoryManager;
        /// <summary>
        /// Loaded fresh on every request in Page_Load, so these are never null in handlers that run
        /// after Page_Load.
        /// </summary>
        private AppSettings _appSettings;
        private DirectorySettings _dirSettings;

        // Variable used to hold Domain Name property value
        private string _domainName;

        // Event handler for DomainDropDownList selectedIndexChanged event
        public event EventHandler DomainDropDownListSelectedIndexChanged;

        // Event handler for SearchValueDropDownList selectedIndexChanged event
        public event EventHandler SearchValueDropDownListSelectedIndexChanged;

        // Event handler for SearchValueComboBox selectedIndexChanged event
        public event RadComboBoxSelectedIndexChangedEventHandler SearchValueComboBoxSelectedIndexChanged;
        
        // Event handler for SearchButton Click event
        public event EventHandler SearchButtonClicked;

        // Event handler for ClearButton Click event
        public event EventHandler ClearButtonClicked;

        // Property to assign value for selected Domain name
        public string DomainName
        {
            // Read only while the domain list is built on first load, so it has to be set before
            // this control's Page_Load runs.
            set { _domainName = value; }
        }

        // Write-only Property for assigning Initial Filter
        public string InitialFilter
        {
            // Held in ViewState so the filter survives postbacks. GetSearchValue and the combo
            // lookup both start their filter with this text.
            set { ViewState["initialFilter"] = value; }
        }

        public string LookupFieldFilter
        {
            set { ViewState["lookupFieldFilter"] = value; }
        }

        public string BaseOu
        {
            set { ViewState["baseOu"] = value; }
        }

        public bool UseGlobalCatalog
        {
            set { ViewState["useGlobalCatalog"] = value; }
        }

        // Currently selected domain
        public string SelectedDomain
        {
            get
            {
                // Domain list values have the form "domain|advancedMode". This returns the part
                // before the pipe and throws if nothing is selected.
                return ddlDomain.SelectedValue.Split('|')[0];
            }
        }

        public bool AdvancedModeDomain
        {
            get
            {
                // Reads the flag after the pipe. If that part is not "True" or "False", Convert
                // throws a FormatException.
                return Convert.ToBoolean(ddlDomain.SelectedValue.Split('|')[1]);
            }
        }

        // Code that runs on page load
        protected void Page_Load(object sender, EventArgs e)
        {
            // Settings are read again on every request, postbacks included, because the fields are
            // not kept across requests.
            _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
            _dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));

            // Lists are built only on the first load. After that, ViewState restores their items
            // and selections.
            if (!Page.IsPostBack)
            {
                // Initialize Domain List
                InitializeDomainList();

                // Initialize SearchField DropDownList
                InitializeSearchField();

                // Initialize SearchValue controls
                InitializeSearchValue();

                // Initialize max results for ComboBox
                cbSearchValue.ItemsPerRequest = Convert.ToInt32(_appSettings.SearchBox.Attribute("maxResults").Value);
                
                // This runs inside the first-load block, so on a postback the button keeps its
                // text through ViewState.
                btnClear.Text = _appSettings.DefaultPage.Attribute("clearButtonText").Value;
            }
        }

        // Method for Getting Search Value
        public string GetSearchValue(out string ouFilter)
        {
            // Set out-param to empty string
            ouFilter = "";

            // Make new string to begin building with query filter
            StringBuilder searchValue = new StringBuilder((string)ViewState["initialFilter"]);

            // Get attribute from SearchField selected value
            string attribute = ddlSearchField.SelectedValue.Split('|')[0];

            // Variable for Search-Value
            string search_value;

            // Only one of the three inputs is visible at a time (set by InitializeSearchValue), so
            // that visibility decides where the value comes from.
            if (cbSearchValue.Visible)
            {
                // Get search value from combo box
                if (cbSearchValue.SelectedValue.Length > 0)
                {
                    // A chosen suggestion is preferred over typed text. For the manager, assistant
                    // and secretary fields it holds a distinguished name, which is escaped below
                    // too.
                    search_value = cbSearchValue.SelectedValue;
                }
                else
                {
                    search_value = cbSearchValue.Text.Trim();
                }

                // Escape wildcards, parentheses and other filter characters
                search_value = EscapeLdapValue(search_value);

                // Compose filter if the search value is not empty
                if (search_value.Length > 0)
                {
                    // The matching rule comes from ViewState["filter"]. The manager, assistant and
                    // secretary fields force "equals", so a distinguished name is matched exactly.
                    searchValue.Append(GenerateSearchString(attribute, search_value));
                }
            }
            else if (ddlSearchValue.Visible)
            {
                // Get search value from drop-list
                search_value = ddlSearchValue.SelectedValue;

                // Compose filter if the search value is not empty
                if (search_value.Length > 0)
                {
                    // determine search filter for drop-down search field
                    if (attribute == "accountstatus")
                    {
                        // Compose account status filter for enabled or disabled user
                        if (search_value == "disabled")
                            searchValue.Append("(userAccountControl:1.2.840.113556.1.4.803:=2)");
                        else
                            searchValue.Append("(!(userAccountControl:1.2.840.113556.1.4.803:=2))");
                    }
                    else if (attribute == "objecttype")
                    {
                        // Build object category filter based on selected drop-down item
                        if (search_value == "contact")
                        {
                            // If the initial filter already holds the contact clause, swapping in
                            // a second copy would duplicate it, so the user clause is only
                            // removed. Either way the result excludes plain user objects.
                            if (searchValue.ToString().Contains("(&(objectCategory=Person)(objectClass=contact))"))
                            {
                                // Contact filter already present - remove the user filter
                                searchValue.Replace("(&(objectCategory=Person)(objectClass=user))", "");
                            }
                            else
                            {
                                // Replace user filter with contact filter
                                searchValue.Replace("(&(objectCategory=Person)(objectClass=user))", "(&(objectCategory=Person)(objectClass=contact))");
                            }
                        }
                        else
                        {
                            // Remove contact filter
                            searchValue.Replace("(&(objectCategory=Person)(objectClass=contact))", "");
                        }
                    }
                    else if (attribute == "searchByOu")
                    {
                        // Add to OU filter but do not include in default filter
                        ouFilter = search_value;
                    }
                    else
                    {
                        // Add standard logic for operators like equals, startsWith, contains
                        searchValue.Append(GenerateSearchString(attribute, EscapeLdapValue(search_value)));
                    }
                }
            }
            else
            {
                // Get search value from text box
                search_value = EscapeLdapValue(txtSearchValue.Text.Trim());

                // Append search filter is the value is valid
                if (search_value.Length > 0)
                {
                    // The "all" option builds an OR of every listed field. Example: with fields cn
                    // and mail under "contains", value "ann" gives (|(cn=*ann*)(mail=*ann*)).
                    if (attribute == "all")
                    {
                        // Create OR search filter for various available fields
                        searchValue.Append("(|");
                        string selected_field;
                        // The "all|all" row itself and the rows that are no directory attribute
                        // (objecttype, accountstatus, searchByOu) are left out.
                        foreach (ListItem item in ddlSearchField.Items)
                        {
                            selected_field = (item.Value.Split('|')[0]);
                            if (selected_field != "all" && selected_field != "objecttype" && selected_field != "accountstatus" && selected_field != "searchByOu")
                                searchValue.Append(GenerateSearchString(selected_field, search_value));
                        }
                        searchValue.Append(")");
                    }
                    else
                    {
                        // Single field search value
                        searchValue.Append(GenerateSearchString(attribute, search_value));
                    }
                }
            }

            // Return built search filter
            return searchValue.ToString();
        }

        // Method for clearing value boxes
        public void ClearValue()
        {
            // Clear value textboxes
            txtSearchValue.Text = "";
            // The combo's selected value is cleared too, as GetSearchValue reads the selected
            // value before the text.
            cbSearchValue.Text = "";
            cbSearchValue.ClearSelection();

            // Reset select field list to "-- Select a Value --"
            if (ddlSearchValue.Visible)
                ddlSearchValue.SelectedIndex = 0;
        }

        // Method for initializing Domian list
        private void InitializeDomainList()
        {
            // Get list of available domains
            RegistryHelper helper = new RegistryHelper(_application);
            // Keys are display names and values are domain names, which go into each item's value
            // together with the advanced-mode flag.
            System.Collections.Specialized.NameValueCollection domain_coll = helper.GetDomainCollection();

            string domain_selected_value;

            // Loop through available domains from the registry
            foreach (string domain_name in domain_coll.AllKeys)
            {
                bool canWrite;
                int objectSecurity;
                bool advancedMode;
                bool domainOk;

                // Only domains this application version accepts are listed. The canWrite and
                // objectSecurity outputs are not used here.
                domainOk = Utility.IsValidVersion(_application, domain_coll[domain_name], out canWrite, out objectSecurity, out advancedMode);

                if (domainOk)
                {
                    // Add list item for each domain
                    domain_selected_value = domain_coll[domain_name] + "|" + advancedMode.ToString();
                    ddlDomain.Items.Add(new ListItem(domain_name, domain_selected_value));

                    // Set default selected domain
                    if (domain_coll[domain_name] == _domainName)
                    {
                        // Only preselects a domain when DomainName was set before load. Otherwise
                        // the first added item stays selected.
                        ddlDomain.SelectedValue = domain_selected_value;
                    }
                }
            }

            // Counts the domains actually listed above.
            if (ddlDomain.Items.Count > 1)
            {
                // Show domain listing if multiple domains support this version
                domainPanel.Visible = true;
            }

        }

        // Method for initializing search field list
        private void InitializeSearchField()
        {
            // Cast to bool on an XAttribute throws if the attribute is missing or its text is not
            // a boolean.
            System.Xml.Linq.XElement searchBox = _appSettings.SearchBox;

            // Show/hide search field list
            ddlSearchField.Visible = (bool)searchBox.Attribute("showFieldList");

            // Build search field DataTable
            ddlSearchField.DataTextField = "text";
            ddlSearchField.DataValueField = "value";
            // Each value is "attribute|type". Other code splits on '|' and reads index 1, so both
            // parts must be present.
            ddlSearchField.DataSource = GetSearchFieldDataSource();
            ddlSearchField.DataBind();
        }

        // Method for initializing searchbox with default values
        private void InitializeSearchValue()
        {
            // Initialize default filter value
            ViewState["filter"] = _appSettings.Filters.Attribute("defaultFilter").Value.ToLower();

            // Initialize values
            string[] val = ddlSearchField.SelectedValue.Split('|');

            // Taken from the selected search field. This assumes the list bound with at least one
            // row, or there is nothing to split.
            string fieldName = val[0];
            string fieldType = val[1];

            // Hide/Show search value inputs
            switch (fieldName)
            {
                // These fields point to other directory objects, so they use the name-suggestion
                // combo box.
                case "manager":
                case "assistant":
                case "secretary":
                    
                    // Show ajax controls
                    cbSearchValue.Visible = true;
                    cbSearchValue.Text = "";
                    cbSearchValue.Focus();
                    cbSearchValue.MarkFirstMatch = true;
                    
                    // Only allow exact match searches
                    ViewState["filter"] = "equals";

                    // Hide other input controls
                    txtSearchValue.Visible = false;
                    ddlSearchValue.Visible = false;

                    break;

                default:

                    // Lookup fields get a drop-down list built from the value list for that field.
                    if (fieldType == Field.Type.Lookup.ToString())
                    {
                        // Show drop-list for select
                        ddlSearchValue.Visible = true;
                        ddlSearchValue.Focus();

                        // Add list items
                        ddlSearchValue.DataTextField = "text";
                        ddlSearchValue.DataValueField = "value";
                        ddlSearchValue.DataSource = GetValueList(fieldName);
                        ddlSearchValue.DataBind();
                        // Index 0 is the blank row added by GetValueList, so this preselects the
                        // first real value. It throws if the list has no values.
                        ddlSearchValue.SelectedIndex = 1;

                        // Hide other input controls
                        txtSearchValue.Visible = false;
                        cbSearchValue.Visible = false;
                    }
                    else
                    {
                        // Show textbox input
                        txtSearchValue.Visible = true;
                        txtSearchValue.Text = "";
                        txtSearchValue.Focus();

                        // Hide other input controls
                        cbSearchValue.Visible = false;
                        ddlSearchValue.Visible = false;
                    }

                    break;
            }
        }

        // Method for populatiing search field drop-down list
        private DataTable GetSearchFieldDataSource()
        {
            DataTable search_field_ds = new DataTable();

            search_field_ds.Columns.Add(new DataColumn("text", typeof(string)));
            search_field_ds.Columns.Add(new DataColumn("value", typeof(string)));

            DataRow new_field;
            System.Xml.Linq.XElement searchBox = _appSettings.SearchBox;

            // Add "all" option (if applicable)
            if ((bool)searchBox.Attribute("includeAllOption"))
            {
                new_field = search_field_ds.NewRow();
                new_field["text"] = searchBox.Attribute("allOptionText").Value;
                // The "all" option is added before the real fields, so when it is enabled it
                // becomes the default selected field.
                new_field["value"] = "all|all";
                search_field_ds.Rows.Add(new_field);
            }

            // Add list items
            Field field;
            List<string> fieldList = _appSettings.GetFieldList(Utility.FieldType.SearchFields);
            foreach (string name in fieldList)
            {
                field = _dirSettings.GetField(name);
                // Names in the app settings that have no matching directory field are skipped
                // silently.
                if (field != null)
                {
                    // Add search fields
                    new_field = search_field_ds.NewRow();
                    new_field["text"] = field.Label;
                    new_field["value"] = field.Attribute + "|" + field.InternalType.ToString();
                    search_field_ds.Rows.Add(new_field);
                }
            }

            // Add object type field (if enabled)
            if (Utility.IsTrue(_appSettings.ObjectType.Attribute(Utility.FieldType.SearchFields.ToString()).Value))
            {
                new_field = search_field_ds.NewRow();
                new_field["text"] = _appSettings.ObjectType.Attribute("text").Value;
                new_field["value"] = "objecttype|" + Field.Type.Lookup.ToString();
                search_field_ds.Rows.Add(new_field);
            }

            // Add account status field (if enabled)
            if (Utility.IsTrue(_appSettings.AccountStatus.Attribute(Utility.FieldType.SearchFields.ToString()).Value))
            {
                new_field = search_field_ds.NewRow();
                new_field["text"] = _appSettings.AccountStatus.Attribute("text").Value;
                new_field["value"] = "accountstatus|" + Field.Type.Lookup.ToString();
                search_field_ds.Rows.Add(new_field);
            }

            // Add search by OU field (if enabled)
            if (Utility.IsTrue(_appSettings.SearchByOu.Attribute("enabled").Value))
            {
                new_field = search_field_ds.NewRow();
                new_field["text"] = _appSettings.SearchByOu.Attribute("text").Value;
                new_field["value"] = "searchByOu|" + Field.Type.Lookup.ToString();
                search_field_ds.Rows.Add(new_field);
            }

            // Return data-source
            return search_field_ds;
        }

        // Method for populating search value drop-down list
        private DataTable GetValueList(string field)
        {
            // Create new value list table
            DataTable value_list_ds = new DataTable();

            // Add columns to table
            value_list_ds.Columns.Add(new DataColumn("text", typeof(string)));
            value_list_ds.Columns.Add(new DataColumn("value", typeof(string)));

            // Add default blank row
            DataRow new_value = value_list_ds.NewRow();
            // Blank first row. ClearValue resets to it, and GetSearchValue treats its empty value
            // as no filter.
            new_value["text"] = "";
            new_value["value"] = "";
            value_list_ds.Rows.Add(new_value);


            // Get raw values list from settings file
            Dictionary<string, string> valueList;
            // Object type and account status values come from app settings, OU choices from the OU
            // list, and everything else from the directory attribute's value list.
            if (field == "objecttype" || field == "accountstatus")
            {
                valueList = _appSettings.GetValueList(field);
            }
            else if (field == "searchByOu")
            {
                valueList = _appSettings.GetOuList();
            }
            else
            {
                valueList = _dirSettings.GetValueListByAttribute(field);
            }

            // Add row for each value in list
            foreach (KeyValuePair<string, string> item in valueList)
            {
                new_value = value_list_ds.NewRow();
                // The key is what gets searched and the value is what the user sees.
                new_value["value"] = item.Key;
                new_value["text"] = item.Value;
                value_list_ds.Rows.Add(new_value);
            }

            // return table 
            return value_list_ds;
        }

        // Method for building search string
        private StringBuilder GenerateSearchString(string field, string value)
        {
            StringBuilder searchString = new StringBuilder();

            // Compose search filter (matching rule)
            switch ((string)ViewState["filter"])
            {
                case "contains":
                    // Example: cn and ann give (cn=*ann*).
                    searchString.Append("(" + field + "=*" + value + "*)");
                    break;

                case "equals":
                    searchString.Append("(" + field + "=" + value + ")");
                    break;

                default:   // starts with
                    // Example: cn and ann give (cn=ann*).
                    searchString.Append("(" + field + "=" + value + "*)");
                    break;
            }

            return searchString;
        }

        // Escapes characters with special meaning in an LDAP search filter
        private static string EscapeLdapValue(string value)
        {
            // Null becomes an empty string, so callers can always check Length safely.
            if (string.IsNullOrEmpty(value))
                return value ?? "";

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        // The backslash is handled as its own case, so the escapes added for the
                        // other characters are not escaped again.
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        // Method for handling DomainDropDownList SelectedIndexChanged event
        protected void DomainDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Validate event handler exists
            if (DomainDropDownListSelectedIndexChanged != null)
            {
                // Raise event to container
                DomainDropDownListSelectedIndexChanged(this, new EventArgs());
            }
            else
            {
                // Every raised event needs a subscriber in the host page. A missing one shows up
                // as a failure on the first use, not as a silent no-op.
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }

        // Method for handling SearchFieldDropDownList SelectedIndexChanged event
        protected void SearchFieldDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Initialize search field UI control visibility
            InitializeSearchValue();
        }

        // Method for handling SearchValueDropDownList SelectedIndexChanged event
        protected void SearchValueDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Validate event handler exists
            if (SearchValueDropDownListSelectedIndexChanged != null)
            {
                // Raise event to container
                SearchValueDropDownListSelectedIndexChanged(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }

        // Method for handling SearchValueComboBox SelectedIndexChanged event
        protected void SearchValueComboBox_SelectedIndexChanged(object o, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            // Validate event handler exists
            if (SearchValueComboBoxSelectedIndexChanged != null)
            {
                // The new args carry the combo's current text and value as both old and new, not
                // the original event's values.
                SearchValueComboBoxSelectedIndexChanged(this, new RadComboBoxSelectedIndexChangedEventArgs(cbSearchValue.Text, cbSearchValue.Text, cbSearchValue.SelectedValue, cbSearchValue.SelectedValue));
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }

        // Method for handling SearchButton Click event
        protected void SearchButton_Click(object sender, EventArgs e)
        {
            // Validate event handler exists
            if (SearchButtonClicked != null)
            {
                // Raise event to container
                SearchButtonClicked(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }

        // Method for handling btnClear Click event
        protected void ClearButton_Click(object sender, EventArgs e)
        {
            // Validate event handler exists
            if (ClearButtonClicked != null)
            {
                // Raise event to container
                ClearButtonClicked(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }

        /// <summary>
        /// Fills the combo with name suggestions as the user types, capped at ItemsPerRequest
        /// results. Empty text returns no items.
        /// </summary>
        protected void SearchValueComboBox_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
        {
            if (e.Text.Length > 0)
            {
                string fieldName = ddlSearchField.SelectedValue.Split('|')[0];
                // Uses the domain part of "domain|advancedMode", the same as SelectedDomain.
                ADUserList list = new ADUserList(_application, ddlDomain.SelectedValue.Split('|')[0], cbSearchValue.ItemsPerRequest);
                string filter;
                switch (fieldName)
                {
                    case "manager":
                    case "assistant":
                    case "secretary":
                        // lookup fields can reference various object types, so apply filter directly
                        filter = (string)ViewState["lookupFieldFilter"];
                        // Example: with the typed text "Sm", the clause (displayname=Sm*) is
                        // appended to the lookup filter.
                        filter = filter + "(displayname=" + EscapeLdapValue(e.Text) + "*)";
                        cbSearchValue.DataSource = list.GetSearchBoxDataSource(filter, (bool)ViewState["useGlobalCatalog"]);
                        cbSearchValue.DataTextField = "primaryField";
                        // Suggestions for manager, assistant and secretary return the
                        // distinguished name, which GetSearchValue then uses as the selected
                        // value.
                        cbSearchValue.DataValueField = "distinguishedname";
                        break;

                    default:
                        filter = (string)ViewState["initialFilter"];
                        filter = filter + "(" + fieldName + "=" + EscapeLdapValue(e.Text) + "*)";
                        cbSearchValue.DataSource = list.GetSearchBoxDataSource(filter, fieldName, (string)ViewState["baseOu"]);
                        cbSearchValue.DataTextField = "primaryField";
                        // Other fields use the display text as the value, so a chosen item is
                        // searched by that text.
                        cbSearchValue.DataValueField = "primaryField";
                        break;
                }
                cbSearchValue.DataBind();
            }
        }
    }
}
