/*
 * Reads and changes Active Directory group data for one domain through
 * System.DirectoryServices.AccountManagement, with connection settings taken from a RegistryHelper
 * each time a PrincipalContext is built. Every constructor opens a context through GetContext, and
 * the five-argument one also loads the user or contact whose memberships get edited. Listing
 * methods return group distinguished names mapped to names, or principals, sorted by name. They
 * use either ADHelper LDAP searches or principal searches. AddGroups and RemoveGroups resolve each
 * group, then AddGroup or RemoveGroup change membership and dispose that group, using principal
 * calls for users and ADSI methods on the underlying DirectoryEntry for contacts.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.Linq;

namespace Zennotec.Common
{
    /// <summary>
    /// Bit flags for group types and for domain controller location. The values are powers of two,
    /// so they combine with bitwise OR and are tested with AND. GetAllGroupPrincipals tests the
    /// domain-local bit against each group's groupType attribute.
    /// </summary>
    internal class Constants
    {
        internal const uint ADS_GROUP_TYPE_BUILTIN_LOCAL_GROUP = 0x00000001;
        internal const uint ADS_GROUP_TYPE_GLOBAL_GROUP = 0x00000002;
        internal const uint ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = 0x00000004;
        /// <summary>
        /// As the top bit, this flag makes groupType negative when read as a 32-bit int: a
        /// security-enabled global group is 0x80000002, read as -2147483646.
        /// </summary>
        internal const uint ADS_GROUP_TYPE_SECURITY_ENABLED = 0x80000000;
        internal const uint ADS_GROUP_TYPE_UNIVERSAL_GROUP = 0x00000008;

        internal const uint DS_FORCE_REDISCOVERY = 0x00000001;
        internal const uint DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010;
        internal const uint DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020;
        internal const uint DS_GC_SERVER_REQUIRED = 0x00000040;
        internal const uint DS_PDC_REQUIRED = 0x00000080;
        internal const uint DS_BACKGROUND_ONLY = 0x00000100;
        internal const uint DS_IP_REQUIRED = 0x00000200;
        internal const uint DS_KDC_REQUIRED = 0x00000400;
        internal const uint DS_TIMESERV_REQUIRED = 0x00000800;
        internal const uint DS_WRITABLE_REQUIRED = 0x00001000;
        internal const uint DS_GOOD_TIMESERV_PREFERRED = 0x00002000;
        internal const uint DS_AVOID_SELF = 0x00004000;
        internal const uint DS_ONLY_LDAP_NEEDED = 0x00008000;
    }

    public class ADGroup
    {
        private readonly Utility.Application _application;
        private readonly string _domainName;
        /// <summary>
        /// Identity of the edited user or contact, read in the form named by the identityType given
        /// to the five-argument constructor; GetUserGroups passes it to ADHelper.GetMemberOf.
        /// </summary>
        private readonly string _objectId;
        private readonly PrincipalContext _context;
        /// <summary>
        /// User or contact whose memberships AddGroup and RemoveGroup change; only the
        /// five-argument constructor sets it, so it stays null for the other two.
        /// </summary>
        private readonly Principal _object;
        /// <summary>
        /// Only the exact value "user" takes the user paths; any other value is handled as a
        /// contact when loading and when changing membership.
        /// </summary>
        private readonly string _objectClass;
        /// <summary>
        /// GetGroupsManagedByUser fills these three on the instances it returns; the constructors
        /// leave them null.
        /// </summary>
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// A call with only application and domain binds here rather than to the next overload,
        /// because C# prefers a candidate that needs no default arguments.
        /// </summary>
        public ADGroup(Utility.Application application, string domainName)
        {
            _application = application;
            _domainName = domainName;

            _context = GetContext();
        }

        public ADGroup(Utility.Application application, string domainName, string container = "")
        {
            _application = application;
            _domainName = domainName;

            _context = GetContext(container);
        }

        /// <summary>
        /// Loads the principal to edit, with identityType telling how objectId is read: "user" is
        /// looked up as a UserPrincipal and any other class as a ContactPrincipal.
        /// </summary>
        public ADGroup(Utility.Application application, string domainName, string objectId, IdentityType identityType, string objectClass)
        {
            _application = application;
            _domainName = domainName;
            _objectId = objectId;
            _objectClass = objectClass;

            _context = GetContext();

            if (objectClass == "user")
            {
                _object = UserPrincipal.FindByIdentity(_context, identityType, objectId);
            }
            else
            {
                _object = InheritablePrincipal<ContactPrincipal>.FindByIdentity(_context, identityType, objectId);
            }
        }

        /// <summary>
        /// Builds a new context on every call. The server is the RegistryHelper host plus the
        /// domain, so "dc01" and "corp.example.com" give "dc01.corp.example.com". When secure LDAP
        /// is on, ":" and SecureLdapPort are appended, as in ":636", and Negotiate over SSL is
        /// requested. Both paths bind with AdUser and AdPassword, and an empty container falls back
        /// to the formatted domain name.
        /// </summary>
        private PrincipalContext GetContext(string container = "")
        {
            RegistryHelper registryHelper = new RegistryHelper(_application, _domainName, true);

            string domainController = registryHelper.DomainController + "." + _domainName;

            if (container.Length == 0)
            {
                container = Utility.GetFormattedDomainName(_domainName);
            }

            PrincipalContext principalContext;
            if (registryHelper.UseSecureLdap)
            {
                domainController = domainController + ":" + registryHelper.SecureLdapPort;

                principalContext = new PrincipalContext(
                    ContextType.Domain,
                    domainController,
                    container,
                    ContextOptions.Negotiate | ContextOptions.SecureSocketLayer,
                    registryHelper.AdUser,
                    registryHelper.AdPassword);
            }
            else
            {
                principalContext = new PrincipalContext(
                    ContextType.Domain,
                    domainController,
                    container,
                    registryHelper.AdUser,
                    registryHelper.AdPassword);
            }

            return principalContext;
        }

        /// <summary>
        /// Resolves each memberOf distinguished name of _objectId against this context and returns
        /// the DN mapped to the group name, ordered by name. With excludeSecurityGroups, a group is
        /// kept when IsSecurityGroup is not true, so null counts as non-security. A null memberOf
        /// gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetUserGroups(bool excludeSecurityGroups = false)
        {
            Dictionary<string, string> groups = new Dictionary<string, string>();

            ADHelper adHelper = new ADHelper(_application, _domainName);
            ResultPropertyValueCollection memberOf = adHelper.GetMemberOf(_objectId);
            if (memberOf != null)
            {
                foreach (object group in memberOf)
                {
                    GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_context, IdentityType.DistinguishedName, group.ToString());
                    if (excludeSecurityGroups)
                    {
                        if (groupPrincipal.IsSecurityGroup != true)
                        {
                            groups.Add(group.ToString(), groupPrincipal.Name);
                        }
                    }
                    else
                    {
                        groups.Add(group.ToString(), groupPrincipal.Name);
                    }
                    // Each resolved group is disposed once its name is copied, whether or not it
                    // was kept.
                    groupPrincipal.Dispose();
                }
            }

            // Rebuilding the dictionary from the ordered sequence inserts the entries by ascending
            // group name.
            var sortedDict = from entry in groups orderby entry.Value ascending select entry;
            return sortedDict.ToDictionary(group => group.Key, group => group.Value);
        }

        /// <summary>
        /// ADHelper does all filtering in its LDAP search, and the result is the DN mapped to cn,
        /// ordered by cn. A missing attribute becomes an empty string. Dictionary.Add throws on a
        /// repeated distinguished name.
        /// </summary>
        public Dictionary<string, string> GetAllGroups(string baseOu, bool excludeCriticalSystemObject, bool excludeDomainLocal, bool excludeSecurityGroups)
        {
            ADHelper adHelper = new ADHelper(_application, _domainName);
            SearchResultCollection groups = adHelper.GetGroups(baseOu, excludeCriticalSystemObject, excludeDomainLocal, excludeSecurityGroups);

            Dictionary<string, string> groupList = new Dictionary<string, string>();

            foreach (SearchResult group in groups)
            {
                string distinguishedName = GetProperty(group, "distinguishedName");
                string cn = GetProperty(group, "cn");

                groupList.Add(distinguishedName, cn);
            }
            groups.Dispose();

            var orderedGroups = from entry in groupList orderby entry.Value ascending select entry;
            return orderedGroups.ToDictionary(group => group.Key, group => group.Value);
        }

        /// <summary>
        /// Applies the same filters as GetAllGroups, but client-side over a principal search of
        /// this context's container. A group is kept when isCriticalSystemObject is absent or that
        /// filter is off, and when its domain-local bit is clear or that filter is off. The nested
        /// branches spell out the four flag combinations.
        /// </summary>
        public List<Principal> GetAllGroupPrincipals(bool excludeCriticalSystemObject, bool excludeDomainLocal, bool excludeSecurityGroups)
        {
            GroupPrincipal groupPrincipal = new GroupPrincipal(_context);
            if (excludeSecurityGroups)
            {
                // Query by example: setting IsSecurityGroup to false limits the search to
                // distribution groups; left unset, both kinds match.
                groupPrincipal.IsSecurityGroup = false;
            }
            PrincipalSearcher search = new PrincipalSearcher(groupPrincipal);

            List<Principal> groups = new List<Principal>();

            foreach (Principal p in search.FindAll())
            {
                if (excludeCriticalSystemObject || excludeDomainLocal)
                {
                    // The raw DirectoryEntry is fetched only when a filter needs its attributes.
                    DirectoryEntry groupEntry = (DirectoryEntry) p.GetUnderlyingObject();

                    if (excludeCriticalSystemObject)
                    {
                        // A null value means the attribute is absent; a group with any value,
                        // including FALSE, is excluded.
                        if (groupEntry.Properties["isCriticalSystemObject"].Value == null)
                        {
                            if (excludeDomainLocal)
                            {
                                int groupTypeFlags = (int)groupEntry.Properties["groupType"].Value;
                                // Example: a security domain-local group has groupType 0x80000004,
                                // read as -2147483644. AND with 0x4 gives 4, so it is skipped,
                                // while a global group, 0x80000002, gives 0 and is kept.
                                if (!Convert.ToBoolean(groupTypeFlags & Constants.ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP))
                                {
                                    groups.Add(p);
                                }
                            }
                            else
                            {
                                groups.Add(p);
                            }
                        }
                    }
                    else
                    {
                        if (excludeDomainLocal)
                        {
                            int groupTypeFlags = (int)groupEntry.Properties["groupType"].Value;
                            if (!Convert.ToBoolean(groupTypeFlags & Constants.ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP))
                            {
                                groups.Add(p);
                            }
                        }
                        else
                        {
                            groups.Add(p);
                        }
                    }
                }
                else
                {
                    groups.Add(p);
                }
            }

            groupPrincipal.Dispose();
            search.Dispose();

            return groups.OrderBy(g => g.Name).ToList();
        }

        /// <summary>
        /// Returns null both when no group matches and when the lookup throws, so callers test for
        /// null instead of catching.
        /// </summary>
        public GroupPrincipal GetGroup(IdentityType type, string value)
        {
            GroupPrincipal groupPrincipal;
            try
            {
                groupPrincipal = GroupPrincipal.FindByIdentity(_context, type, value);
            }
            catch
            {
                groupPrincipal = null;
            }

            return groupPrincipal;
        }

        /// <summary>
        /// Wraps each hit of ADHelper's managed-by search as an ADGroup carrying the DN, cn and
        /// description, ordered by cn. A null result gives an empty list. Each wrapper comes from
        /// the two-argument constructor, so each opens its own PrincipalContext.
        /// </summary>
        public List<ADGroup> GetGroupsManagedByUser(string userId, string customLdapFilter)
        {
            List<ADGroup> groups = new List<ADGroup>();

            ADHelper adHelper = new ADHelper(_application, _domainName);
            SearchResultCollection searchResults = adHelper.GetGroupsManagedBy(userId, customLdapFilter);
            if (searchResults != null)
            {
                foreach (SearchResult group in searchResults)
                {
                    groups.Add(new ADGroup(_application, _domainName)
                    {
                        DistinguishedName = GetProperty(group, "distinguishedName"),
                        DisplayName = GetProperty(group, "cn"),
                        Description = GetProperty(group, "description"),
                    });
                }
                searchResults.Dispose();
            }

            return groups.OrderBy(g => g.DisplayName).ToList();
        }

        /// <summary>
        /// Keys are group distinguished names and the values are ignored; groups that cannot be
        /// resolved are skipped.
        /// </summary>
        public void AddGroups(Dictionary<string, string> groupList)
        {
            if (groupList.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in groupList)
                {
                    var groupPrincipal = GetGroup(IdentityType.DistinguishedName, entry.Key);
                    if (groupPrincipal != null)
                    {
                        AddGroup(groupPrincipal);
                    }
                }
            }
        }

        /// <summary>
        /// Entries are sAMAccountNames; names that cannot be resolved are skipped.
        /// </summary>
        public void AddGroups(List<string> groupList)
        {
            if (groupList.Count > 0)
            {
                foreach (string group in groupList)
                {
                    var groupPrincipal = GetGroup(IdentityType.SamAccountName, group);
                    if (groupPrincipal != null)
                    {
                        AddGroup(groupPrincipal);
                    }
                }
            }
        }

        /// <summary>
        /// Takes ownership of groupPrincipal and disposes it, so callers must not use it
        /// afterwards. It needs _object from the five-argument constructor. Membership is checked
        /// first, so adding an existing member changes nothing.
        /// </summary>
        public void AddGroup(GroupPrincipal groupPrincipal)
        {
            using (groupPrincipal)
            {
                if (_objectClass == "user")
                {
                    // The user membership test matches on the distinguished name.
                    if (!groupPrincipal.Members.Contains(_context, IdentityType.DistinguishedName, _object.DistinguishedName))
                    {
                        groupPrincipal.Members.Add(_object);
                        groupPrincipal.Save();
                    }
                }
                else
                {
                    // Contacts go through the ADSI group methods IsMember and Add on the raw
                    // DirectoryEntry, passing the contact's ADsPath.
                    using (DirectoryEntry group = (DirectoryEntry)groupPrincipal.GetUnderlyingObject())
                    {
                        using (DirectoryEntry obj = (DirectoryEntry)_object.GetUnderlyingObject())
                        {
                            if (!IsMember(group, obj))
                            {
                                group.Invoke("Add", obj.Path);
                            }
                        }
                    }
                }
            }
        }

        public void RemoveGroups(Dictionary<string, string> groups)
        {
            if (groups.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in groups)
                {
                    var groupPrincipal = GetGroup(IdentityType.DistinguishedName, entry.Key);
                    if (groupPrincipal != null)
                    {
                        RemoveGroup(groupPrincipal);
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the memberships dropped between the two sets: with orgGroups {A, B} and
        /// newGroups {B, C}, only A is removed. Adding C is left to AddGroups.
        /// </summary>
        public void RemoveGroups(Dictionary<string, string> orgGroups, Dictionary<string, string> newGroups)
        {
            if (orgGroups.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in orgGroups)
                {
                    if (!newGroups.ContainsKey(entry.Key))
                    {
                        var groupPrincipal = GetGroup(IdentityType.DistinguishedName, entry.Key);
                        if (groupPrincipal != null)
                        {
                            RemoveGroup(groupPrincipal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AddGroup and also disposes the group, but the user membership test matches on
        /// Name rather than on the distinguished name.
        /// </summary>
        private void RemoveGroup(GroupPrincipal groupPrincipal)
        {
            using (groupPrincipal)
            {
                if (_objectClass == "user")
                {
                    if (groupPrincipal.Members.Contains(_context, IdentityType.Name, _object.Name))
                    {
                        groupPrincipal.Members.Remove(_object);
                        groupPrincipal.Save();
                    }
                }
                else
                {
                    using (DirectoryEntry group = (DirectoryEntry)groupPrincipal.GetUnderlyingObject())
                    {
                        using (DirectoryEntry obj = (DirectoryEntry)_object.GetUnderlyingObject())
                        {
                            if (IsMember(group, obj))
                            {
                                group.Invoke("Remove", obj.Path);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls ADSI IsMember on the group with the member's ADsPath and unboxes the Boolean
        /// result.
        /// </summary>
        private bool IsMember(DirectoryEntry groupEntry, DirectoryEntry userEntry)
        {
            return (bool)groupEntry.Invoke("IsMember", userEntry.Path);
        }

        /// <summary>
        /// Returns the first value of a search result attribute as text, or an empty string when
        /// the attribute is absent.
        /// </summary>
        private string GetProperty(SearchResult group, string propertyName)
        {
            string propertyValue = "";

            if (group.Properties.Contains(propertyName))
            {
                propertyValue = group.Properties[propertyName][0].ToString();
            }

            return propertyValue;
        }

        /// <summary>
        /// Null-conditional calls cover instances where no context or no object was set.
        /// </summary>
        public void Dispose()
        {
            _context?.Dispose();
            _object?.Dispose();
        }
    }
}
