/*
 * Wraps Active Directory work for the rest of the program: testing credentials, finding users,
 * contacts and groups, reading and changing group membership, checking whether values or
 * containers exist, and creating or moving entries. Every GetDirectoryEntry call builds a new
 * RegistryHelper from the stored application and domain name to read the connection settings:
 * domain controller, bind account, password, secure-LDAP flag and port. GetLdapPath turns those
 * settings into an LDAP path. Most searches bind under that path. When the stored domain name is
 * empty, or the caller asks for it, they search the current forest's global catalog instead.
 * Caller-supplied filter values go through EscapeLdapFilterValue before they are placed in a
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Zennotec.Common
{
    public class ADHelper
    {
        /// <summary>
        /// Passed with _domainName to each RegistryHelper, so every call reads the stored
        /// connection settings for this application and domain.
        /// </summary>
        private Utility.Application _application;
        /// <summary>
        /// IsTestSuccessful compares COMException.ErrorCode with this value. It uses the match to
        /// separate rejected credentials, which give false, from other bind errors, which are
        /// rethrown.
        /// </summary>
        private const int ERROR_LOGON_FAILURE = -2147023570; //- login problem (i.e. bad credentials, maybe a locked account, etc.)
        /// <summary>
        /// Used as DirectorySearcher.PageSize. With a page size set, FindAll pulls results in pages
        /// of this many entries until every match is read, instead of stopping at the server's
        /// per-query limit.
        /// </summary>
        private const int PAGE_SIZE = 1000;

        /// <summary>
        /// Empty makes the overloads that test its length search the forest global catalog. It is
        /// also appended to the domain controller name to form host names and DC components.
        /// </summary>
        private string _domainName;

        /// <summary>
        /// Leaves _application and _domainName null. Methods that read _domainName.Length or stored
        /// settings therefore need an instance built with the two-argument constructor.
        /// </summary>
        public ADHelper()
        {
        }

        public ADHelper(Utility.Application application, string domainName)
        {
            _application = application;
            _domainName = domainName;
        }

        /// <summary>
        /// Checks a set of credentials against an explicit controller and domain, not the stored
        /// settings. It returns true when the bind works and false when the server reports a logon
        /// failure.
        /// </summary>
        public bool IsTestSuccessful(string domainCtrl, string domainName, string userName, string password, bool useSecureLDAP, string secureLDAPPort, out string ldapPath)
        {
            // Assigned before the bind, so the caller receives the path on both the true and false
            // results.
            ldapPath = GetLdapPath(domainCtrl, domainName, secureLDAPPort);
            DirectoryEntry dEntry;

            // Secure alone binds with Windows authentication. Adding Encryption asks ADSI for an
            // SSL connection.
            if (useSecureLDAP)
            {
                dEntry = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure | AuthenticationTypes.Encryption);
            }
            else
            {
                dEntry = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure);
            }

            using (dEntry)
            {
                try
                {
                    // Creating a DirectoryEntry does not contact the server. RefreshCache forces
                    // the bind and loads attributes, so bad credentials surface here as a
                    // COMException.
                    dEntry.RefreshCache();
                    return true;
                }
                catch (COMException ex)
                {
                    // Only a logon failure counts as a failed test. Any other COM error, such as
                    // an unreachable server, reaches the caller.
                    if (ex.ErrorCode == ERROR_LOGON_FAILURE)
                    {
                        return false;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds the NetBIOS name of a DNS domain in two binds. RootDSE supplies the configuration
        /// naming context. A one-level search of its Partitions container then finds the crossRef
        /// whose dnsRoot equals domainName. Returns an empty string when no crossRef matches.
        /// </summary>
        public string GetNetBiosName(string domainName, string userName, string password, bool useSecureLDAP)
        {
            string netBiosName = "";
            string ldapPath;
            string configurationNamingContext;
            DirectorySearcher directorySearcher;
            DirectoryEntry dEntry;
            DirectoryEntry root;

            // Binds to RootDSE by domain name alone, with no specific controller or port, so
            // whichever server answers for the domain is used.
            ldapPath = string.Format("LDAP://{0}/RootDSE", domainName);

            if (useSecureLDAP)
            {
                dEntry = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure | AuthenticationTypes.Encryption);
            }
            else
            {
                dEntry = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure);
            }

            using (dEntry)
            {
                configurationNamingContext = (string)dEntry.Properties["configurationNamingContext"].Value;
                ldapPath = "LDAP://CN=Partitions," + configurationNamingContext;

                if (useSecureLDAP)
                {
                    root = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure | AuthenticationTypes.Encryption);
                }
                else
                {
                    root = new DirectoryEntry(ldapPath, userName, password, AuthenticationTypes.Secure);
                }

                using (root)
                {
                    using (directorySearcher = new DirectorySearcher(root))
                    {
                        // crossRef objects sit directly under CN=Partitions, so a one-level search
                        // covers them.
                        directorySearcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                        directorySearcher.PropertiesToLoad.Add("netbiosname");
                        // nETBIOSName=* keeps only crossRefs that have a NetBIOS name set. dnsRoot
                        // must equal the domain name exactly as passed in.
                        directorySearcher.Filter = "(&(objectcategory=Crossref)(nETBIOSName=*)(dnsRoot=" + domainName + "))";
                        directorySearcher.SizeLimit = 1;
                        SearchResult result = directorySearcher.FindOne();

                        if (result != null)
                        {
                            // GetProperty returns the first value, or an empty string when the
                            // attribute is absent.
                            netBiosName = GetProperty(result, "nETBIOSName");
                        }
                        return netBiosName;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an entry from the stored LDAP path as it stands, without composing one through
        /// GetLdapPath. Settings are read again on each call. The caller owns the returned entry
        /// and must dispose it.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            RegistryHelper regHelper = new RegistryHelper(_application, _domainName, true);

            DirectoryEntry dEntry;

            if (regHelper.UseSecureLdap)
            {
                dEntry = new DirectoryEntry(regHelper.LdapPath, regHelper.AdUser, regHelper.AdPassword, AuthenticationTypes.Secure | AuthenticationTypes.Encryption);
            }
            else
            {
                dEntry = new DirectoryEntry(regHelper.LdapPath, regHelper.AdUser, regHelper.AdPassword, AuthenticationTypes.Secure);
            }
            return dEntry;
        }

        /// <summary>
        /// Like the other overload, but GetLdapPath composes the path from the stored controller
        /// and port plus baseOu, so the entry is rooted at that container. A non-empty baseOu must
        /// end with a comma. The caller disposes the result.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry(string baseOu)
        {
            RegistryHelper regHelper = new RegistryHelper(_application, _domainName, true);
            string ldapPath;
            DirectoryEntry dEntry;

            ldapPath = GetLdapPath(regHelper.DomainController, _domainName, regHelper.SecureLdapPort, baseOu);

            if (regHelper.UseSecureLdap)
            {
                dEntry = new DirectoryEntry(ldapPath, regHelper.AdUser, regHelper.AdPassword, AuthenticationTypes.Secure | AuthenticationTypes.Encryption);
            }
            else
            {
                dEntry = new DirectoryEntry(ldapPath, regHelper.AdUser, regHelper.AdPassword, AuthenticationTypes.Secure);
            }

            return dEntry;
        }

        /// <summary>
        /// Finds one person by sAMAccountName (users only) or by distinguishedName (users or
        /// contacts). A non-empty _domainName searches the configured domain. An empty one searches
        /// the forest global catalog. Returns null when nothing matches.
        /// </summary>
        public SearchResult GetSearchResult(string userId, IdentityType identityType)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher;

            if (_domainName.Length > 0)
            {
                dEntry = GetDirectoryEntry();
                directorySearcher = new DirectorySearcher(dEntry);
            }
            else
            {
                directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
            }

            // A using block accepts a null dEntry, which happens in the global catalog branch.
            // Disposal is then skipped.
            using (dEntry)
            {
                using (directorySearcher)
                {
                    // Only these two identity types set a filter. Any other value leaves the
                    // searcher's filter as it was.
                    switch (identityType)
                    {
                        case IdentityType.SamAccountName:
                            directorySearcher.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(userId) + "))";
                            break;
                        case IdentityType.DistinguishedName:
                            directorySearcher.Filter = "(&(|(&(objectCategory=Person)(objectClass=user))(&(objectCategory=Person)(objectClass=contact)))(distinguishedName=" + EscapeLdapFilterValue(userId) + "))";
                            break;
                    }
                    // SizeLimit 1 lets the server stop after the first match, since FindOne keeps
                    // only one result.
                    directorySearcher.SizeLimit = 1;
                    return directorySearcher.FindOne();
                }
            }

        }

        /// <summary>
        /// The same user-or-contact lookup by DN. Here the caller picks the global catalog or the
        /// configured domain directly, rather than letting _domainName decide.
        /// </summary>
        public SearchResult GetSearchResult(string distinguishedName, bool useGlobalCatalog)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher;

            if (useGlobalCatalog)
            {
                directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
            }
            else 
            {
                dEntry = GetDirectoryEntry();
                directorySearcher = new DirectorySearcher(dEntry);
            }

            using (dEntry)
            {
                using (directorySearcher)
                {
                    directorySearcher.Filter = "(&(|(&(objectCategory=Person)(objectClass=user))(&(objectCategory=Person)(objectClass=contact)))(distinguishedName=" + EscapeLdapFilterValue(distinguishedName) + "))";
                    directorySearcher.SizeLimit = 1;
                    return directorySearcher.FindOne();
                }
            }

        }

        /// <summary>
        /// Finds a user in the configured domain whose attribute named by propertyName equals the
        /// SID's string form. SecurityIdentifier.ToString gives the S-1-5-... notation. Returns
        /// null when no user matches.
        /// </summary>
        public SearchResult GetSearchResult(SecurityIdentifier sid, string propertyName)
        {
            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    directorySearcher.Filter = "(&(objectCategory=Person)(objectClass=user)(" + propertyName + "=" + sid.ToString() + "))";
                    directorySearcher.SizeLimit = 1;
                    return directorySearcher.FindOne();
                }
            }
        }

        /// <summary>
        /// Resolves a userPrincipalName to a user in the configured domain. It loads sAMAccountName
        /// so the caller can read the logon name from the result. Returns null when not found.
        /// </summary>
        public SearchResult GetResultByUPN(string userPrincipalName)
        {
            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    directorySearcher.Filter = "(&(objectCategory=Person)(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(userPrincipalName) + "))";
                    directorySearcher.PropertiesToLoad.Add("sAMAccountName");
                    directorySearcher.SizeLimit = 1;
                    return directorySearcher.FindOne();
                }
            }
        }

        /// <summary>
        /// Checks a user's password with an LDAP bind to the stored domain controller. On failure
        /// it maps the server's data code into a LogonError for the caller. The out error is
        /// assigned on both the true and false paths.
        /// </summary>
        public bool IsAuthenticated(string userName, string password, out Utility.LogonError error)
        {
            try
            {
                RegistryHelper regHelper = new RegistryHelper(_application, _domainName, true);

                // The host is the stored controller name qualified by the domain: dc1 and
                // corp.example.com give dc1.corp.example.com. No port is given, so LdapConnection
                // uses its default.
                StringBuilder gcHostName = new StringBuilder(regHelper.DomainController);
                gcHostName.Append(".");
                gcHostName.Append(_domainName);

                using (var ldapConnection = new LdapConnection(gcHostName.ToString()))
                {
                    var credential = new NetworkCredential(userName, password);
                    ldapConnection.Credential = credential;
                    // Bind throws LdapException when the server rejects the credentials. Reaching
                    // the next line means they were accepted.
                    ldapConnection.Bind();
                    error = Utility.LogonError.NoError;
                    return true;
                }
            }
            catch (LdapException ex)
            {
                string errorMessage = ex.ServerErrorMessage;
                // Takes the third comma-separated part of the server message, then the third
                // space-separated word of it. For a part reading " data 775", the split gives "",
                // "data", "775", so errorCode is "775". A null message leaves errorCode null.
                string errorCode = errorMessage?.Split(',')[2].Split(' ')[2];

                // Maps the server data code to a reason: 532 to PasswordExpired, 773 to
                // UserMustChangePassword, 775 to UserAccountLocked.
                switch (errorCode)
                {
                    case "532":
                        error = Utility.LogonError.PasswordExpired;
                        break;
                    case "773":
                        error = Utility.LogonError.UserMustChangePassword;
                        break;
                    case "775":
                        error = Utility.LogonError.UserAccountLocked;
                        break;
                    default:
                        // Any other code, or a null server message, becomes InvalidCredentials.
                        error = Utility.LogonError.InvalidCredentials;
                        break;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Non-LDAP failures, including errors while reading settings, are rethrown as a
                // plain Exception that carries only the original message.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns the sorted common names of the groups a user directly belongs to, read from
        /// memberOf. Nested memberships and the primary group are not part of that attribute.
        /// Returns an empty list when the user is not found.
        /// </summary>
        public List<string> GetMemberOf(string userId, IdentityType identityType)
        {
            List<string> groups = new List<string>();

            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    switch (identityType)
                    {
                        case IdentityType.SamAccountName:
                            directorySearcher.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(userId) + "))";
                            break;
                        case IdentityType.DistinguishedName:
                            directorySearcher.Filter = "(&(objectCategory=Person)(objectClass=user)(distinguishedName=" + EscapeLdapFilterValue(userId) + "))";
                            break;
                    }
                    directorySearcher.SizeLimit = 1;
                    directorySearcher.PropertiesToLoad.Add("memberOf");
                    SearchResult result = directorySearcher.FindOne();

                    // A user with no memberOf values, or no matching user, leaves the list empty.
                    if (result != null && result.Properties.Contains("memberOf"))
                    {
                        ResultPropertyValueCollection rp = result.Properties["memberOf"];
                        foreach (object o in rp)
                        {
                            // Takes the text between the first and second '=' of the group's first
                            // RDN. CN=Sales,OU=Groups,DC=corp,DC=example,DC=com splits on ',' to
                            // CN=Sales, then on '=' to Sales.
                            string objectText = (string)o;
                            string[] splitGroup = objectText.Split(',');
                            string[] splitCN = splitGroup[0].Split('=');
                            string groupName = splitCN[1];
                            groups.Add(groupName);
                        }
                    }
                }
            }
            // Sorted with the default string comparer, so callers get a stable order whatever
            // order the server returned.
            groups.Sort();
            return groups;
        }

        /// <summary>
        /// Returns the raw memberOf DNs of a user or contact, or null when the object is missing or
        /// has no memberOf. Unlike the other overload, it neither parses nor sorts them.
        /// </summary>
        public ResultPropertyValueCollection GetMemberOf(string objectId)
        {
            ResultPropertyValueCollection members = null;

            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    directorySearcher.Filter = "(&(|(&(objectCategory=Person)(objectClass=user))(&(objectCategory=Person)(objectClass=contact)))(distinguishedName=" + EscapeLdapFilterValue(objectId) + "))";
                    directorySearcher.SizeLimit = 1;
                    directorySearcher.PropertiesToLoad.Add("memberOf");
                    SearchResult result = directorySearcher.FindOne();

                    if (result != null && result.Properties.Contains("memberOf"))
                    {
                        members = result.Properties["memberOf"];
                    }
                }
            }
            return members;
        }

        /// <summary>
        /// Finds groups that the given user manages through managedBy or msExchCoManagedByLink,
        /// including links that go through nested groups. customLdapFilter can narrow the results
        /// further. Loads DN, cn and description.
        /// </summary>
        public SearchResultCollection GetGroupsManagedBy(string distinguishedName, string customLdapFilter)
        {
            StringBuilder ldapFilter = new StringBuilder();
            // 1.2.840.113556.1.4.1941 is the Active Directory in-chain matching rule. It matches a
            // link attribute that reaches the DN directly or through a chain of nested objects.
            ldapFilter.Append("(&(objectClass=group)(|(managedBy:1.2.840.113556.1.4.1941:=");
            ldapFilter.Append(EscapeLdapFilterValue(distinguishedName));
            ldapFilter.Append(")(msExchCoManagedByLink:1.2.840.113556.1.4.1941:=");
            ldapFilter.Append(EscapeLdapFilterValue(distinguishedName));
            ldapFilter.Append("))");

            // customLdapFilter must not be null. When it is non-empty it goes inside the outer
            // AND, so it should be one or more parenthesised terms such as (cn=Sales*).
            if (customLdapFilter.Length > 0)
            {
                ldapFilter.Append(customLdapFilter);
            }

            ldapFilter.Append(")");

            // No PageSize is set here, so the number of results is bounded by the server's size
            // limit.
            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    directorySearcher.Filter = ldapFilter.ToString();
                    directorySearcher.PropertiesToLoad.Add("distinguishedName");
                    directorySearcher.PropertiesToLoad.Add("cn");
                    directorySearcher.PropertiesToLoad.Add("description");
                    return directorySearcher.FindAll();
                }
            }
        }

        /// <summary>
        /// Lists a group's direct members as DN and display name, sorted by display name. Each DN
        /// in the group's member attribute is resolved through the global catalog. Contacts are
        /// included only when showContact is true. Returns an empty list for an unknown group.
        /// </summary>
        public List<GroupMember> GetGroupMembers(string groupId, bool showContact = true)
        {
            List<GroupMember> memberList = new List<GroupMember>();
            SearchResult resultGroup = GetGroup(groupId);

            if (resultGroup != null)
            {
                // member holds DNs of direct members only. Nested groups are not expanded. Members
                // that are groups or computers fail the person filter below and are left out.
                ResultPropertyValueCollection rpc = resultGroup.Properties["member"];
                memberList = new List<GroupMember>(rpc.Count);

                SearchResult resultMember = null;
                string displayName = "";
                string distinguishedName;

                StringBuilder memberFilter = new StringBuilder();
                // With showContact the finished filter is
                // (&(|(&(objectCategory=person)(objectClass=user))(&(objectCategory=person)(objectClass=contact)))(distinguishedName=dn)).
                // Without it, the OR keeps only the user term.
                memberFilter.Append("(&(|(&(objectCategory=person)(objectClass=user))");

                if (showContact)
                {
                    memberFilter.Append("(&(objectCategory=person)(objectClass=contact))");
                }

                memberFilter.Append(")(distinguishedName=");

                // The global catalog is searched so that members from other domains in the forest
                // can be resolved.
                using (DirectorySearcher directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher())
                {
                    for (int i = 0; i < rpc.Count; i++)
                    {
                        distinguishedName = rpc[i].ToString();
                        directorySearcher.Filter = memberFilter.ToString() + EscapeLdapFilterValue(distinguishedName) + "))";
                        directorySearcher.PropertiesToLoad.Add("displayName");
                        directorySearcher.PropertiesToLoad.Add("cn");
                        directorySearcher.SizeLimit = 1;
                        resultMember = directorySearcher.FindOne();

                        if (resultMember != null)
                        {
                            // Prefers displayName and falls back to cn when it is absent.
                            if (resultMember.Properties.Contains("displayName"))
                            {
                                displayName = resultMember.Properties["displayName"][0].ToString();
                            }
                            else if (resultMember.Properties.Contains("cn"))
                            {
                                displayName = resultMember.Properties["cn"][0].ToString();
                            }
                            memberList.Add(new GroupMember { DistinguishedName = distinguishedName, DisplayName = displayName });
                        }
                    }
                }
            }

            // Sorts by display name with the default comparer. When the group was not found, the
            // empty list from the start is returned.
            return memberList.OrderBy(m => m.DisplayName).ToList();
        }

        /// <summary>
        /// Applies a batch of membership changes to one group. Each entry whose DN resolves to a
        /// person or group anywhere in the forest is removed when its Action is RemoveMember and
        /// added otherwise. Entries whose DN is not found are skipped.
        /// </summary>
        public void UpdateGroupMembers(string groupId, List<GroupMember> memberList)
        {
            SearchResult result = GetGroup(groupId);

            if (result != null)
            {
                using (DirectoryEntry adGroup = result.GetDirectoryEntry())
                {
                    using (DirectorySearcher dsMembers = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher())
                    {
                        foreach (GroupMember groupMember in memberList)
                        {
                            // Looks up persons or groups by DN through the global catalog, so
                            // members from other domains can be added.
                            dsMembers.Filter = "(&(|(objectCategory=Person)(objectCategory=Group))(distinguishedName=" + EscapeLdapFilterValue(groupMember.DistinguishedName) + "))";
                            SearchResult searchMember = dsMembers.FindOne();
                            if (searchMember != null)
                            {
                                using (DirectoryEntry newMember = searchMember.GetDirectoryEntry())
                                {
                                    if (groupMember.Action == Utility.GroupAction.RemoveMember)
                                    {
                                        // IsMember, Remove and Add are ADSI group methods called
                                        // through Invoke with the member's ADsPath. Removal runs
                                        // only after IsMember confirms the member is present. Add
                                        // is called without such a check.
                                        if ((bool)adGroup.Invoke("IsMember", new object[] { newMember.Path }))
                                        {
                                            adGroup.Invoke("Remove", new Object[] { newMember.Path });
                                        }
                                    }
                                    else
                                    {
                                        adGroup.Invoke("Add", new Object[] { newMember.Path });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a group by DN in the configured domain and loads its member attribute.
        /// GetGroupMembers and UpdateGroupMembers depend on it. Returns null when no group matches.
        /// </summary>
        private SearchResult GetGroup(string distinguishedName)
        {
            using (DirectoryEntry dEntry = GetDirectoryEntry())
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    directorySearcher.Filter = "(&(&(objectCategory=Group)(objectClass=group))(distinguishedName=" + EscapeLdapFilterValue(distinguishedName) + "))";
                    directorySearcher.PropertiesToLoad.Add("member");
                    directorySearcher.SizeLimit = 1;
                    return directorySearcher.FindOne();
                }
            }
        }

        /// <summary>
        /// Lists groups under baseOu and its whole subtree, loading DN and cn. Each flag adds an
        /// exclusion term to the filter. Paging is used so that all matches come back.
        /// </summary>
        public SearchResultCollection GetGroups(string baseOu, bool excludeCriticalSystemObject, bool excludeDomainLocal, bool excludeSecurityGroups)
        {
            StringBuilder ldapFilter = new StringBuilder("(&(objectCategory=Group)(objectClass=group))");

            if (excludeCriticalSystemObject)
            {
                // isCriticalSystemObject is TRUE on built-in objects, so this drops those groups.
                ldapFilter.Append("(!isCriticalSystemObject=TRUE)");
            }

            if (excludeDomainLocal)
            {
                // 1.2.840.113556.1.4.803 is the bitwise-AND matching rule. It matches when every
                // bit of the value is set in groupType, and bit 4 marks domain-local scope.
                ldapFilter.Append("(!groupType:1.2.840.113556.1.4.803:=4)");
            }

            if (excludeSecurityGroups)
            {
                // 2147483648 is the security-enabled groupType bit. Excluding it leaves only
                // distribution groups.
                ldapFilter.Append("(!groupType:1.2.840.113556.1.4.803:=2147483648)");
            }

            using (DirectoryEntry dEntry = GetDirectoryEntry(baseOu))
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(dEntry))
                {
                    // All fragments share one outer AND. With every exclusion set, the filter
                    // reads
                    // (&(&(objectCategory=Group)(objectClass=group))(!isCriticalSystemObject=TRUE)(!groupType...=4)(!groupType...=2147483648)).
                    directorySearcher.Filter = "(&" + ldapFilter.ToString() + ")";
                    directorySearcher.PageSize = PAGE_SIZE;
                    directorySearcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    directorySearcher.PropertiesToLoad.Add("distinguishedName");
                    directorySearcher.PropertiesToLoad.Add("cn");
                    return directorySearcher.FindAll();
                }
            }
        }

        /// <summary>
        /// Runs a caller-built filter under baseOu, or through the global catalog. It loads DN,
        /// sAMAccountName, userAccountControl, each field's attribute and the photo attribute when
        /// one is given. Results are sorted by the first field.
        /// </summary>
        public SearchResultCollection GetResultList(string baseOu, string filters, List<Field> fieldList, Photo photoField, int maxResults, bool useGlobalCatalog = false)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher;

            if (useGlobalCatalog)
            {
                directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
            }
            else
            {
                dEntry = GetDirectoryEntry(baseOu);
                directorySearcher = new DirectorySearcher(dEntry);
            }

            using (dEntry)
            {
                using (directorySearcher)
                {
                    // filters is wrapped in one AND, so it must be one or more parenthesised
                    // terms. For example, (objectClass=user)(sn=A*) becomes
                    // (&(objectClass=user)(sn=A*)).
                    directorySearcher.Filter = "(&" + filters + ")";

                    // A positive maxResults caps the results with SizeLimit. Zero or less turns on
                    // paging so that every match is returned.
                    if (maxResults > 0)
                    {
                        directorySearcher.SizeLimit = maxResults;
                    }
                    else
                    {
                        directorySearcher.PageSize = PAGE_SIZE;
                    }

                    directorySearcher.PropertiesToLoad.Add("distinguishedname");
                    directorySearcher.PropertiesToLoad.Add("sAMAccountName");
                    directorySearcher.PropertiesToLoad.Add("userAccountControl");

                    foreach (Field field in fieldList)
                    {
                        directorySearcher.PropertiesToLoad.Add(field.Attribute);
                    }

                    if (photoField != null)
                    {
                        directorySearcher.PropertiesToLoad.Add(photoField.Attribute);
                    }

                    // fieldList must hold at least one element, because its first attribute sets
                    // the server-side ascending sort.
                    directorySearcher.Sort = new SortOption(fieldList[0].Attribute, SortDirection.Ascending);

                    return directorySearcher.FindAll();
                }
            }
        }
        
        /// <summary>
        /// Returns matches for a filter, loading and sorting by a single attribute. Like
        /// GetSearchResult, it searches the configured domain under baseOu when _domainName is set
        /// and the forest global catalog otherwise.
        /// </summary>
        public SearchResultCollection GetResultList(string baseOu, string filter, string field, int size = 0)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher;

            if (_domainName.Length > 0)
            {
                dEntry = GetDirectoryEntry(baseOu);
                directorySearcher = new DirectorySearcher(dEntry);
            }
            else
            {
                directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
            }

            using (dEntry)
            {
                using (directorySearcher)
                {
                    directorySearcher.Filter = "(&" + filter + ")";
                    directorySearcher.PropertiesToLoad.Add(field);
                    directorySearcher.Sort = new SortOption(field, SortDirection.Ascending);
                    
                    // Zero keeps the server's default size limit. No paging is requested in either
                    // case.
                    if (size > 0)
                    {
                        directorySearcher.SizeLimit = size;
                    }

                    return directorySearcher.FindAll();
                }
            }
        }

        /// <summary>
        /// Returns matches with DN, displayName, department and title, searching the domain root or
        /// the global catalog as the caller chooses. The size value becomes SizeLimit unchanged, so
        /// 0 means the server default.
        /// </summary>
        public SearchResultCollection GetResultList(string filter, int size, bool useGlobalCatalog)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher;

            if (useGlobalCatalog)
            {
                directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
            }
            else
            {
                dEntry = GetDirectoryEntry();
                directorySearcher = new DirectorySearcher(dEntry);
            }

            using (dEntry)
            {
                using (directorySearcher)
                {
                    directorySearcher.Filter = "(&" + filter + ")";
                    directorySearcher.SizeLimit = size;
                    directorySearcher.PropertiesToLoad.Add("distinguishedName");
                    directorySearcher.PropertiesToLoad.Add("displayName");
                    directorySearcher.PropertiesToLoad.Add("department");
                    directorySearcher.PropertiesToLoad.Add("title");
                    return directorySearcher.FindAll();
                }
            }
        }

        /// <summary>
        /// Reports whether any person already has the given value for one of four supported fields.
        /// The match on fieldId ignores case. Each field picks its own search scope.
        /// </summary>
        public bool DoesFieldExist(string ou, string fieldId, string fieldValue)
        {
            DirectoryEntry dEntry = null;
            DirectorySearcher directorySearcher = null;
            bool fieldFound = false;
            string propertyToFind = string.Empty;

            // Scopes per field: commonname searches inside ou, username searches the domain root,
            // and userprincipalname and email search the whole forest through the global catalog.
            switch (fieldId.ToLower()) 
            {
                case "commonname":
                    dEntry = GetDirectoryEntry(ou);
                    directorySearcher = new DirectorySearcher(dEntry);
                    propertyToFind = "cn";
                    break;
                case "username":
                    dEntry = GetDirectoryEntry();
                    directorySearcher = new DirectorySearcher(dEntry);
                    propertyToFind = "samaccountname";
                    break;
                case "userprincipalname":
                    directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
                    propertyToFind = "userprincipalname";
                    break;
                case "email":
                    directorySearcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher();
                    propertyToFind = "mail";
                    break;
            }

            // An unrecognised fieldId leaves the searcher null, so no query runs and the result is
            // false.
            if (directorySearcher != null)
            {
                using (dEntry)
                {
                    using (directorySearcher)
                    {
                        directorySearcher.Filter = "(&(objectCategory=Person)(" + propertyToFind + "=" + EscapeLdapFilterValue(fieldValue) + "))";
                        directorySearcher.SizeLimit = 1;
                        using (SearchResultCollection src = directorySearcher.FindAll())
                        {
                            // SizeLimit 1 keeps the count at 0 or 1. The collection is disposed
                            // right after the count is read.
                            fieldFound = src.Count > 0;
                        }
                    }
                }
            }

            return fieldFound;
        }

        /// <summary>
        /// Checks whether a container exists at the path composed from the stored controller, port
        /// and ou.
        /// </summary>
        public bool DoesOuExist(string ou)
        {
            RegistryHelper regHelper = new RegistryHelper(_application, _domainName, false);
            string ldapPath = GetLdapPath(regHelper.DomainController, _domainName, regHelper.SecureLdapPort, ou);

            // DirectoryEntry.Exists is static and takes no credentials. It checks under the
            // security context of the running process, not the stored bind account.
            if (DirectoryEntry.Exists(ldapPath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a child object named CN=commonName with the given objectClass under ouName and
        /// saves it. The returned entry outlives the parent's using block, and the caller must
        /// dispose it.
        /// </summary>
        public DirectoryEntry AddEntryToOu(string ouName, string commonName, string objectClass)
        {
            using (DirectoryEntry dEntry = GetDirectoryEntry(ouName))
            {
                DirectoryEntry de = dEntry.Children.Add("CN=" + commonName, objectClass);
                // CommitChanges writes the new object to the directory. Attributes that the object
                // class requires must be settable at this point, or the server rejects the commit.
                de.CommitChanges();
                return de;
            }
        }

        /// <summary>
        /// Moves the person from a search result into the container at ouName under the stored
        /// connection settings. Both entries are disposed afterwards.
        /// </summary>
        public void MovePersonToOu(SearchResult person, string ouName)
        {
            using (DirectoryEntry user = person.GetDirectoryEntry())
            {
                using (DirectoryEntry newLocation = GetDirectoryEntry(ouName))
                {
                    user.MoveTo(newLocation);
                }
            }
        }

        private string GetLdapPath(string domainCtrl, string domainName, string secureLDAPPort, string baseOu="")
        {
            StringBuilder ldapPath = new StringBuilder("LDAP://");
            ldapPath.Append(domainCtrl);
            ldapPath.Append(".");
            ldapPath.Append(domainName);
            
            // An empty port leaves the path without one. The port is added whenever it is
            // non-empty, whether or not secure LDAP is on.
            if (secureLDAPPort.Length > 0)
            {
                ldapPath.Append(":");
                ldapPath.Append(secureLDAPPort);
            }

            ldapPath.Append("/");

            // baseOu goes in unchanged, directly before the DC components, so it must end with its
            // own comma.
            if (baseOu.Length > 0)
            {
                ldapPath.Append(baseOu);
            }

            // Each dot-separated label of the domain becomes a DC component. The final trailing
            // comma is trimmed on return.
            string[] splitDN = domainName.Split('.');

            for (int i = 0; i < splitDN.Length; i++)
            {
                ldapPath.Append("DC=");
                ldapPath.Append(splitDN[i]);
                ldapPath.Append(",");
            }
            return ldapPath.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Returns the first value of a property as a string, or an empty string when the result
        /// lacks it.
        /// </summary>
        private string GetProperty(SearchResult result, string propertyName)
        {
            string propertyValue = "";

            if (result.Properties.Contains(propertyName))
            {
                propertyValue = result.Properties[propertyName][0].ToString();
            }
            return propertyValue;
        }

        /// <summary>
        /// Escapes the five characters that have special meaning in LDAP filter values as a
        /// backslash and two hex digits. For example, a*(b) becomes a\2a\28b\29. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder(value.Length);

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
    }
}
