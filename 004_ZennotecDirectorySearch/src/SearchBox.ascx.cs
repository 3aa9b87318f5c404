/*
 * Builds the LDAP filter text for a directory search from one of three value inputs, and relays
 * its buttons and lists to the containing page as events. On the first request, Page_Load binds
 * the field list from the XML settings. InitializeSearchValue then picks which input is visible: a
 * text box, a fixed value list, or an auto-complete combo box for manager, assistant and secretary
 * lookups. The container must set the view-state properties before they are read. GetSearchValue
 * then appends clauses to InitialFilter according to the chosen field and the match mode kept in
 * view state. Typed values reach a filter only through EscapeFilterValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using Telerik.Web.UI;

using Zennotec.Common;


namespace Zennotec.DirectorySearch
{
	public partial class SearchBox : System.Web.UI.UserControl
	{
		/// <summary>
		/// Both settings objects are reloaded from their XML files on every request, including
		/// postbacks.
		/// </summary>
		private AppSettings _appSettings = null;
		private DirectorySettings _dirSettings = null;

		private readonly Utility.Application _application = Utility.Application.DirSearch;

		public event EventHandler DomainDropDownListSelectedIndexChanged;
		public event EventHandler SearchValueDropDownListSelectedIndexChanged;
		public event RadComboBoxSelectedIndexChangedEventHandler SearchValueComboBoxSelectedIndexChanged;
		public event EventHandler SearchButtonClicked;
		public event EventHandler ClearButtonClicked;


        /// <summary>
        /// These setters have no getters; the values live in view state so they survive postbacks,
        /// and ItemsRequested and GetSearchValue read them back by key.
        /// </summary>
        public string DomainName
        {
            set { ViewState["domainName"] = value; }
        }


        public string InitialFilter
        {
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


        /// <summary>
        /// This value is unboxed with a bool cast in the lookup-field branch of ItemsRequested, so
        /// it must be set before a manager, assistant or secretary lookup runs.
        /// </summary>
        public bool UseGlobalCatalog
        {
            set { ViewState["useGlobalCatalog"] = value; }
        }


        #region Page Events

        protected void Page_Load(Object sender, EventArgs e)
        {
            _appSettings = new Zennotec.Common.AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));

            _dirSettings = new Zennotec.Common.DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));

            if (!Page.IsPostBack)
            {
                InitializeSearchField();
                InitializeSearchValue();

                // The combo box fetches at most this many matches per request, and the same number
                // caps the ADUserList query in ItemsRequested.
                cbSearchValue.ItemsPerRequest = Convert.ToInt32(_appSettings.SearchBox.Attribute("maxResults").Value);
                btnClear.Text = _appSettings.DefaultPage.Attribute("clearButtonText").Value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns InitialFilter followed by the clauses for the current input, with no outer
        /// operator added; for an OU choice it returns the OU through ouFilter, which is otherwise
        /// empty.
        /// </summary>
        public string GetSearchValue(out string ouFilter)
        {
            ouFilter = "";

            var searchString = new StringBuilder((string)ViewState["initialFilter"]);
            // Field list values have the form attribute|type, so only the part before '|' names
            // the LDAP attribute.
            string field = ddlSearchField.SelectedValue.Split('|')[0];
            string value;

            if (cbSearchValue.Visible)
            {
                // A picked suggestion supplies its value (a distinguished name for lookup fields);
                // otherwise the typed text is used.
                if (cbSearchValue.SelectedValue.Length > 0)
                {
                    value = cbSearchValue.SelectedValue;
                }
                else
                {
                    value = cbSearchValue.Text.Trim();
                }

                /// Strip out invalid characters
                value = value.Replace("*", "").Replace("(", "").Replace(")", "");

                // After *, ( and ) are removed, an input made only of those characters is empty
                // and adds no clause.
                if (value.Length > 0)
                {
                    searchString.Append(GenerateSearchString(field, value));
                }
            }
            else if (ddlSearchValue.Visible)
            {
                value = ddlSearchValue.SelectedValue;

                if (value.Length > 0)
                {
                    // The extensible match on userAccountControl tests whether flag 2 is set, so
                    // "disabled" selects accounts that have it and any other value selects those
                    // without it.
                    if (field == "accountstatus")
                    {
                        if (value == "disabled")
                        {
                            searchString.Append("(userAccountControl:1.2.840.113556.1.4.803:=2)");
                        }
                        else
                        {
                            searchString.Append("(!(userAccountControl:1.2.840.113556.1.4.803:=2))");
                        }
                    }
                    else if (field == "objecttype")
                    {
                        // Object type edits the initial filter instead of appending to it. For
                        // "contact", if a contact clause already exists the user clause is
                        // removed; otherwise the user clause is turned into a contact clause. Any
                        // other value removes the contact clause. With user clause U and contact
                        // clause C, an initial "(|UC)" becomes "(|C)" for contact and "(|U)"
                        // otherwise.
                        if (value == "contact")
                        {
                            if (searchString.ToString().Contains("(&(objectCategory=Person)(objectClass=contact))"))
                            {
                                searchString.Replace("(&(objectCategory=Person)(objectClass=user))", "");
                            }
                            else
                            {
                                searchString.Replace("(&(objectCategory=Person)(objectClass=user))", "(&(objectCategory=Person)(objectClass=contact))");
                            }
                        }
                        else
                        {
                            searchString.Replace("(&(objectCategory=Person)(objectClass=contact))", "");
                        }
                    }
                    else if (field == "searchByOu")
                    {
                        // The OU choice adds no clause; the caller receives it through ouFilter.
                        ouFilter = value;
                    }
                    else
                    {
                        searchString.Append(GenerateSearchString(field, value));
                    }
                }
            }
            else
            {
                value = txtSearchValue.Text.Trim();

                if (value.Length > 0)
                {
                    // For the all option, each field-list entry contributes a clause and the
                    // clauses are OR-ed, e.g. "(|(cn=ab*)(sn=ab*))" under the starts-with mode.
                    if (field == "all")
                    {
                        searchString.Append("(|");

                        foreach (ListItem item in ddlSearchField.Items)
                        {
                            string searchField = item.Value.Split('|')[0];
                            searchString.Append(GenerateSearchString(searchField, value));
                        }

                        searchString.Append(")");
                    }
                    else
                    {
                        searchString.Append(GenerateSearchString(field, value));
                    }
                }
            }

            return searchString.ToString();
        }


        /// <summary>
        /// Resets the typed inputs; the value list goes back to its first row, which GetValueList
        /// makes blank.
        /// </summary>
        public void ClearValue()
        {
            txtSearchValue.Text = "";
            cbSearchValue.Text = "";

            if (ddlSearchValue.Visible)
            {
                ddlSearchValue.SelectedIndex = 0;
            }
        }


        #endregion

        #region Private Methods

        private void InitializeSearchField()
        {
            var searchBoxSettings = _appSettings.SearchBox;

            // The attribute is converted with an explicit bool cast, so the setting must hold a
            // value that this conversion accepts.
            ddlSearchField.Visible = (bool)searchBoxSettings.Attribute("showFieldList");
            ddlSearchField.DataTextField = "text";
            ddlSearchField.DataValueField = "value";
            ddlSearchField.DataSource = GetSearchFieldDataSource();
            ddlSearchField.DataBind();
        }

        private void InitializeSearchValue()
        {
            // The match mode is reset from the default on each field change, so the equals mode
            // forced for lookup fields does not carry over to other fields.
            ViewState["filter"] = _appSettings.Filters.Attribute("defaultFilter").Value.ToLower();

            // Every value bound by GetSearchFieldDataSource contains '|', so data[1] exists;
            // "all|all" gives type "all", which takes the text-box path.
            string[] data = ddlSearchField.SelectedValue.Split('|');
            string field = data[0];
            string type = data[1];

            /// Lookup Field search will be an "equals" search.
            switch (field)
			{
                case "manager":
                case "assistant":
                case "secretary":
                    cbSearchValue.Visible = true;
                    cbSearchValue.Text = "";
                    cbSearchValue.Focus();
                    cbSearchValue.MarkFirstMatch = true;
                    ViewState["filter"] = "equals";
                
                    txtSearchValue.Visible = false;
                    ddlSearchValue.Visible = false;
                    break;
                
                default:
                    // Combo-box typed fields, including the OU option, get a fixed list with a
                    // blank first row from GetValueList.
                    if (type == Zennotec.Common.Field.Type.combobox.ToString())
                    {
                        ddlSearchValue.Visible = true;
                        ddlSearchValue.Focus();
                        ddlSearchValue.DataTextField = "text";
                        ddlSearchValue.DataValueField = "value";
                        ddlSearchValue.DataSource = GetValueList(field);
                        ddlSearchValue.DataBind();

                        ddlSearchValue.SelectedIndex = 1; /// Select the item after blank.  This avoids triggering a search when clear button is clicked.

                        txtSearchValue.Visible = false;
                        cbSearchValue.Visible = false;
                    }
                    else
                    {
                        txtSearchValue.Visible = true;
                        txtSearchValue.Text = "";
                        txtSearchValue.Focus();

                        cbSearchValue.Visible = false;
                        ddlSearchValue.Visible = false;
                    }
                    
                    break;
			}
        }


        /// <summary>
        /// Rows are built in a fixed order: the optional all entry, then each search-index field
        /// that DirectorySettings knows, then the optional OU entry; names it does not know are
        /// skipped.
        /// </summary>
        private DataTable GetSearchFieldDataSource()
        {
            var dt = new DataTable();
            dt.Columns.Add(new DataColumn("text", typeof(string)));
            dt.Columns.Add(new DataColumn("value", typeof(string)));

            DataRow newRow;

            var searchBoxSettings = _appSettings.SearchBox;

            if ((bool)searchBoxSettings.Attribute("includeAllOption"))
            {
                newRow = dt.NewRow();
                newRow["text"] = searchBoxSettings.Attribute("allOptionText").Value;
                newRow["value"] = "all|all";
                dt.Rows.Add(newRow);
            }

            Field field;
            var list = _appSettings.GetFieldList(Utility.FieldType.SearchIndex);

            foreach (string searchField in list)
            {
                field = _dirSettings.GetField(searchField);

                if (field != null)
                {
                    newRow = dt.NewRow();
                    newRow["text"] = field.Label;
                    // The stored type lets InitializeSearchValue pick the input control when this
                    // field is chosen.
                    newRow["value"] = field.Attribute + "|" + field.InternalType;
                    dt.Rows.Add(newRow);
                }
            }

            if (Utility.IsTrue(_appSettings.SearchByOu.Attribute("enabled").Value))
            {
                newRow = dt.NewRow();
                newRow["text"] = _appSettings.SearchByOu.Attribute("text").Value;
                newRow["value"] = "searchByOu|" + Field.Type.combobox.ToString();
                dt.Rows.Add(newRow);
            }

            return dt;
        }


        private DataTable GetValueList(string field)
        {
            var dt = new DataTable();
            dt.Columns.Add(new DataColumn("text", typeof(string)));
            dt.Columns.Add(new DataColumn("value", typeof(string)));

            // The blank first row lets ClearValue leave the list without a value, which
            // GetSearchValue treats as adding no clause.
            DataRow newRow = dt.NewRow();
            newRow["text"] = "";
            newRow["value"] = "";
            dt.Rows.Add(newRow);

            Dictionary<string, string> valueList;

            // Object type and account status lists come from AppSettings, the OU list from its own
            // setting, and every other field from DirectorySettings by attribute.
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


            foreach (var value in valueList)
            {
                newRow = dt.NewRow();
                // Dictionary keys become the submitted values and dictionary values the shown
                // text.
                newRow["value"] = value.Key;
                newRow["text"] = value.Value;
                dt.Rows.Add(newRow);
            }

            return dt;
        }


        /// <summary>
        /// The match mode from view state shapes the clause: for field cn and value ab, contains
        /// gives "(cn=*ab*)", equals gives "(cn=ab)", and any other mode gives the starts-with form
        /// "(cn=ab*)".
        /// </summary>
        private StringBuilder GenerateSearchString(string field, string value)
        {
            var searchString = new StringBuilder();

            value = EscapeFilterValue(value);
            
            switch ((string)ViewState["filter"])
            {
                case "contains":
                    searchString.Append("(" + field + "=*" + value + "*)");
                    break;
                
                case "equals":
                    searchString.Append("(" + field + "=" + value + ")");
                    break;
                
                default:  /// Starts With
                    searchString.Append("(" + field + "=" + value + "*)");
                    break;
            }

            return searchString;
        }


        /// <summary>
        /// Applies LDAP filter escaping to backslash, *, (, ) and NUL so these characters match
        /// literally, e.g. "a*b" becomes "a\2ab"; null is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            var escaped = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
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


        #endregion

        #region Protected Methods

        /// <summary>
        /// Each relay handler throws when the container has not subscribed, so every event this
        /// control raises needs a handler.
        /// </summary>
        protected void DomainDropDownList_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (DomainDropDownListSelectedIndexChanged != null)
            {
                DomainDropDownListSelectedIndexChanged(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }


        /// <summary>
        /// Handled inside the control: switching the field rebuilds the value input and resets the
        /// match mode.
        /// </summary>
        protected void SearchFieldDropDownList_SelectedIndexChanged(Object sender, EventArgs e)
        {
            InitializeSearchValue();
        }


        protected void SearchValueDropDownList_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (SearchValueDropDownListSelectedIndexChanged != null)
            {
                SearchValueDropDownListSelectedIndexChanged(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }


        protected void SearchValueComboBox_SelectedIndexChanged(Object o, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            if (SearchValueComboBoxSelectedIndexChanged != null)
            {
                // The forwarded arguments carry the combo box's current text and selected value as
                // both the old and new values, not the values from the original event.
                SearchValueComboBoxSelectedIndexChanged(this, new RadComboBoxSelectedIndexChangedEventArgs(cbSearchValue.Text, cbSearchValue.Text, cbSearchValue.SelectedValue, cbSearchValue.SelectedValue));
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }


        protected void SearchButton_Click(Object sender, EventArgs e)
        {
            /// Raise SearchButtonClicked Event
            if (SearchButtonClicked != null)
            {
                SearchButtonClicked(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }


        protected void ClearButton_Click(Object sender, EventArgs e)
        {
            /// Raise ClearButtonClicked Event
            if (ClearButtonClicked != null)
            {
                ClearButtonClicked(this, new EventArgs());
            }
            else
            {
                throw new Exception("Missing Event Handler registration in container class InitializeComponent()");
            }
        }


        protected void SearchValueComboBox_ItemsRequested(Object o, RadComboBoxItemsRequestedEventArgs e)
        {
            // Empty typed text runs no query.
            if (e.Text.Length > 0)
            {
                string field = ddlSearchField.SelectedValue.Split('|')[0];
                var users = new ADUserList(_application, (string)ViewState["domainName"], cbSearchValue.ItemsPerRequest);

                string searchString;

                switch (field)
                {
                    case "manager":
                    case "assistant":
                    case "secretary":
                        // Lookup fields search by display-name prefix under LookupFieldFilter, and
                        // each suggestion's value is its distinguished name, which GetSearchValue
                        // later uses in an equals clause.
                        searchString = (string)ViewState["lookupFieldFilter"];
                        searchString += "(displayname=" + EscapeFilterValue(e.Text) + "*)";
                        cbSearchValue.DataSource = users.GetSearchBoxDataSource(searchString, (bool)ViewState["useGlobalCatalog"]);
                        cbSearchValue.DataTextField = "primaryField";
                        cbSearchValue.DataValueField = "distinguishedname";
                        break;

                    default:
                        // Other fields search the chosen attribute by prefix within BaseOu, and
                        // each suggestion's shown text is also its value.
                        searchString = (string)ViewState["initialFilter"];
                        searchString += "(" + field + "=" + EscapeFilterValue(e.Text) + "*)";
                        cbSearchValue.DataSource = users.GetSearchBoxDataSource(searchString, field, (string)ViewState["baseOu"]);
                        cbSearchValue.DataTextField = "primaryField";
                        cbSearchValue.DataValueField = "primaryField";
                        break;
                }

                cbSearchValue.DataBind();
            }
        }

        #endregion
    }
}
