/*
 * Loads an XML configuration file once and exposes its sections as properties, each of which walks
 * from the root appSettings element down to named child elements again on every access. Helper
 * methods turn those elements into lists, dictionaries and tab-separated strings: authorized
 * organizational units, audit log headers, user-list field ids, OU choices and value lists.
 * Authorization combines each tab's visible attribute with group entries whose attribute names
 * match Utility.Tab member names, so those enum names must match element and attribute names in
 * the file. Nothing is cached or validated, so a missing element or attribute shows up as a
 * NullReferenceException when a getter dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Zennotec.Common
{
    /// <summary>
    /// Class provides property to get values from configuration file
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Root appSettings element, set once in the constructor. Every section getter starts here,
        /// so if the file's root has another name this is null and each getter throws.
        /// </summary>
        private readonly XElement _appSettings;
        /// <summary>
        /// The whole loaded document is kept because IsValidVersion reads the node that comes
        /// before the root element.
        /// </summary>
        private readonly XDocument _document;

        #region Page Element
        /// <summary>
        /// Element returns null when loginPage is absent, and the login-page child properties below
        /// then throw instead of returning null.
        /// </summary>
        public XElement LoginPage
        {
            get { return _appSettings.Element("loginPage"); }
        }

        public XElement Captcha
        {
            get { return this.LoginPage.Element("captcha"); }
        }

        public XElement ForgotPasswordButton
        {
            get { return this.LoginPage.Element("forgotPasswordButton"); }
        }

        public XElement AuthorizedOrganizationalUnits
        {
            get { return this.LoginPage.Element("authorizedOrganizationalUnits"); }
        }

        public XElement AuthorizedUserGroups
        {
            get { return this.LoginPage.Element("authorizedUserGroups"); }
        }

        public XElement ResourceDomain
        {
            get { return _appSettings.Element("resourceDomain"); }
        }

        public XElement DefaultPage
        {
            get { return _appSettings.Element("defaultPage"); }
        }

        public XElement DirectorySearch
        {
            get { return this.DefaultPage.Element("directorySearch"); }
        }

        public XElement DirectoryUpdate
        {
            get { return DefaultPage.Element("directoryUpdate"); }
        }

        public XElement Help
        {
            get { return this.DefaultPage.Element("help"); }
        }

        public XElement LogOff
        {
            get { return this.DefaultPage.Element("logOff"); }
        }
        
        public string RequiredFieldErrorMessage
        {
            // A missing requiredFieldErrorMessage attribute throws NullReferenceException rather
            // than yielding an empty message.
            get { return " " + this.DefaultPage.Attribute("requiredFieldErrorMessage").Value; }
        }

        public XElement UserInfoTab
        {
            get { return this._appSettings.Element("userInformationTab"); }
        }

        public XElement LookupFields
        {
            get { return this.UserInfoTab.Element("lookupFields"); }
        }
        
        public XElement PhotoUpload
        {
            get { return this.UserInfoTab.Element("photoUpload"); }
        }

        public int PhotoUploadMaxFileSize
        {
            get
            {
                // The attribute is multiplied by 1024, so "500" gives 512000. int.Parse throws
                // FormatException on non-numeric text, and values above 2097151 no longer fit in
                // an int after the multiplication.
                int fileSize = int.Parse(this.PhotoUpload.Attribute("maxFileSize").Value);
                return fileSize * 1024;
            }
        }

        public string RegularExpressionErrorMessage
        {
            // The message is padded with one space on each side, so "Invalid format" becomes "
            // Invalid format ".
            get { return " " + this.UserInfoTab.Attribute("regularExpressionErrorMessage").Value + " "; }
        }

        public XElement PowerShell
        {
            get { return this.UserInfoTab.Element("powerShell"); }
        }

        public XElement PasswordChangeTab
        {
            get { return this._appSettings.Element("passwordChangeTab"); }
        }

        public XElement PasswordExpirationReminder
        {
            get { return this.PasswordChangeTab.Element("passwordExpirationReminder"); }
        }

        public XElement PasswordExpiredNotification
        {
            get { return this.PasswordChangeTab.Element("passwordExpiredNotification"); }
        }

        public XElement IdentityVerificationTab
        {
            get { return this._appSettings.Element("identityVerificationTab"); }
        }

        public XElement SecurityQuestions
        {
            get { return this.IdentityVerificationTab.Element("securityQuestions"); }
        }

        public XElement AuthenticatorApp
        {
            get { return this.IdentityVerificationTab.Element("authenticatorApp"); }
        }

        public XElement GroupManagementTab
        {
            get { return this._appSettings.Element("groupManagementTab"); }
        }

        public XElement GroupCustomLdapFilter
        {
            get { return this.GroupManagementTab.Element("customLdapFilter"); }
        }

        public XElement GroupMembers
        {
            get { return this.GroupManagementTab.Element("members"); }
        }

        public XElement Auditing
        {
            get { return this._appSettings.Element("auditing"); }
        }

        public XElement AuditingAttribute
        {
            get { return this.Auditing.Element("auditingAttribute"); }
        }

        public XElement AuditingLogFile
        {
            get { return this.Auditing.Element("auditingLogFile"); }
        }

        public string AuditingLogFileFolder
        {
            get
            {
                // A backslash is appended so a file name can be concatenated directly. A folder
                // value that already ends in a backslash ends up with two.
                return this.AuditingLogFile.Attribute("logFileFolder").Value + "\\";                
            }
        }

        public string AuditingLogFileHeader
        {
            get
            {
                StringBuilder header = new StringBuilder();
                // Attributes are read in document order, so the column order follows the attribute
                // order: date="Date" user="User" gives "Date\tUser". TrimEnd drops the final tab,
                // and a headers element with no attributes yields an empty string.
                foreach (XAttribute attribute in this.AuditingLogFile.Element("headers").Attributes())
                {
                    header.Append(attribute.Value);
                    header.Append("\t");
                }

                return header.ToString().TrimEnd('\t');                
            }
        }

        public XElement EmailSmtp
        {
            // If emailSettings is missing, the second Element call throws instead of returning
            // null.
            get { return this._appSettings.Element("emailSettings").Element("smtp"); }
        }

        // Self-Service Page
        public XElement UserIdentity
        {
            get { return this._appSettings.Element("userIdentity"); }
        }

        /// <summary>
        /// The _DP properties read the same child names as Captcha, SecurityQuestions and
        /// AuthenticatorApp, but from the userIdentity and identityVerification sections instead of
        /// loginPage and identityVerificationTab.
        /// </summary>
        public XElement Captcha_DP
        {
            get { return this.UserIdentity.Element("captcha"); }
        }

        public XElement AccountStatusValidation
        {
            get { return this.UserIdentity.Element("accountStatusValidation"); }
        }

        public XElement IdentityVerification
        {
            get { return this._appSettings.Element("identityVerification"); }
        }

        public XElement SecurityQuestions_DP
        {
            get { return this.IdentityVerification.Element("securityQuestions"); }
        }

        public XElement AuthenticatorApp_DP
        {
            get { return this.IdentityVerification.Element("authenticatorApp"); }
        }

        public XElement AccountUnlock
        {
            get { return this._appSettings.Element("accountUnlock"); }
        }

        public XElement PasswordReset
        {
            get { return this._appSettings.Element("passwordReset"); }
        }

        // Search Page

        public XElement Filters
        {
            get { return this.DefaultPage.Element("filters"); }
        }

        public XElement SearchBox
        {
            get { return this.DefaultPage.Element("searchBox"); }
        }

        public XElement ObjectType
        {
            get { return this.DefaultPage.Element("objectType"); }
        }

        public XElement AccountStatus
        {
            get { return this.DefaultPage.Element("accountStatus"); }
        }

        public XElement SearchByOu
        {
            get { return this.DefaultPage.Element("searchByOu"); }
        }

        public XElement UserList
        {
            get { return this.DefaultPage.Element("userList"); }
        }

        // Directory Update Page
        public XElement PasswordManagementTab
        {
            get { return this._appSettings.Element("passwordManagementTab"); }
        }

        public XElement AccountManagementTab
        {
            get { return this._appSettings.Element("accountManagementTab"); }
        }

        public XElement AccountEnabledDisabledStatus
        {
            get { return this.AccountManagementTab.Element("accountEnabledDisabledStatus"); }
        }

        public XElement AccountExpires
        {
            get { return this.AccountManagementTab.Element("accountExpires"); }
        }

        public XElement AlphabeticalBrowse
        {
            get { return this.DefaultPage.Element("alphabeticalBrowse"); }
        }
        // Org Chart Page

        public XElement OrgChartTab
        {
            get { return this._appSettings.Element("organizationalChartTab"); }
        }

        public XElement OrgChartPhoto
        {
            // The photo element sits beside the field elements inside fields. If fields is
            // missing, this throws.
            get { return this.OrgChartTab.Element("fields").Element("photo"); }
        }

        public IEnumerable<XElement> OrgChartFields
        {
            get
            {
                // The filter is lazy: the visibility test runs each time the result is enumerated,
                // and a field without a visible attribute throws at that point, not here.
                return this.OrgChartTab.Element("fields")
                    .Elements("field")
                    .Where(field => Utility.IsTrue(field.Attribute("visible").Value));
            }
        }
        

        #endregion

        public AppSettings(string filePath)
        {
            // XDocument.Load throws if the file is missing or not well-formed XML, so construction
            // fails rather than producing a half-usable object.
            _document = XDocument.Load(filePath);
            _appSettings = _document.Element("appSettings");
        }

        public bool IsValidVersion(string version)
        {
            bool isValid = false;
            // Only the document's first node is examined, and if it is not a comment the result is
            // false. The test is a substring match, so "1.2" also matches a comment containing
            // "1.23".
            var firstNode = _document.FirstNode;
            if (firstNode is XComment)
            {
                isValid = ((XComment) firstNode).Value.Contains(version);
            }

            return isValid;
        }

        public List<string> GetAuthorizedOuList()
        {
            var allowedOus = new List<string>();
            var ous = AuthorizedOrganizationalUnits.Elements("organizationalUnit").Select(ouElement => ouElement);

            foreach (var ou in ous)
            {
                // Names are lower-cased before being stored, and duplicates are kept.
                allowedOus.Add(ou.Attribute("name").Value.ToLower());
            }


            return allowedOus;
        }

        /// <summary>
        /// Get Log File Header
        /// </summary>
        /// <returns></returns>
        public string GetLogFileHeader()
        {
            // Produces the same string as AuditingLogFileHeader: only the attributes of headers
            // are used, and its child elements are ignored.
            var header = new StringBuilder();

            XElement headers = this.AuditingLogFile.Element("headers");
            foreach (XAttribute attribute in headers.Attributes())
            {
                header.Append(attribute.Value);
                header.Append("\t");
            }

            return header.ToString().TrimEnd('\t');
        }

        /// <summary>
        /// Get Log File Header
        /// </summary>
        /// <param name="userInfo"> true for userInfo header, false for group header</param>
        /// <returns></returns>
        public string GetLogFileHeader(bool userInfo)
        {
            var header = new StringBuilder();
            XElement headers = this.AuditingLogFile.Element("headers");
            // The common columns come first, followed by the attributes of the userInformation or
            // groupManagement child. For example, "Date","User" plus "Field","Old" gives
            // "Date\tUser\tField\tOld". A missing child element throws at the second loop.
            foreach (XAttribute attribute in headers.Attributes())
            {
                header.Append(attribute.Value);
                header.Append("\t");
            }

            XElement tabHeader;
            if (userInfo)
            {
                tabHeader = headers.Element("userInformation");
            }
            else
            {
                tabHeader = headers.Element("groupManagement");
            }

            foreach (XAttribute attribute in tabHeader.Attributes())
            {
                header.Append(attribute.Value);
                header.Append("\t");
            }

            return header.ToString().TrimEnd('\t');
        }

        /// <summary>
        /// Checks the groups of one tab, or the union of all tabs when tab is all. An empty
        /// authorized set means nobody is authorized.
        /// </summary>
        public bool IsAuthorizedUser(List<string> userGroups, Utility.Tab tab)
        {
            bool isAuthorized = false;

            List<string> authorizedGroups;
            if (tab == Utility.Tab.all)
            {
                authorizedGroups = this.GetAuthorizedUserGroups();
            }
            else
            {
                authorizedGroups = this.GetAuthorizedUserGroups(tab);
            }

            if (authorizedGroups.Count > 0)
            {
                // A configured DOMAIN USERS entry authorizes everyone without looking at
                // userGroups. Groups are compared upper-cased because the stored names were
                // upper-cased when collected.
                if (authorizedGroups.Contains("DOMAIN USERS"))
                {
                    isAuthorized = true;
                }
                else
                {
                    // Reached only when DOMAIN USERS is absent, and a null userGroups list throws
                    // here. The loop stops at the first match.
                    foreach (string userGroup in userGroups)
                    {
                        if (authorizedGroups.Contains(userGroup.ToUpper()))
                        {
                            isAuthorized = true;
                            break;
                        }
                    }
                }
            }

            return isAuthorized;
        }
        
        private List<string> GetAuthorizedUserGroups()
        {
            // Builds the union over every tab except all and groupManagementTab, so a group
            // granted only the group management tab does not pass the all check.
            var tabList = new List<Utility.Tab>((Utility.Tab[]) Enum.GetValues(typeof(Utility.Tab)));
            tabList.Remove(Utility.Tab.all);
            tabList.Remove(Utility.Tab.groupManagementTab);

            var authorizedGroups = new List<string>();
            foreach (Utility.Tab tab in tabList)
            {
                // One shared list is passed to every call, so the Contains check in the overload
                // removes duplicates across tabs as well as within one tab.
                GetAuthorizedUserGroups(tab, authorizedGroups);
            }

            return authorizedGroups;
        }

        private List<string> GetAuthorizedUserGroups(Utility.Tab tab, List<string> authorizedGroups = null)
        {
            string tabName = tab.ToString();

            if (authorizedGroups == null)
            {
                authorizedGroups = new List<string>();
            }

            // The enum member's name is used as the element name under appSettings; for example,
            // Utility.Tab.groupManagementTab reads the groupManagementTab element, which must
            // exist and carry a visible attribute. A hidden tab contributes no groups.
            if (Utility.IsTrue(this._appSettings.Element(tabName).Attribute("visible").Value))
            {
                // A group counts for a tab only if it has an attribute named after the tab that
                // Utility.IsTrue accepts. Groups without that attribute are skipped rather than
                // causing an error.
                var groups = this.AuthorizedUserGroups.Elements("group").Where(groupElement => groupElement.Attribute(tabName) != null && Utility.IsTrue(groupElement.Attribute(tabName).Value));
                foreach (XElement group in groups)
                {
                    // Names are trimmed and upper-cased, so name=" Helpdesk " is stored as
                    // "HELPDESK".
                    string groupName = group.Attribute("name").Value.Trim().ToUpper();
            
                    if (!authorizedGroups.Contains(groupName))
                    {
                        authorizedGroups.Add(groupName);
                    }
                }                
            }

            return authorizedGroups;
        }

        public string GetSearchBaseOu(string domainName)
        {
            string searchBase = "";
            // Only the first organizationalUnitFilter's enabled flag decides whether to search,
            // but the query then scans domain entries under every organizationalUnitFilter
            // element.
            if (Utility.IsTrue(this.DefaultPage.Element("organizationalUnitFilter").Attribute("enabled").Value))
            {                
                var list = from ouFilterElement in this.DefaultPage.Elements("organizationalUnitFilter")
                    from domainElement in ouFilterElement.Elements("domain")
                    where Utility.IsEqual(domainElement.Attribute("name").Value, domainName)
                    select domainElement;

                // Domain names are compared with Utility.IsEqual, and the first matching entry's
                // searchBase wins. If nothing matches, the empty string is returned. Count() and
                // First() each run the query.
                if (list.Count() > 0)
                {
                    searchBase = list.First().Attribute("searchBase").Value;
                }
            }

            return searchBase;
        }

        public string GetSearchBaseOu()
        {
            string searchBase = "";
            // Unlike the overload, this reads searchBase directly from the filter element and
            // ignores per-domain entries.
            XElement filter = this.DefaultPage.Element("organizationalUnitFilter");
            if (Utility.IsTrue(filter.Attribute("enabled").Value))
            {
                searchBase = filter.Attribute("searchBase").Value;
            }

            return searchBase;
        }
        
        public Dictionary<string, string> GetOuList()
        {
            // Descendants searches at any depth below defaultPage, so nested searchByOu elements
            // are included, whereas the SearchByOu property reads only a direct child.
            var parent = DefaultPage.Descendants("searchByOu");
            var list = from p in parent
                from c in p.Elements("ou")
                select c;

            var dictionary = new Dictionary<string, string>();
            foreach (XElement element in list)
            {
                // Dictionary.Add throws ArgumentException on a repeated name, so ou names must be
                // unique across all searchByOu elements.
                dictionary.Add(element.Attribute("name").Value, element.Attribute("text").Value);
            }

            return dictionary;
        }

        public Dictionary<string, string> GetAccountInfoFields()
        {
            var dictionary = new Dictionary<string, string>();
            // Every child of accountInformation is treated as a field: its element name is the key
            // and its label is the value. Each child must carry a visible attribute, and a
            // repeated element name throws on Add.
            var accountInfoFields = from element in this._appSettings.Element("accountManagementTab").Elements("accountInformation").Elements()
                where Utility.IsTrue(element.Attribute("visible").Value)
                select element;
            
            foreach (XElement element in accountInfoFields)
            {
                dictionary.Add(element.Name.ToString(), element.Attribute("label").Value);
            }

            return dictionary;
        }

        public List<string> GetFieldList(Utility.FieldType type)
        {
            IEnumerable<XElement> fields;
            if (type == Utility.FieldType.all)
            {
                // For all, a field is included if it is either a column or exported. Both
                // attributes must exist on every field, or the filter throws when it is
                // enumerated.
                fields = this.DefaultPage.Element("userList").Elements("field").Where(field => 
                        Utility.IsTrue(field.Attribute("column").Value) ||
                        Utility.IsTrue(field.Attribute("export").Value));
            }
            else
            {
                // Otherwise the FieldType member's name is used as the attribute name to test, so
                // every field must carry an attribute matching that name.
                fields = this.DefaultPage.Element("userList").Elements("field").Where(field => Utility.IsTrue(field.Attribute(type.ToString()).Value));
            }

            var list = new List<string>();
            foreach (XElement field in fields)
            {
                // Ids are lower-cased, and the list keeps the document order of the fields.
                list.Add(field.Attribute("id").Value.ToLower());
            }

            return list;
        }

        public List<string> GetExportFieldList()
        {
            var fields = this.DefaultPage.Element("userList").Elements("field").Where(field => Utility.IsTrue(field.Attribute("export").Value));
           
            var list = new List<string>();
            foreach (XElement field in fields)
            {
                list.Add(field.Attribute("id").Value.ToLower());
            }
            
            // objectType and accountStatus are appended after the user-list ids with their
            // original casing, unlike the lower-cased ids. The null checks allow those elements to
            // be absent, but if present they must carry an export attribute.
            if (this.ObjectType != null && Utility.IsTrue(this.ObjectType.Attribute("export").Value))
            {
                list.Add("objectType");
            }

            if (this.AccountStatus != null && Utility.IsTrue(this.AccountStatus.Attribute("export").Value))
            {
                list.Add("accountStatus");
            }

            return list;
        }

        public Dictionary<string, string> GetValueList(string field)
        {
            var dictionary = new Dictionary<string, string>();
            foreach (XElement valueElement in GetValueElements(field))
            {
                // Each value element's local name becomes the key and its text attribute the
                // display value. A repeated element name throws ArgumentException.
                dictionary.Add(valueElement.Name.LocalName, valueElement.Attribute("text").Value);
            }
            
            return dictionary;
        }

        public string GetDefaultValues(string field)
        {
            string defaultValue = "";
            foreach (XElement valueElement in GetValueElements(field))
            {
                // Texts are joined with pipes, so values with text A and B give "A|B". A field
                // with no values returns an empty string.
                defaultValue += valueElement.Attribute("text").Value + "|";
            }

            return defaultValue.TrimEnd('|');
        }

        private IEnumerable<XElement> GetValueElements(string field)
        {
            // Every direct child of defaultPage whose name matches field under Utility.IsEqual
            // contributes all of its children. When several parents match, their children are
            // concatenated in document order.
            return from parent in this.DefaultPage.Elements()
                   where Utility.IsEqual(parent.Name.LocalName, field)
                   from value in parent.Elements()
                   select value;
        }
    }
}
