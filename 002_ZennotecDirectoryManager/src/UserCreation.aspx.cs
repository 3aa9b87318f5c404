/*
 * A multi-step ASP.NET wizard that creates an Active Directory user or contact from an XML
 * template. Page_Load reloads the settings files on every request. On the first request it
 * decrypts the query string into Session and ViewState, loads and checks the template against the
 * directory, and builds the field controls. Postbacks rebuild the same dynamic controls from field
 * lists cached in Session, so posted values and events still reach them. Button handlers move
 * through the general fields, then the generated fields, then the password step (users only), then
 * the review. Create writes the directory object, adds groups, notifies, logs and runs a
 * PowerShell script. Subset and address-set dropdowns cascade through AutoPostBack handlers that
 * are also registered with the AJAX manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Linq;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.IO;
using System.Data;
using System.Threading;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    public partial class UserCreation : System.Web.UI.Page
    {
        /// <summary>
        /// Key that Utility uses both to decrypt the incoming query string in InitializeVariables
        /// and to encrypt the URLs built by the Edit and Add handlers. Both directions use this one
        /// value, so changing it affects both.
        /// </summary>
        private const string _qsKey = "QUERY_STRING_KEY_PLACEHOLDER";
        /// <summary>
        /// Passed to every helper (ErrorMessages, ADHelper, ADUser, ADGroup, PowerShellHelper, and
        /// others) to identify this application.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;
        /// <summary>
        /// The settings fields are plain instance fields, so they are lost between requests;
        /// Page_Load fills them again on every request, postbacks included.
        /// </summary>
        private AppSettings _appSettings;
        private DirectorySettings _dirSettings;
        private SubsetSettings _subsetSettings;
        private AddressSettings _addrSettings;
        /// <summary>
        /// Loaded from the file named by ViewState["template"], which always goes through
        /// GetTemplatePath. On the first load this happens only after File.Exists succeeds.
        /// </summary>
        private UserCreationTemplate _userCreationTemplate;
        /// <summary>
        /// The UserCreation element of the advanced-mode settings. It supplies the button captions,
        /// panel headers, messages, and the emailNotification and powerShell elements.
        /// </summary>
        private XElement _userCreation;
        /// <summary>
        /// Set by InitializeFields when it builds the manager field, then read by
        /// SetDefaultManager. That call must therefore come after InitializeFields(generalFields);
        /// an empty string means no default manager.
        /// </summary>
        private string _defaultManager = "";

        /// <summary>
        /// Kept in ViewState because InitializePage runs only on the first load. An unset value
        /// reads back as an empty string.
        /// </summary>
        protected string pageTitle
        {
            get { return (string)this.ViewState["pageTitle"] ?? ""; }
            set { this.ViewState["pageTitle"] = value; }
        }

        /// <summary>
        /// App-relative paths; each is resolved with Server.MapPath when it is used.
        /// </summary>
        private const string _logFileFolder = "~/Logs/";
        private const string _templatesFolder = "~/AdvancedMode/UserCreationTemplates/";
        private const string _emailFolder = "~/AdvancedMode/EmailTemplates/";
        private const string _userCreationScript = "~/AdvancedMode/PowerShell/UserCreation.ps1";

        /// <summary>
        /// On the first load, the order of the calls matters: each step reads Session or ViewState
        /// entries written by an earlier one. Postbacks only rebuild the dynamic controls and their
        /// event wiring.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // These files are read again on every request, because none of the objects built
                // from them is kept between requests.
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));
                _subsetSettings = new SubsetSettings(Server.MapPath("~/Settings/SubsetSettings.xml"));
                _addrSettings = new AddressSettings(Server.MapPath("~/Settings/AddressSettings.xml"));
                AdvancedModeSettings advModeSettings = new AdvancedModeSettings(Server.MapPath("~/AdvancedMode/Settings/AdvancedModeSettings.xml"));
                _userCreation = advModeSettings.UserCreation;

                if (!Page.IsPostBack)
                {
                    // Must run first. It puts domainName in Session and template plus the
                    // permission flags in ViewState, and everything below reads them. A URL
                    // without a query string redirects to Default.aspx.
                    InitializeVariables();

                    string userCreationTemplate = GetTemplatePath((string)this.ViewState["template"]);
                    if (File.Exists(userCreationTemplate))
                    {
                        _userCreationTemplate = new UserCreationTemplate(userCreationTemplate);
                        // Must precede ValidTemplate: it sets ViewState["objectType"], which
                        // GetMissingFields reads, and makes btnGeneralFields visible so
                        // ValidTemplate can hide it on failure.
                        InitializePage();

                        // Besides returning a result, ValidTemplate stores the formatted OU in
                        // ViewState["ou"] and the generated field list in
                        // Session["generatedFields"]. Both are needed by the steps below, so those
                        // steps run only when it passes.
                        if (this.ValidTemplate())
                        {
                            InitializeFields(generalFields);
                            // Needs the manager LookupField created by the InitializeFields call
                            // above.
                            SetDefaultManager();
                            // The generated panel reads Session["generatedFields"], which was
                            // written by GetMissingFields during ValidTemplate.
                            InitializeFields(generatedFields);
                            // Subset and address-set wiring look up controls inside generalFields,
                            // so those controls must already exist.
                            InitializeSubset();
                            InitializeAddressSet();
                            // Applies the phone-number regex that matches the country field's
                            // default value.
                            SetCountryPhoneValidation();
                            // Relies on InitializeSubset having stored Session["subsetList"] and
                            // loaded the parent data sources.
                            PopulateSubset();
                            // Builds Session["accountFields"], which InitializeReviewPanel needs
                            // on the next line.
                            CreateAccountFields();
                            InitializeReviewPanel();
                            AddAjaxSettings();
                        }
                    }
                    else
                    {
                        ErrorMessages em = new ErrorMessages(_application);
                        throw new Exception(em.GetUserCreationTemplateNotFoundErrorMessage(userCreationTemplate));
                    }

                }
                else
                {
                    // On postback the template is reloaded from the name in ViewState without the
                    // File.Exists check. A file removed since the first load therefore surfaces
                    // through the catch below.
                    _userCreationTemplate = new UserCreationTemplate(GetTemplatePath((string)this.ViewState["template"]));
                    // Dynamic controls must be recreated with the same IDs on every postback.
                    // Otherwise ASP.NET cannot restore their posted values or raise their change
                    // events.
                    InitializeFields(generalFields);
                    InitializeSubset();
                    InitializeAddressSet();
                    InitializeFields(generatedFields);
                    InitializeReviewPanel();
                    AddAjaxSettings();
                }
            }
            catch (Exception ex)
            {
                // Any failure replaces the whole content panel with the error panel.
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Resolves a template name to a full path and only accepts paths inside the templates
        /// folder; anything outside is reported as a template that was not found. A null name
        /// resolves to the folder itself, which passes the prefix check but then fails File.Exists
        /// on the first load.
        /// </summary>
        private string GetTemplatePath(string templateName)
        {
            string templatesFolder = Path.GetFullPath(Server.MapPath(_templatesFolder));
            // The trailing separator keeps the prefix test exact. Without it, a sibling folder
            // such as "...UserCreationTemplatesOld\a.xml" would also start with
            // "...UserCreationTemplates".
            if (!templatesFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                templatesFolder += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses ".." segments before the check, so
            // "..\..\Settings\AppSettings.xml" resolves outside the folder and is rejected. A
            // rooted name makes Path.Combine return that name alone, and it is then rejected the
            // same way.
            string templatePath = Path.GetFullPath(Path.Combine(templatesFolder, templateName ?? string.Empty));
            // OrdinalIgnoreCase matches the case-insensitive handling of Windows file system
            // paths.
            if (!templatePath.StartsWith(templatesFolder, StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessages em = new ErrorMessages(_application);
                throw new Exception(em.GetUserCreationTemplateNotFoundErrorMessage(templatePath));
            }

            return templatePath;
        }

        /// <summary>
        /// Treats everything after the first '?' of the raw URL as one encrypted token. Once
        /// decrypted, it is a list of key=value pairs joined by '&amp;'.
        /// </summary>
        private void InitializeVariables()
        {
            // decrypt the query string passed in and populate the field values
            string[] urlParts = this.Request.RawUrl.Split('?');
            string encryptedString = urlParts.Length > 1 ? urlParts[1] : string.Empty;
            if (encryptedString.Length > 0)
            {
                string decryptedString = Utility.GetDecryptedString(encryptedString, _qsKey);
                // Each pair is split on '='. A value is cut at its first '=', and a pair without
                // '=' throws at pair[1], which Page_Load shows as an error. This is why the Edit
                // and Add handlers URL-encode values that can contain '=' or '&'.
                string[] queryStrings = decryptedString.Split('&');
                foreach (string qs in queryStrings)
                {
                    string[] pair = qs.Split('=');
                    string key = pair[0];
                    string val = pair[1];

                    switch (key)
                    {
                        case "domainName":
                            // domainName goes into Session because every directory helper and the
                            // Edit and Add handlers read it from there.
                            this.Session[key] = val;
                            break;
                        case "loggedInUserName":
                            // Decoded here because the Edit and Add handlers URL-encode this value
                            // before encrypting it.
                            this.ViewState[key] = Server.UrlDecode(val);
                            break;
                        default:
                            // Every other key (template, userInfo, passwordMgmt and so on) is kept
                            // raw in ViewState, so it lives only for this page's postbacks. The
                            // Edit and Add handlers forward these keys unchanged.
                            this.ViewState[key] = val;
                            break;
                    }
                }
            }
            else
            {
                this.Response.Redirect("Default.aspx");
            }
        }

        /// <summary>
        /// Runs once on the first load. It sets the page title and object type, enables the
        /// password field for users, and combines the configured captions with the markup texts of
        /// the buttons and panels.
        /// </summary>
        private void InitializePage()
        {
            XElement template = _userCreationTemplate.Template;

            pageTitle = template.Attribute("name").Value;

            // Only a template whose objectType matches "user" through Utility.IsEqual yields a
            // user; every other value becomes "contact". CreateObject later uses this ViewState
            // value as the directory class name.
            if (Utility.IsEqual(template.Attribute("objectType").Value, "user"))
            {
                this.ViewState["objectType"] = "user";
                passwordField.Enabled = true;
            }
            else
            {
                this.ViewState["objectType"] = "contact";
            }

            btnGeneralFields.Visible = true;

            string nextButtonText = _userCreation.Attribute("nextButtonText").Value;
            // The next-button caption is placed before the existing button text, while the other
            // captions are appended. Button Text persists in ViewState, so calling this method
            // twice on one page would double the captions.
            btnGeneralFields.Text = nextButtonText + btnGeneralFields.Text;
            btnGeneratedFields.Text = nextButtonText + btnGeneratedFields.Text;
            btnSetPassword.Text = nextButtonText + btnSetPassword.Text;
            btnBack.Text += _userCreation.Attribute("backButtonText").Value;
            btnCreate.Text += _userCreation.Attribute("createButtonText").Value;
            btnPrint.InnerHtml += _userCreation.Attribute("printButtonText").Value;
            btnEdit.Text += _userCreation.Attribute("editButtonText").Value;
            btnAdd.Text += _userCreation.Attribute("addButtonText").Value;
            btnClose.InnerHtml += _appSettings.UserInfoTab.Attribute("closeButtonText").Value;
            // The header of both validation summaries is the error icon markup followed by the
            // configured header text.
            string errorIcon = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;
            generalFieldValidation.HeaderText = errorIcon;
            generatedFieldValidation.HeaderText = errorIcon;
            // Stored so that the postback-time field setup can still build "Label + required
            // message" without InitializePage.
            this.ViewState["requiredErrorMessage"] = _appSettings.RequiredFieldErrorMessage;

            generalFields.GroupingText = _userCreation.Attribute("fieldPanelHeaderText").Value;
            generatedFields.GroupingText = _userCreation.Attribute("generatedFieldPanelHeaderText").Value;
            passwordPanel.GroupingText = _userCreation.Attribute("passwordPanelHeaderText").Value;
            reviewPanel.GroupingText = _userCreation.Attribute("reviewPanelHeaderText").Value;
            lblConfirmationMessage.Text = _userCreation.Attribute("confirmationMessage").Value;
            lblNoteMessage.Text = _userCreation.Attribute("noteMessage").Value;
        }

        /// <summary>
        /// Chooses the field list for a panel, then adds one user control per field. A new row
        /// Panel starts at every odd slot, so fields 1–2 share row 1, fields 3–4 share row 2, and
        /// so on.
        /// </summary>
        private void InitializeFields(Panel panel)
        {
            // set the fieldList in the session when the page loads the first time
            List<Field> fieldList;
            string objType = (string)this.ViewState["objectType"];
            // On the first load, the general list comes from the template filtered through the
            // directory settings and is cached in Session. The generated list is expected to be in
            // Session already, written by GetMissingFields.
            if (!Page.IsPostBack)
            {
                if (panel.ID == "generalFields")
                {
                    fieldList = _dirSettings.GetFieldList(_userCreationTemplate.GetFieldList("fields", objType));
                    Session["generalFields"] = fieldList;
                }
                else
                {
                    fieldList = (List<Field>)Session["generatedFields"];
                }
            }
            else
            {
                // Postbacks prefer the Session copy. When Session no longer holds it, for example
                // after DeleteSessionVariables, the list is rebuilt from the template. The
                // generated list rebuilt this way is not passed through _dirSettings.GetFieldList.
                if (this.Session[panel.ID] != null)
                {
                    fieldList = (List<Field>)Session[panel.ID];
                }
                else
                {
                    if (panel.ID == "generalFields")
                    {
                        fieldList = _dirSettings.GetFieldList(_userCreationTemplate.GetFieldList("fields", objType));
                    }
                    else
                    {
                        fieldList = _userCreationTemplate.GetFieldList("generatedFields", objType);
                    }
                }
            }

            // Row IDs are the panel ID plus the slot number, for example "generalFields1" and
            // "generalFields3".
            int i = 1;
            Panel rowPanel = new Panel();
            foreach (Field field in fieldList)
            {
                if (Utility.IsOddNumber(i))
                {
                    rowPanel = new Panel() { ID = panel.ID + i.ToString(), CssClass = "row" };
                    panel.Controls.Add(rowPanel);
                }

                Control control = new Control();
                switch (field.Id)
                {
                    case "firstname":
                        control = LoadControl("../UserControls/CommonField.ascx") as CommonField;
                        // Width 4 for firstname and 2 for initials, with the initials slot not
                        // counted (see below). Trace with firstname in slot 1: firstname (4) opens
                        // the row, initials (2) stays in slot 2, and the next field, also in slot
                        // 2, gets the default 6. The three then fill one row.
                        InitializeField((CommonField)control, field, 4);
                        break;
                    case "initials":
                        control = LoadControl("../UserControls/CommonField.ascx") as CommonField;
                        InitializeField((CommonField)control, field, 2);
                        // Cancels the i++ below, so initials does not use up one of the row's two
                        // slots.
                        i--;
                        break;
                    case "manager":
                        control = LoadControl("../UserControls/LookupField.ascx") as LookupField;
                        InitializeLookupField((LookupField)control, field);
                        // The configured default (a user principal name) is kept for
                        // SetDefaultManager.
                        _defaultManager = field.DefaultValue;
                        break;
                    case "assistant":
                    case "secretary":
                        control = LoadControl("../UserControls/LookupField.ascx") as LookupField;
                        InitializeLookupField((LookupField)control, field);
                        break;
                    case "country":
                        control = LoadControl("../UserControls/CommonField.ascx") as CommonField;
                        InitializeCountryField((CommonField)control, field);
                        break;
                    default:
                        control = LoadControl("../UserControls/CommonField.ascx") as CommonField;
                        InitializeField((CommonField)control, field);
                        break;
                }
                i++;

                // The control ID equals field.Id, which is how FindControl(field.Id) locates it in
                // the later steps.
                rowPanel.Controls.Add(control);
            }
        }

        /// <summary>
        /// The default width of 6 lets two fields fill a row. Every dynamic field, in either panel,
        /// joins the validation group "generatedFields".
        /// </summary>
        private void InitializeField(CommonField commonField, Field field, int columnWidth = 6)
        {
            commonField.ID = field.Id;
            commonField.ColumnWidth = columnWidth;
            commonField.ValidationGroup = "generatedFields";
            commonField.Required = field.Required;
            commonField.Label = field.Label;
            commonField.MaxLength = field.MaxLength;
            // Example: label "Department" plus the shared suffix kept in ViewState by
            // InitializePage.
            commonField.ReqErrorMessage = field.Label + (string)this.ViewState["requiredErrorMessage"];
            commonField.Example = field.Example;
            commonField.DefaultValue = field.DefaultValue;
            commonField.Editable = true;
            commonField.Type = field.InternalType;

            switch (field.InternalType)
            {
                case Field.Type.TextBox:
                    commonField.MultiLine = field.MultiLine;
                    commonField.RegexValidation = field.RegexValidation;
                    // The error text is the label, then the application's regex message, then the
                    // field's format example.
                    commonField.RegexErrorMessage = field.Label + _appSettings.RegularExpressionErrorMessage + field.FormatExample;
                    break;
                case Field.Type.DropDown:
                case Field.Type.Combo:
                    // Dropdown and combo values come from the directory settings list keyed by the
                    // field ID.
                    commonField.DataSource = _dirSettings.GetValueList(field.Id);
                    break;
                case Field.Type.MaskedBox:
                    commonField.Mask = field.Mask;
                    break;
            }
            commonField.Value = field.DefaultValue;
        }

        /// <summary>
        /// Lookup fields take their search limits and LDAP filter from the LookupFields settings.
        /// maxResults goes through Int32.Parse, so a non-numeric value throws and is reported
        /// through Page_Load.
        /// </summary>
        private void InitializeLookupField(LookupField lookupField, Field field)
        {
            lookupField.ID = field.Id;
            lookupField.ValidationGroup = "generatedFields";
            lookupField.Required = field.Required;
            lookupField.Label = field.Label;
            lookupField.ReqErrorMessage = field.Label + (string)this.ViewState["requiredErrorMessage"];
            lookupField.Editable = true;
            lookupField.Example = field.Example;

            XElement lookupFields = _appSettings.LookupFields;
            lookupField.MaxResults = Int32.Parse(lookupFields.Attribute("maxResults").Value);
            lookupField.UseGlobalCatalog = Utility.IsTrue(lookupFields.Attribute("useGlobalCatalog").Value);
            // The initial filter combines three flags (show contacts, show disabled users, only
            // Exchange-enabled users), an attribute/value account filter, and a custom LDAP
            // filter.
            lookupField.InitialFilter = Utility.GetInitialFilter(Utility.IsTrue(lookupFields.Attribute("showContacts").Value), Utility.IsTrue(lookupFields.Attribute("showDisabledUsers").Value), Utility.IsTrue(lookupFields.Attribute("showOnlyExchangeEnabledUsers").Value), lookupFields.Attribute("accountFilterAttribute").Value, lookupFields.Attribute("accountFilterValue").Value, lookupFields.Attribute("customLdapFilter").Value);
        }

        /// <summary>
        /// Looks up the configured default manager by user principal name in the session's domain.
        /// Only a valid user sets the control. Value gets the distinguished name, which
        /// CreateObject writes to the directory; Text gets the display name, which the review
        /// shows.
        /// </summary>
        private void SetDefaultManager()
        {
            if (_defaultManager.Length > 0)
            {
                LookupField managerField = (LookupField)this.generalFields.FindControl("manager");
                ADUser user = new ADUser(_application, (string)this.Session["domainName"], _defaultManager, IdentityType.UserPrincipalName);
                if (user.ValidUser)
                {
                    managerField.Value = user.DistinguishedName;
                    managerField.Text = user.DisplayName;
                }
                user.Dispose();
            }
        }

        /// <summary>
        /// Unlike InitializeField, editability comes from the field itself, the list comes from the
        /// country value list, and no length or regex settings apply. When SetPhoneValidation is
        /// on, a postback handler is attached so that phone regexes follow the chosen country.
        /// </summary>
        private void InitializeCountryField(CommonField countryField, Field field)
        {
            countryField.ID = field.Id;
            countryField.Label = field.Label;
            countryField.Editable = field.Editable;
            countryField.Type = field.InternalType;
            countryField.ValidationGroup = "generatedFields";
            countryField.Required = field.Required;
            countryField.DataSource = _dirSettings.GetCountryValueList(field.Id);
            countryField.DefaultValue = field.DefaultValue;
            countryField.ReqErrorMessage = field.Label + (string)this.ViewState["requiredErrorMessage"];
            countryField.Example = field.Example;
            countryField.Value = field.DefaultValue;
            countryField.SetPhoneValidation = field.SetPhoneValidation;
            if (countryField.SetPhoneValidation)
            {
                InitializeCountryPhoneValidation(countryField);
            }
        }

        /// <summary>
        /// Builds the review list for account data as a new list holding the generated fields.
        /// RemoveAll in ShowSummary then trims only this copy. The Field objects themselves are
        /// shared, so values written by GetReviewDataSource are visible through both lists.
        /// </summary>
        private void CreateAccountFields()
        {
            List<Field> accountFields = new List<Field>();
            foreach (Field field in (List<Field>)this.Session["generatedFields"])
            {
                accountFields.Add(field);
            }

            if ((string)this.ViewState["objectType"] == "user")
            {
                // Users get three synthetic entries. Their IDs select special cases in
                // GetReviewDataSource, and their Attribute values become review column names.
                Field passwordField = new Field()
                {
                    Id = "password",
                    Attribute = "password",
                    Label = _appSettings.PasswordManagementTab.Attribute("passwordLabel").Value
                };
                accountFields.Add(passwordField);

                var accountEnabledDisabledStatus = _appSettings.AccountEnabledDisabledStatus;
                Field accountStatusField = new Field()
                {
                    Id = "accountstatus",
                    Attribute = "accountStatus",
                    Label = accountEnabledDisabledStatus.Attribute("label").Value
                };
                accountFields.Add(accountStatusField);

                var accountExpires = _appSettings.AccountExpires;
                Field accountExpiresField = new Field()
                {
                    Id = "accountexpires",
                    Attribute = "accountExpires",
                    Label = accountExpires.Attribute("label").Value
                };
                accountFields.Add(accountExpiresField);
            }

            Session["accountFields"] = accountFields;
        }

        /// <summary>
        /// Uses an empty list when Session no longer holds the field lists.
        /// </summary>
        private void InitializeReviewPanel()
        {
            // After creation the lists are gone from Session; the Edit and Add postbacks still rebuild the views.
            accountInfoView.ItemTemplate = new ItemTemplate((List<Field>)this.Session["accountFields"] ?? new List<Field>());
            generalInfoView.ItemTemplate = new ItemTemplate((List<Field>)this.Session["generalFields"] ?? new List<Field>());
        }

        /// <summary>
        /// All three checks run before the test, so the single error message lists every problem at
        /// once. On failure, the Next button is hidden so the wizard cannot go on.
        /// </summary>
        private bool ValidTemplate()
        {
            string invalidOuName = GetInvalidOuName();
            List<string> invalidGroups = GetInvalidGroups();
            List<string> missingFieldList = GetMissingFields();

            if (invalidOuName.Length > 0 || invalidGroups.Count > 0 || missingFieldList.Count > 0)
            {
                ErrorMessages em = new ErrorMessages();
                ShowErrorMessage(null, em.GetInvalidUserCreationTemplateErrorMessage((string)this.ViewState["template"], invalidOuName, invalidGroups, missingFieldList));
                this.btnGeneralFields.Visible = false;

                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns an empty string when the template's OU exists, and stores the formatted OU in
        /// ViewState["ou"] for DoesFieldExist and CreateObject. Otherwise it returns the raw
        /// template value for the error message.
        /// </summary>
        private string GetInvalidOuName()
        {
            string ou = _userCreationTemplate.Template.Attribute("organizationalUnit").Value;
            string formattedOu = Utility.GetFormattedOu(ou);
            ADHelper adHelper = new ADHelper(_application, (string)this.Session["domainName"]);

            if (adHelper.DoesOuExist(formattedOu))
            {
                this.ViewState["ou"] = formattedOu;
                return string.Empty;
            }
            else
            {
                return ou;
            }
        }

        /// <summary>
        /// Looks up each template group by sAMAccountName and returns the names that do not
        /// resolve. The ADGroup helper is created only when the template lists groups.
        /// </summary>
        private List<string> GetInvalidGroups()
        {
            List<string> invalidGroups = new List<string>();

            List<string> groupList = _userCreationTemplate.GetGroupList();
            if (groupList.Count > 0)
            {
                ADGroup adGroup = new ADGroup(_application, (string)this.Session["domainName"]);
                foreach (string groupName in groupList)
                {
                    GroupPrincipal group = adGroup.GetGroup(IdentityType.SamAccountName, groupName);
                    if (group == null)
                    {
                        invalidGroups.Add(groupName);
                    }
                }
                adGroup.Dispose();
            }
            return invalidGroups;
        }

        /// <summary>
        /// For each required name, the template needs both an entry with the expected Id and some
        /// entry with the expected Attribute. The two tests are independent, so they may be met by
        /// different entries. Comparisons are case-sensitive.
        /// </summary>
        private List<string> GetMissingFields()
        {
            List<string> missingFieldList = new List<string>();
            List<Field> fieldList = _userCreationTemplate.GetFieldList("generatedFields", (string)this.ViewState["objectType"]);

            if (!fieldList.Exists(x => x.Id == "commonname") || !fieldList.Exists(x => x.Attribute == "cn"))
            {
                missingFieldList.Add("commonName");
            }

            if (!fieldList.Exists(x => x.Id == "displayname") || !fieldList.Exists(x => x.Attribute == "displayname"))
            {
                missingFieldList.Add("displayName");
            }

            // Users also need username mapped to samaccountname and userprincipalname mapped to
            // userprincipalname.
            if ((string)this.ViewState["objectType"] == "user")
            {
                if (!fieldList.Exists(x => x.Id == "username") || !fieldList.Exists(x => x.Attribute == "samaccountname"))
                {
                    missingFieldList.Add("userName");
                }

                if (!fieldList.Exists(x => x.Id == "userprincipalname") || !fieldList.Exists(x => x.Attribute == "userprincipalname"))
                {
                    missingFieldList.Add("userPrincipalName");
                }
            }

            // Session is written only when nothing is missing; on failure it keeps whatever it
            // held before.
            if (missingFieldList.Count == 0)
            {
                this.Session["generatedFields"] = fieldList;
            }

            return missingFieldList;
        }

        /// <summary>
        /// Marks a custom validator invalid for each generated value that already exists. Only
        /// commonname, username, userprincipalname and email have validators, so a clash on any
        /// other field is not flagged here. The home-directory check runs every time.
        /// </summary>
        private void ValidateGeneratedFields(List<Field> existingFields)
        {
            string fieldExistsErrorMessage = _userCreation.Attribute("fieldExistsErrorMessage").Value;
            foreach (Field field in existingFields)
            {
                switch (field.Id)
                {
                    case "commonname":
                        this.commonNameValidator.IsValid = false;
                        this.commonNameValidator.ErrorMessage = field.Label + " " + fieldExistsErrorMessage;
                        break;
                    case "username":
                        this.userNameValidator.IsValid = false;
                        this.userNameValidator.ErrorMessage = field.Label + " " + fieldExistsErrorMessage;
                        break;
                    case "userprincipalname":
                        this.userPrincipalNameValidator.IsValid = false;
                        this.userPrincipalNameValidator.ErrorMessage = field.Label + " " + fieldExistsErrorMessage;
                        break;
                    case "email":
                        this.emailValidator.IsValid = false;
                        this.emailValidator.ErrorMessage = field.Label + " " + fieldExistsErrorMessage;
                        break;
                }
            }

            string errorMessage;
            this.homeDirectoryValidator.IsValid = IsHomeDirectoryValid(out errorMessage);
            this.homeDirectoryValidator.ErrorMessage = errorMessage;
        }

        private bool IsHomeDirectoryValid(out string errorMessage)
        {
            bool valid = true;
            errorMessage = string.Empty;
            CommonField homeDirectoryField = (CommonField)this.contentPanel.FindControl("homeDirectory");
            if (homeDirectoryField != null)
            {
                string homeDirectory = homeDirectoryField.Value.ToString();
                if (homeDirectory.Length > 0)
                {
                    // Any exception from splitting or from the Directory calls is reported as an
                    // invalid path.
                    try
                    {
                        string[] hdSplit = homeDirectory.Split('\\');
                        string userHomeDirectory = hdSplit[hdSplit.Count() - 1];
                        if (userHomeDirectory.Length > 0)
                        {
                            string rootHomeDirectory = homeDirectory.Substring(0, homeDirectory.Length - userHomeDirectory.Length);
                            if (Directory.Exists(rootHomeDirectory))
                            {
                                if (Directory.Exists(homeDirectory))
                                {
                                    // set valid to false because the home directory already exists
                                    valid = false;
                                    errorMessage = homeDirectoryField.Label + " " + _userCreation.Attribute("fieldExistsErrorMessage").Value;
                                }
                            }
                            else
                            {
                                // set valid to false because the root home directory does not exist
                                valid = false;
                                errorMessage = homeDirectoryField.Label + " " + _userCreation.Attribute("invalidPathErrorMessage").Value;
                            }
                        }
                        else
                        {
                            // set valid to false because the home directory is not in the correct format
                            valid = false;
                            errorMessage = homeDirectoryField.Label + " " + _userCreation.Attribute("invalidPathErrorMessage").Value;
                        }
                    }
                    catch
                    {
                        // set valid to false because the home directory is not in the correct format
                        valid = false;
                        errorMessage = homeDirectoryField.Label + " " + _userCreation.Attribute("invalidPathErrorMessage").Value;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Server validator shared by several CustomValidators. The field ID is the validator ID
        /// without "Validator", so "userNameValidator" maps to "userName". The value is valid when
        /// it is not found in the directory under the stored OU. If no control matches, e.IsValid
        /// keeps its default.
        /// </summary>
        protected void ValidateGeneratedField(object sender, ServerValidateEventArgs e)
        {
            try
            {
                string fieldId = ((CustomValidator)sender).ID.Replace("Validator", "");
                CommonField commonField = (CommonField)this.contentPanel.FindControl(fieldId);
                if (commonField != null)
                {
                    e.IsValid = !DoesFieldExist(fieldId, commonField.Value.ToString());
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Re-runs the home-directory check at validation time and copies its message onto the
        /// validator.
        /// </summary>
        protected void ValidateHomeDirectory(object sender, ServerValidateEventArgs e)
        {
            bool valid;
            string errorMessage;
            valid = IsHomeDirectoryValid(out errorMessage);

            if (!valid)
            {
                e.IsValid = false;
                homeDirectoryValidator.ErrorMessage = errorMessage;
            }
            else
            {
                e.IsValid = true;
            }
        }

        /// <summary>
        /// The pattern is read from ViewState["passwordRegex"], which only InitializeVariables can
        /// fill, and only if the decrypted query string carries that key. An exception from the
        /// match goes to the error panel.
        /// </summary>
        protected void ValidatePassword(object sender, ServerValidateEventArgs e)
        {
            try
            {
                if (Utility.IsMatchRegex(passwordField.Value, (string)this.ViewState["passwordRegex"]))
                {
                    e.IsValid = true;
                }
                else
                {
                    e.IsValid = false;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Fills the generated fields from the current general-field values, flags clashes, and
        /// then switches to the generated-field step. Page.IsValid is not checked before this move.
        /// </summary>
        protected void GeneralFieldButton_OnClick(object sender, EventArgs e)
        {
            GenerateFields();

            generalFields.Visible = false;
            btnGeneralFields.Visible = false;
            generatedFields.Visible = true;
            btnGeneratedFields.Visible = true;
            btnBack.Visible = true;
            Thread.Sleep(500);
        }

        /// <summary>
        /// Moves on only when every validator passes, including the uniqueness and home-directory
        /// checks. Users then go to the password step; contacts skip it and go straight to the
        /// review.
        /// </summary>
        protected void GeneratedFieldButton_OnClick(object sender, EventArgs e)
        {
            try
            {
                if (this.Page.IsValid)
                {
                    generatedFields.Visible = false;
                    btnGeneratedFields.Visible = false;
                    if ((string)this.ViewState["objectType"] == "user")
                    {
                        passwordPanel.Visible = true;
                        btnSetPassword.Visible = true;
                    }
                    else
                    {
                        reviewPanel.Visible = true;
                        this.accountInfoView.Visible = true;
                        this.generalInfoView.Visible = true;
                        btnCreate.Visible = true;
                        ShowReviewTables();
                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Building the review here copies the posted password into the accountFields entry;
        /// SetUserAccount later reads it from there.
        /// </summary>
        protected void SetPasswordButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.Page.IsValid)
                {
                    passwordPanel.Visible = false;
                    btnSetPassword.Visible = false;
                    reviewPanel.Visible = true;
                    this.accountInfoView.Visible = true;
                    this.generalInfoView.Visible = true;
                    btnCreate.Visible = true;
                    ShowReviewTables();
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Steps back one panel, depending on which panel is visible. From the review, users return
        /// to the password step and contacts to the generated fields.
        /// </summary>
        protected void BackButton_OnClick(object sender, EventArgs e)
        {
            if (generatedFields.Visible)
            {
                generatedFields.Visible = false;
                btnGeneratedFields.Visible = false;
                btnBack.Visible = false;
                generalFields.Visible = true;
                btnGeneralFields.Visible = true;
            }
            else if (passwordPanel.Visible)
            {
                passwordPanel.Visible = false;
                btnSetPassword.Visible = false;
                generatedFields.Visible = true;
                btnGeneratedFields.Visible = true;
            }
            else if (reviewPanel.Visible)
            {
                reviewPanel.Visible = false;
                btnCreate.Visible = false;
                if ((string)this.ViewState["objectType"] == "user")
                {
                    passwordPanel.Visible = true;
                    btnSetPassword.Visible = true;
                }
                else
                {
                    generatedFields.Visible = true;
                    btnGeneratedFields.Visible = true;
                }
            }

            Thread.Sleep(500);
        }

        /// <summary>
        /// Builds the same kind of plain query string that InitializeVariables parses, encrypts it
        /// with the shared key, and opens the update page through the client function
        /// OpenNewUpdateWindow. The distinguished name always contains '=' (for example "CN=...")
        /// and so must be URL-encoded to survive the '=' split.
        /// </summary>
        protected void EditButton_OnClick(object sender, EventArgs e)
        {
            try
            {
                string queryStrings = string.Format("domainName={0}&loggedInUserName={1}&userId={2}&objectType={3}&advancedMode={4}&userInfo={5}&passwordMgmt={6}&identityVerification={7}&accountMgmt={8}&userDeletion={9}&groupMgmt={10}",
                    (string)this.Session["domainName"], Server.UrlEncode((string)this.ViewState["loggedInUserName"]), Server.UrlEncode((string)this.ViewState["distinguishedName"]), (string)this.ViewState["objectType"], "True",
                    (string)this.ViewState["userInfo"], (string)this.ViewState["passwordMgmt"], (string)this.ViewState["identityVerification"], (string)this.ViewState["accountMgmt"], (string)this.ViewState["userDeletion"],
                    (string)this.ViewState["groupMgmt"]);
                string encryptedString = Utility.GetEncryptedString(queryStrings, _qsKey);
                string script = string.Format("OpenNewUpdateWindow('{0}');", encryptedString);
                ScriptManager.RegisterStartupScript(this, this.GetType(), "editUser", script, true);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Opens a fresh creation window for the same template and permission flags, with the query
        /// string encrypted the same way as in the Edit handler.
        /// </summary>
        protected void NewUserButton_OnClick(object sender, EventArgs e)
        {
            try
            {
                string queryStrings = string.Format("domainName={0}&loggedInUserName={1}&template={2}&userInfo={3}&passwordMgmt={4}&identityVerification={5}&accountMgmt={6}&userDeletion={7}&groupMgmt={8}",
                    (string)this.Session["domainName"], Server.UrlEncode((string)this.ViewState["loggedInUserName"]), (string)this.ViewState["template"], (string)this.ViewState["userInfo"],
                    (string)this.ViewState["passwordMgmt"], (string)this.ViewState["identityVerification"], (string)this.ViewState["accountMgmt"], (string)this.ViewState["userDeletion"],
                    (string)this.ViewState["groupMgmt"]);
                string encryptedString = Utility.GetEncryptedString(queryStrings, _qsKey);
                string script = string.Format("OpenNewUserCreationWindow('{0}');", encryptedString);
                ScriptManager.RegisterStartupScript(this, this.GetType(), "addNewUser", script, true);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Computes each generated field from its format string, writes the result into the control
        /// with the same ID, and collects the fields whose final value still exists in the
        /// directory. The cast assumes every generated field has a CommonField in contentPanel.
        /// </summary>
        private void GenerateFields()
        {
            try
            {
                List<Field> existingFields = new List<Field>();
                foreach (Field field in (List<Field>)this.Session["generatedFields"])
                {
                    string generatedField;
                    bool fieldExists;
                    generatedField = GetGenerateField(field.Id, field.Format, field.LowerCase, out fieldExists);
                    CommonField commonField = (CommonField)this.contentPanel.FindControl(field.Id);
                    commonField.Value = generatedField;
                    if (fieldExists)
                    {
                        existingFields.Add(field);
                    }
                }

                ValidateGeneratedFields(existingFields);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Fills each bracketed key of the format with field values. If the result already exists,
        /// it retries with every length limit widened by counter. A "{n}" suffix keeps the first
        /// n+counter characters. Trace for "[firstname{1}][lastname]" with "Abcd" and "Wxyz":
        /// "AWxyz", then "AbWxyz", then "AbcWxyz". At counter 3 the value is not longer than the
        /// limit of 4, so "AbcdWxyz" is final and is flagged if it exists.
        /// </summary>
        private string GetGenerateField(string fieldId, string format, bool lowerCase, out bool fieldExists, int counter = 0)
        {
            string generatedField;
            string formattedString = format;
            bool cannotSubstring = false;
            int length = 0;
            fieldExists = false;

            try
            {
                // Splitting on '[' and ']' leaves the bracket contents at the odd indexes.
                // "[firstname{1}][lastname]" gives "", "firstname{1}", "", "lastname", "", so the
                // keys are "firstname{1}" and "lastname". Text outside brackets is left as it is.
                List<string> keys = format.Split('[', ']').Where((item, index) => index % 2 != 0).ToList();

                foreach (string key in keys)
                {
                    string keyValue = string.Empty;
                    string[] groupParts = key.Split('(', ')');
                    // A key without parentheses is a single field, with an optional "{n}" limit.
                    if (groupParts.Count() == 1)
                    {
                        string[] limitParts = key.Split('{', '}');
                        if (limitParts.Count() == 1)
                        {
                            keyValue = GetFieldValue(key);
                        }
                        else
                        {
                            keyValue = GetFieldValue(limitParts[0]);
                            length = Convert.ToInt32(limitParts[1]) + counter;
                            if (keyValue.Length > length)
                            {
                                keyValue = keyValue.Remove(length);
                            }
                            else
                            {
                                // The value is not longer than the limit, so widening it further
                                // cannot change the result; this flag stops the retries.
                                cannotSubstring = true;
                            }
                        }
                    }
                    else
                    {
                        // A key with parentheses is a group: items that name a control take that
                        // field's value, replacing what was built so far, and other items are
                        // appended as literals. For "(initials)." the result is "Q." when initials
                        // is "Q". An empty initials value breaks out with an empty result, so the
                        // dot is dropped too.
                        foreach (string item in groupParts)
                        {
                            if (item.Length > 0)
                            {
                                string[] itemArray = item.Split('{', '}');
                                string itemId = itemArray.Count() == 1 ? item : itemArray[0];

                                if (((CommonField)this.contentPanel.FindControl(itemId)) != null)
                                {
                                    keyValue = GetFieldValue(itemId);
                                    if (keyValue.Length > 0)
                                    {
                                        if (itemArray.Count() > 1)
                                        {
                                            length = Convert.ToInt32(itemArray[1]) + counter;
                                            if (keyValue.Length > length)
                                            {
                                                keyValue = keyValue.Remove(length);
                                            }
                                            else
                                            {
                                                cannotSubstring = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    keyValue += item;
                                }
                            }
                        }
                    }

                    // Replaces every occurrence of the bracketed key in the working string.
                    formattedString = formattedString.Replace("[" + key + "]", keyValue);
                }

                if (DoesFieldExist(fieldId, formattedString))
                {
                    // Retries only when a limit was applied (length > 0) and no field fell short
                    // of its limit. length holds the last limit seen.
                    if (length > 0 && !cannotSubstring)
                    {
                        counter = counter + 1;
                        generatedField = GetGenerateField(fieldId, format, lowerCase, out fieldExists, counter);
                    }
                    else
                    {
                        fieldExists = true;
                        // No shorter variant is left to try, so the clashing value is returned and
                        // flagged for ValidateGeneratedFields.
                        generatedField = lowerCase ? formattedString.ToLower() : formattedString;
                    }
                }
                else
                {
                    // Lowercasing happens only here, after the directory check, which therefore
                    // compares the value before lowercasing.
                    generatedField = lowerCase ? formattedString.ToLower() : formattedString;
                }
            }
            catch
            {
                // Any failure, such as a non-numeric limit, yields an empty value instead of an
                // exception.
                generatedField = string.Empty;
            }

            return generatedField;
        }

        /// <summary>
        /// Returns an empty string when no control in contentPanel has this ID, so format keys must
        /// match field IDs exactly.
        /// </summary>
        private string GetFieldValue(string id)
        {
            string value = string.Empty;
            CommonField commonField = (CommonField)this.contentPanel.FindControl(id);
            if (commonField != null)
            {
                value = commonField.Value.ToString();
            }
            return value;
        }

        /// <summary>
        /// Creates a new helper on each call. The search uses the OU that GetInvalidOuName stored
        /// on the first load.
        /// </summary>
        private bool DoesFieldExist(string fieldId, string fieldValue)
        {
            ADHelper adHelper = new ADHelper(_application, (string)this.Session["domainName"]);
            return adHelper.DoesFieldExist((string)this.ViewState["ou"], fieldId, fieldValue);
        }

        /// <summary>
        /// Binds two one-row tables and keeps them in Session, because ShowSummary rebinds them
        /// after creation without reading the controls again.
        /// </summary>
        private void ShowReviewTables()
        {
            DataTable accountInfoDataSource = GetReviewDataSource((List<Field>)this.Session["accountFields"]);
            this.accountInfoView.DataSource = accountInfoDataSource;
            this.accountInfoView.DataBind();
            this.Session["accountInfoData"] = accountInfoDataSource;

            DataTable generalInfoDataSource = GetReviewDataSource((List<Field>)this.Session["generalFields"]);
            this.generalInfoView.DataSource = generalInfoDataSource;
            this.generalInfoView.DataBind();
            this.Session["generalInfoData"] = generalInfoDataSource;
        }

        /// <summary>
        /// Builds a table with one column per field, named by Attribute, and a single row. Two
        /// fields with the same Attribute make Columns.Add throw DuplicateNameException. Each value
        /// is also written back into the Field object, which is how the password and samaccountname
        /// reach SetUserAccount, the log and the email.
        /// </summary>
        private DataTable GetReviewDataSource(List<Field> fieldList)
        {
            DataTable dataTable = new DataTable();
            DataRow dataRow = dataTable.NewRow();

            var accountEnabledDisabledStatus = _appSettings.AccountEnabledDisabledStatus;

            foreach (Field field in fieldList)
            {
                dataTable.Columns.Add(new DataColumn(field.Attribute, typeof(System.String)));
                switch (field.Id)
                {
                    case "manager":
                    case "assistant":
                    case "secretary":
                        // Lookup fields show the display text, not the distinguished name that
                        // gets saved.
                        dataRow[field.Attribute] = ((LookupField)this.contentPanel.FindControl(field.Id)).Text;
                        break;
                    case "streetaddress":
                        // Drops carriage returns and turns line feeds into "<br />" so that
                        // multi-line addresses display on separate lines.
                        dataRow[field.Attribute] = ((CommonField)this.contentPanel.FindControl(field.Id)).Value.ToString().Replace("\r", "").Replace("\n", "<br />");
                        break;
                    case "country":
                        // Shows the country name rather than the stored code.
                        dataRow[field.Attribute] = ((CommonField)this.contentPanel.FindControl(field.Id)).CountryName;
                        break;
                    case "password":
                        dataRow[field.Attribute] = passwordField.Value;
                        break;
                    case "accountstatus":
                        // The explicit bool conversion of XAttribute throws if the template has no
                        // accountEnabled attribute.
                        if ((bool)_userCreationTemplate.Template.Attribute("accountEnabled"))
                        {
                            dataRow[field.Attribute] = accountEnabledDisabledStatus.Attribute("enabledStatusText").Value;
                        }
                        else
                        {
                            dataRow[field.Attribute] = accountEnabledDisabledStatus.Attribute("disabledStatusText").Value;
                        }
                        break;
                    case "accountexpires":
                        DateTime? expirationDate;
                        // Kept in ViewState so SetUserAccount can apply the same date at creation
                        // time.
                        dataRow[field.Attribute] = GetAccountExpires(out expirationDate);
                        this.ViewState["expirationDate"] = expirationDate;
                        break;
                    default:
                        dataRow[field.Attribute] = ((CommonField)this.contentPanel.FindControl(field.Id)).Value.ToString();
                        break;
                }

                field.Value = dataRow[field.Attribute].ToString();
                field.Text = field.Value.ToString();
            }

            dataTable.Rows.Add(dataRow);

            return dataTable;
        }

        /// <summary>
        /// Reads a day count from the template's accountExpires attribute. Only a count above zero
        /// sets an expiry. With 30 days, the review shows the date 30 days from now in short-date
        /// form, while the stored value is one day later at the current time of day. Zero or less
        /// gives a null date and the never-expires text.
        /// </summary>
        private string GetAccountExpires(out DateTime? expirationDate)
        {
            var accountExpires = _appSettings.AccountExpires;

            string accountExpiresText;
            int days = Utility.ConvertToInt(_userCreationTemplate.Template.Attribute("accountExpires").Value);

            if (days > 0)
            {
                expirationDate = System.TimeZone.CurrentTimeZone.ToLocalTime(System.DateTime.Now.AddDays(days));
                accountExpiresText = expirationDate.Value.ToString("d");
                expirationDate = expirationDate.Value.AddDays(1);
            }
            else
            {
                expirationDate = null;
                accountExpiresText = accountExpires.Attribute("neverExpiresText").Value;
            }

            return accountExpiresText;
        }

        /// <summary>
        /// The order matters. CreateObject stores the distinguished name that SetUserAccount,
        /// AddGroups, the email and the script use; ShowSummary, the email and the log read Session
        /// lists before DeleteSessionVariables clears them. An exception stops the chain, but steps
        /// already done, such as the created object, remain.
        /// </summary>
        protected void CreateButton_OnClick(object sender, EventArgs e)
        {
            try
            {
                string displayName;
                CreateObject(out displayName);

                if ((string)this.ViewState["objectType"] == "user")
                {
                    SetUserAccount();
                }

                AddGroups();
                ShowSummary(displayName);
                SendEmailNotification();
                WriteToLogFile();
                DeleteSessionVariables();
                CallPowerShellScript();

                // Calls the client function Rebind with "create" after all steps succeed.
                ScriptManager.RegisterStartupScript(this, this.GetType(), "newUser", "Rebind('create');", true);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Creates the object under the stored OU, with the common name as its relative name and
        /// ViewState["objectType"] as its class. It writes the generated and general field values,
        /// commits once, and reads back the distinguished name and display name.
        /// </summary>
        private void CreateObject(out string displayName)
        {
            ADHelper adHelper = new ADHelper(_application, (string)this.Session["domainName"]);
            DirectoryEntry directoryEntry = adHelper.GetDirectoryEntry((string)this.ViewState["ou"]);

            // escape commas before saving the object
            string commonName = ((CommonField)this.contentPanel.FindControl("commonName")).Value.ToString();
            // Only commas are escaped: "Wxyz, Abcd" becomes "Wxyz\, Abcd", so "CN=Wxyz\, Abcd"
            // stays one relative name.
            commonName = commonName.Replace(",", "\\,");

            using (directoryEntry)
            {
                // Children.Add only prepares the object in memory; nothing reaches the directory
                // until CommitChanges.
                using (DirectoryEntry entry = directoryEntry.Children.Add("CN=" + commonName, (string)this.ViewState["objectType"]))
                {
                    List<Field> generatedFields = (List<Field>)this.Session["generatedFields"];
                    // The common name is already set by the relative name, so it is removed here.
                    // The removal changes the Session list itself.
                    generatedFields.RemoveAll(x => x.Id == "commonname");

                    CommonField commonField;
                    ADPerson person = new ADPerson(_application, (string)this.Session["domainName"]);
                    foreach (Field field in generatedFields)
                    {
                        commonField = (CommonField)this.contentPanel.FindControl(field.Id);
                        person.SetProperty(entry, field.Attribute, commonField.Value);
                    }

                    foreach (Field field in (List<Field>)this.Session["generalFields"])
                    {
                        switch (field.Id)
                        {
                            case "manager":
                            case "secretary":
                                LookupField lookUpField = (LookupField)this.contentPanel.FindControl(field.Id);
                                // Lookup fields write their Value, which holds a distinguished
                                // name.
                                person.SetProperty(entry, field.Attribute, lookUpField.Value);
                                break;
                            case "assistant":
                                LookupField assistantField = (LookupField)this.contentPanel.FindControl(field.Id);
                                person.SetProperty(entry, field.Attribute, assistantField.Value);
                                // The assistant's display text is also written to
                                // msExchAssistantName.
                                person.SetProperty(entry, "msExchAssistantName", assistantField.Text);
                                break;
                            case "country":
                                CommonField countryField = (CommonField)this.contentPanel.FindControl(field.Id);
                                // Writes three attributes: "co" gets the country name, "c" the
                                // control's value, and "countryCode" its CountryCode.
                                person.SetProperty(entry, "co", countryField.CountryName);
                                person.SetProperty(entry, "c", countryField.Value);
                                person.SetProperty(entry, "countryCode", countryField.CountryCode);
                                break;
                            default:
                                commonField = (CommonField)this.contentPanel.FindControl(field.Id);
                                person.SetProperty(entry, field.Attribute, commonField.Value);
                                break;
                        }
                    }

                    // This single commit writes the object and all of its properties. If it
                    // throws, the Create handler stops before any later step.
                    entry.CommitChanges();
                    this.ViewState["distinguishedName"] = entry.Properties["distinguishedName"].Value.ToString();
                    displayName = entry.Properties["displayName"].Value.ToString();
                }
            }
        }

        /// <summary>
        /// Binds to the new user by distinguished name. It sets the password from the review data,
        /// then the normal-account flag, the template's enabled state and the expiry date. A
        /// home-directory folder is created only when the account has one.
        /// </summary>
        private void SetUserAccount()
        {
            ADUser user = new ADUser(_application, (string)this.Session["domainName"], (string)this.ViewState["distinguishedName"], IdentityType.DistinguishedName);
            // The password box is no longer posted once its step is left; the review kept its value.
            user.SetPassword(((List<Field>)this.Session["accountFields"]).Find(x => x.Id == "password").Value.ToString(), passwordField.PasswordChangeRequired);
            user.SetProperty("userAccountControl", AdsUserFlags.NormalAccount);
            user.AccountEnabled = (bool)_userCreationTemplate.Template.Attribute("accountEnabled");
            user.AccountExpirationDate = (DateTime?)this.ViewState["expirationDate"];
            // HomeDirectory is read from the created account, so it holds whatever CreateObject
            // wrote for that attribute.
            if (user.HomeDirectory.Length > 0)
            {
                CreateHomeDirectory(user.HomeDirectory, user.GetProperty("SamAccountName"));
            }
            user.Dispose();
        }

        /// <summary>
        /// Adds the object to the same template groups that GetInvalidGroups checked on the first
        /// load, binding by distinguished name and object type.
        /// </summary>
        private void AddGroups()
        {
            List<string> groupList = _userCreationTemplate.GetGroupList();
            if (groupList.Count > 0)
            {
                ADGroup adGroup = new ADGroup(_application, (string)this.Session["domainName"], (string)this.ViewState["distinguishedName"], IdentityType.DistinguishedName, (string)this.ViewState["objectType"]);
                adGroup.AddGroups(groupList);
                adGroup.Dispose();
            }
        }

        /// <summary>
        /// Creates the folder if needed. The first rule replaces the user's explicit rules with
        /// full control on the folder itself. The second, inherit-only rule gives the user full
        /// control over subfolders and files without adding a second entry on the folder. Errors
        /// are rethrown with the original message.
        /// </summary>
        private void CreateHomeDirectory(string homeDirectory, string userName)
        {
            try
            {
                Directory.CreateDirectory(homeDirectory);

                FileSystemAccessRule rule = new FileSystemAccessRule(userName, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                DirectoryInfo dInfo = new DirectoryInfo(homeDirectory);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();

                bool result;
                dSecurity.ModifyAccessRule(AccessControlModification.Set, rule, out result);
                InheritanceFlags iFlags = InheritanceFlags.None;

                iFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                FileSystemAccessRule inheritedRule = new FileSystemAccessRule(userName, FileSystemRights.FullControl, iFlags, PropagationFlags.InheritOnly, AccessControlType.Allow);
                dSecurity.ModifyAccessRule(AccessControlModification.Add, inheritedRule, out result);

                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Switches the buttons to print, edit and add, shows the timed confirmation, and titles
        /// the review with the new display name. It then rebinds the cached tables against a
        /// trimmed account template.
        /// </summary>
        private void ShowSummary(string displayName)
        {
            btnBack.Visible = false;
            btnCreate.Visible = false;
            btnPrint.Visible = true;
            btnEdit.Visible = true;
            btnAdd.Visible = true;
            confirmationPanel.Visible = true;
            confirmationTimer.Enabled = true;

            notePanel.Visible = lblNoteMessage.Text.Length > 0;
            reviewPanel.GroupingText = displayName;

            List<Field> fieldList = (List<Field>)this.Session["accountFields"];
            // RemoveAll trims the Session list itself, so the email and the log written afterwards
            // see the shortened account list. The password entry stays in it.
            fieldList.RemoveAll(x => x.Id == "commonname");
            fieldList.RemoveAll(x => x.Id == "displayname");
            fieldList.RemoveAll(x => x.Id == "userprincipalname");
            fieldList.RemoveAll(x => x.Id == "homedirectory");
            fieldList.RemoveAll(x => x.Id == "userprofile");
            fieldList.RemoveAll(x => x.Id == "accountstatus");

            accountInfoView.ItemTemplate = new ItemTemplate(fieldList);
            this.accountInfoView.DataSource = (DataTable)this.Session["accountInfoData"];
            this.accountInfoView.DataBind();

            // The general view keeps the ItemTemplate set in Page_Load; only its data is rebound.
            this.generalInfoView.DataSource = this.Session["generalInfoData"];
            this.generalInfoView.DataBind();
        }

        /// <summary>
        /// Hides the confirmation once and stops the timer.
        /// </summary>
        protected void ConfirmationTimer_Tick(object sender, EventArgs e)
        {
            confirmationPanel.Visible = false;
            confirmationTimer.Enabled = false;
        }

        /// <summary>
        /// Hides the whole content panel. Callers pass either an exception or, with a null
        /// exception, a ready message, as ValidTemplate does.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errMsg = new ErrorMessages();
            lblErrorMessage.Text = errMsg.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        /// <summary>
        /// subsetList and addressSetFields are left in Session, so postbacks after creation, such
        /// as Edit or Add, can still wire the subset and address controls.
        /// </summary>
        private void DeleteSessionVariables()
        {
            this.Session["generalFields"] = null;
            this.Session["generatedFields"] = null;
            this.Session["accountFields"] = null;
            this.Session["accountInfoData"] = null;
            this.Session["generalInfoData"] = null;
        }

        /// <summary>
        /// Writes an audit entry only when enabled. The entry holds the authenticated user, the
        /// remote host and address, and "NETBIOS\account" built from the samaccountname value. A
        /// contact has no such field, so only the domain part and a backslash are logged.
        /// </summary>
        private void WriteToLogFile()
        {
            if (Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value))
            {
                RegistryHelper regHelper = new RegistryHelper(_application, (string)this.Session["domainName"], false);
                string userName = regHelper.NetBiosName;

                List<Field> fieldList = (List<Field>)this.Session["accountFields"];
                string accountName = "";
                if (fieldList.Exists(x => x.Attribute == "samaccountname"))
                {
                    accountName = fieldList.Find(x => x.Attribute == "samaccountname").Value.ToString();
                }

                string logFileFolder = _appSettings.AuditingLogFileFolder;
                // An empty configured folder falls back to ~/Logs/.
                if (logFileFolder.Length == 0)
                {
                    logFileFolder = Server.MapPath(_logFileFolder);
                }

                // create log file
                LogFileGenerator log = new LogFileGenerator(_application, logFileFolder, _appSettings.GetLogFileHeader(), this.User.Identity.Name, this.Request.ServerVariables["REMOTE_HOST"], this.Request.ServerVariables["REMOTE_ADDR"], userName + "\\" + accountName);
                log.CreateLogFile(_userCreation.Attribute("title").Value);
            }
        }

        /// <summary>
        /// Sends only when the UserCreation settings enable it. The message is built from the new
        /// object, bound by distinguished name, and the field lists fill the "$accountInfoTable"
        /// and "$generalInfoTable" placeholders. The template's own notification element is passed
        /// along.
        /// </summary>
        private void SendEmailNotification()
        {
            XElement emailSettings = _userCreation.Element("emailNotification");
            XElement templateEmailNotification = _userCreationTemplate.EmailNotification;

            if (Utility.IsTrue(emailSettings.Attribute("enabled").Value))
            {
                ADPerson person = new ADPerson(_application, (string)this.Session["domainName"], (string)this.ViewState["distinguishedName"], IdentityType.DistinguishedName);
                EmailGenerator email = new EmailGenerator(person, _appSettings.EmailSmtp, emailSettings, Server.MapPath(_emailFolder), (string)this.ViewState["loggedInUserName"], templateEmailNotification);
                email.SendEmail((List<Field>)this.Session["accountFields"], "$accountInfoTable", true, false, false, (List<Field>)this.Session["generalFields"], "$generalInfoTable");
            }
        }

        /// <summary>
        /// Runs the script with the new object's distinguished name and type when the powerShell
        /// element enables it. The bool conversions throw if "enabled" is absent, or if neither
        /// includeCredentials spelling is present, and the error is rethrown to the Create handler.
        /// </summary>
        private void CallPowerShellScript()
        {
            try
            {
                XElement powerShell = _userCreation.Element("powerShell");

                if ((bool)powerShell.Attribute("enabled"))
                {
                    bool includeCredentials;
                    if (powerShell.Attribute("includeCredentials") != null)
                    {
                        includeCredentials = (bool)powerShell.Attribute("includeCredentials");
                    }
                    else
                    {
                        includeCredentials = (bool)powerShell.Attribute("includeCredentails");
                    }

                    PowerShellHelper powerShellHelper = new PowerShellHelper(_application, (string)this.Session["domainName"]);
                    powerShellHelper.RunPowerShellScript(Server.MapPath(_userCreationScript), (string)this.ViewState["distinguishedName"], (string)this.ViewState["objectType"], includeCredentials);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// The subset list maps each parent field ID to one or more child IDs and is cached in
        /// Session on the first load. Every request wires AutoPostBack and the change handler on
        /// the recreated parents; data sources are set only on the first load, with the country
        /// parent using the country list.
        /// </summary>
        private void InitializeSubset()
        {
            if (_subsetSettings.Enabled)
            {
                NameValueCollection subsetList;
                if (!Page.IsPostBack)
                {
                    subsetList = _subsetSettings.GetSubsetList();
                    this.Session["subsetList"] = subsetList;
                }
                else
                {
                    subsetList = (NameValueCollection)this.Session["subsetList"];
                }

                CommonField commonField;
                foreach (string field in subsetList.AllKeys)
                {
                    commonField = (CommonField)this.generalFields.FindControl(field);
                    if (commonField != null)
                    {
                        commonField.AutoPostBack = true;
                        commonField.EventHandler += SubsetField_eventHandler;
                        if (!Page.IsPostBack)
                        {
                            if (field != "country")
                            {
                                commonField.DataSource = _subsetSettings.GetParentDataSource(field);
                            }
                            else
                            {
                                commonField.DataSource = _dirSettings.GetCountryValueList(field);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First-load only. It applies each parent's preset SubsetValue, then loads the matching
        /// child list and preset for every child whose parent has a selection above index 0.
        /// </summary>
        private void PopulateSubset()
        {
            if (_subsetSettings.Enabled)
            {
                NameValueCollection subsetList = (NameValueCollection)this.Session["subsetList"];

                CommonField commonField;
                CommonField childField;
                foreach (string field in subsetList.AllKeys)
                {
                    commonField = (CommonField)this.generalFields.FindControl(field);
                    if (commonField != null)
                    {
                        if (commonField.SubsetValue.Length > 0)
                        {
                            commonField.Value = commonField.SubsetValue;
                        }

                        foreach (string subField in subsetList.GetValues(field))
                        {
                            childField = (CommonField)this.generalFields.FindControl(subField);
                            if (childField != null)
                            {
                                if (commonField.SelectedIndex > 0)
                                {
                                    DataTable dataSource;
                                    if (_subsetSettings.FindMatchSubset(field, subField, commonField.Value.ToString(), out dataSource))
                                    {
                                        childField.DataSource = dataSource;
                                        if (childField.SubsetValue.Length > 0)
                                        {
                                            childField.Value = childField.SubsetValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reaches the CommonField that owns the changed input by going up five parent levels, so
        /// it depends on the user control's nesting. For each child, an unmatched value resets the
        /// selection to 0. More than two rows also selects 0. Otherwise it selects 1, unless the
        /// child is itself a subset parent or the address-set parent.
        /// </summary>
        protected void SubsetField_eventHandler(object sender, EventArgs e)
        {
            try
            {
                NameValueCollection subsetList = (NameValueCollection)this.Session["subsetList"];

                string parentId = ((Control)sender).Parent.Parent.Parent.Parent.Parent.ID;
                CommonField parentField = (CommonField)this.generalFields.FindControl(parentId);

                string[] childArray = subsetList.GetValues(parentId);
                if (childArray != null)
                {
                    foreach (string child in childArray)
                    {
                        CommonField childField = (CommonField)this.generalFields.FindControl(child);
                        if (childField != null)
                        {
                            if (parentField.SelectedIndex > 0)
                            {
                                DataTable dataSource;
                                if (_subsetSettings.FindMatchSubset(parentId, child, parentField.Value.ToString(), out dataSource))
                                {
                                    childField.DataSource = dataSource;
                                    if (dataSource.Rows.Count > 2)
                                    {
                                        childField.SelectedIndex = 0;
                                    }
                                    else
                                    {
                                        // auto select if subset has a default value setting or is set up for an address set
                                        if (subsetList[child] != null || (_addrSettings.Enabled && Utility.IsEqual(_addrSettings.ParentField, child)))
                                        {
                                            childField.SelectedIndex = 0;
                                        }
                                        else
                                        {
                                            //check if there is only one subset
                                            childField.SelectedIndex = 1;
                                        }
                                    }
                                }
                                else
                                {
                                    childField.SelectedIndex = 0;
                                }

                                Thread.Sleep(500);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// The parent field is chosen by the address settings. Wiring repeats on every request; the
        /// data source and the list of child field IDs are loaded only on the first load, and the
        /// list is cached in Session.
        /// </summary>
        private void InitializeAddressSet()
        {
            if (_addrSettings.Enabled)
            {
                CommonField commonField = (CommonField)this.generalFields.FindControl(_addrSettings.ParentField);
                if (commonField != null)
                {
                    commonField.AutoPostBack = true;
                    commonField.EventHandler += AddressSetField_eventHandler;

                    if (!Page.IsPostBack)
                    {
                        commonField.DataSource = _addrSettings.GetDataSource();
                        this.Session["addressSetFields"] = _addrSettings.GetChildFields();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same five-level parent lookup as the subset handler. A matching entry fills
        /// each named child; no match blanks every child listed in Session["addressSetFields"].
        /// </summary>
        protected void AddressSetField_eventHandler(object sender, EventArgs e)
        {
            try
            {
                string parentId = ((Control)sender).Parent.Parent.Parent.Parent.Parent.ID;
                CommonField parentField = (CommonField)this.generalFields.FindControl(parentId);

                Dictionary<string, string> childValuePairs;
                if (_addrSettings.FindMatchValue(parentField.Value.ToString(), out childValuePairs))
                {
                    foreach (KeyValuePair<string, string> childValuePair in childValuePairs)
                    {
                        SetFieldValue(childValuePair.Key, childValuePair.Value);
                    }
                }
                else
                {
                    // clear all child fields
                    foreach (var childField in (List<string>)this.Session["addressSetFields"])
                    {
                        SetFieldValue(childField, "");
                    }
                }

                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Quietly ignores IDs with no control in generalFields.
        /// </summary>
        private void SetFieldValue(string id, string value)
        {
            CommonField commonField = (CommonField)this.generalFields.FindControl(id);
            if (commonField != null)
            {
                commonField.Value = value;
            }
        }

        /// <summary>
        /// Called from InitializeCountryField, so the handler is attached again every time the
        /// control is rebuilt.
        /// </summary>
        private void InitializeCountryPhoneValidation(CommonField countryField)
        {
            countryField.AutoPostBack = true;
            countryField.EventHandler += Country_EventHandler;
        }

        private void Country_EventHandler(object sender, EventArgs e)
        {
            SetCountryPhoneValidation();
        }

        /// <summary>
        /// Looks up the regex and format example for the selected country and applies them to every
        /// configured phone field in generalFields. An empty regex clears validation on those
        /// fields.
        /// </summary>
        private void SetCountryPhoneValidation()
        {
            CommonField countryField = (CommonField)this.generalFields.FindControl("country");
            if (countryField != null && countryField.SetPhoneValidation)
            {
                string regexValidation, formatExample;
                regexValidation = _dirSettings.GetRegexValidation((string)countryField.Value, out formatExample);
                List<string> phoneValidationFields = _dirSettings.GetCountryPhoneValidationList();

                foreach (var id in phoneValidationFields)
                {
                    CommonField otherPhoneField = (CommonField)this.generalFields.FindControl(id);
                    if (otherPhoneField != null)
                    {
                        if (regexValidation.Length > 0)
                        {
                            otherPhoneField.RegexValidation = regexValidation;
                            otherPhoneField.RegexErrorMessage = otherPhoneField.Label + _appSettings.RegularExpressionErrorMessage + formatExample;
                        }
                        else
                        {
                            otherPhoneField.RegexValidation = "";
                            otherPhoneField.RegexErrorMessage = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers AJAX links so a parent combo refreshes only its targets behind the small
        /// loading panel. Subset children are linked through their combo boxes. Address-set
        /// children are linked through their input panels, since they receive values rather than
        /// lists. The lookups assume each CommonField contains "inputComboBox" and "inputPanel".
        /// </summary>
        private void AddAjaxSettings()
        {
            if (_subsetSettings.Enabled)
            {
                NameValueCollection subsetList = (NameValueCollection)this.Session["subsetList"];
                CommonField commonField;
                foreach (string key in subsetList.AllKeys)
                {
                    commonField = (CommonField)this.generalFields.FindControl(key);
                    if (commonField != null)
                    {
                        var parentCombo = (Telerik.Web.UI.RadComboBox)commonField.FindControl("inputComboBox");

                        CommonField childField;
                        foreach (string value in subsetList.GetValues(key))
                        {
                            childField = (CommonField)this.generalFields.FindControl(value);
                            if (childField != null)
                            {
                                var childCombo = (Telerik.Web.UI.RadComboBox)childField.FindControl("inputComboBox");
                                this.ajaxManager.AjaxSettings.AddAjaxSetting(parentCombo, childCombo, smallLoadingPanel);
                            }
                        }
                    }
                }
            }

            if (_addrSettings.Enabled)
            {
                CommonField parentField = (CommonField)this.generalFields.FindControl(_addrSettings.ParentField);
                if (parentField != null)
                {
                    var parentCombo = (Telerik.Web.UI.RadComboBox)parentField.FindControl("inputComboBox");

                    Panel childPanel;
                    CommonField childField;
                    foreach (var key in (List<string>)this.Session["addressSetFields"])
                    {
                        childField = (CommonField)this.generalFields.FindControl(key);
                        if (childField != null)
                        {
                            childPanel = (Panel)childField.FindControl("inputPanel");
                            this.ajaxManager.AjaxSettings.AddAjaxSetting(parentCombo, childPanel, smallLoadingPanel);
                        }
                    }
                }
            }
        }
    }
}
