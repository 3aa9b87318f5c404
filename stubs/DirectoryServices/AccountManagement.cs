// Stand-in for System.DirectoryServices.AccountManagement (absent in Mono), over the DirectoryEntry
// and DirectorySearcher stand-ins. A principal keeps its values in its underlying DirectoryEntry;
// Save commits them. SetPassword, ChangePassword, UnlockAccount and ExpirePasswordNow act at once on
// a saved principal, as on Windows. Passwords go through unicodePwd (quoted UTF-16LE).
// Principal has the non-public members "ContextRaw" (property) and "unpersisted" (field) that the
// project's InheritablePrincipal sets by reflection. See Ldap.cs for the environment variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        public DirectoryObjectClassAttribute(string objectClass) { ObjectClass = objectClass; }
        public string ObjectClass { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryRdnPrefixAttribute : Attribute
    {
        public DirectoryRdnPrefixAttribute(string rdnPrefix) { RdnPrefix = rdnPrefix; }
        public string RdnPrefix { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DirectoryPropertyAttribute : Attribute
    {
        public DirectoryPropertyAttribute(string schemaAttributeName) { SchemaAttributeName = schemaAttributeName; }
        public string SchemaAttributeName { get; }
    }

    public class PasswordException : Exception
    {
        public PasswordException(string message, Exception inner) : base(message, inner) { }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message, Exception inner) : base(message, inner) { }
    }

    public class MultipleMatchesException : Exception
    {
        public MultipleMatchesException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        readonly AuthenticationTypes _auth;

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
            : this(contextType, name, container, ContextOptions.Negotiate, userName, password) { }

        /// <summary>Contacts the server at once, as Windows does: an unreachable one gives "The server could not be contacted."</summary>
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            // The context type is only stored here: every context, Machine included, reaches the
            // directory over LDAP, whereas .NET serves a Machine context from the local account
            // store.
            ContextType = contextType; Name = name ?? Ldap.CurrentDomain; Options = options; UserName = userName; Password = password;
            _auth = AuthenticationTypes.Secure | ((options & ContextOptions.SecureSocketLayer) != 0 ? AuthenticationTypes.SecureSocketsLayer : 0);
            try
            {
                var rootDse = Entry("RootDSE");
                rootDse.RefreshCache();
                Container = string.IsNullOrEmpty(container) ? (string)rootDse.Properties["defaultNamingContext"].Value : container;
            }
            catch (DirectoryServicesCOMException e) when (e.ExtendedError == LdapException.CONNECT_ERROR || e.ExtendedError == LdapException.SERVER_DOWN)
            {
                throw new PrincipalServerDownException("The server could not be contacted.", e);
            }
        }

        public ContextType ContextType { get; }
        public string Name { get; }
        public string Container { get; }
        public ContextOptions Options { get; }
        public string UserName { get; }
        internal string Password { get; }

        internal DirectoryEntry Entry(string dn) => new DirectoryEntry("LDAP://" + Name + "/" + dn, UserName, Password, _auth);

        public bool ValidateCredentials(string userName, string password) => ValidateCredentials(userName, password, Options);

        /// <summary>A real bind as the user: true when it succeeds, false when the server refuses the credentials.</summary>
        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
            // The options argument is ignored here and the bind uses the context's own
            // authentication types, while .NET binds with the options passed in.
            var e = new DirectoryEntry("LDAP://" + Name + "/RootDSE", userName, password, _auth);
            try { e.RefreshCache(); return true; }
            catch (DirectoryServicesCOMException x) when (x.ExtendedError == LdapException.INVALID_CREDENTIALS) { return false; }
        }

        /// <summary>
        /// Does nothing in this stub, while .NET's Dispose releases the resources the context
        /// holds.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        PrincipalContext ctx;
        internal bool unpersisted = true;
        internal DirectoryEntry entry;

        protected Principal() { }

        internal PrincipalContext ContextRaw { get => ctx; set => ctx = value; }
        public PrincipalContext Context => ContextRaw;

        /// <summary>The values: the saved object's entry, or an in-memory one for a new principal.</summary>
        internal PropertyCollection Props
        {
            get
            {
                if (entry == null) entry = new DirectoryEntry("LDAP://", null, null) { IsNew = true };
                return entry.Properties;
            }
        }

        internal string Get(string attr) => Props[attr].Value?.ToString();
        internal void Set(string attr, object value) => Props[attr].Value = value;

        internal long Long(string attr) => Props[attr].Value is long l ? l : 0;
        internal static DateTime? FileTime(long t) => t <= 0 || t == long.MaxValue ? (DateTime?)null : DateTime.FromFileTimeUtc(t);

        /// <summary>
        /// Name has no setter in this stub, while .NET lets Principal.Name be set before Save.
        /// </summary>
        public string Name => Get("name") ?? Get("cn");
        public string DistinguishedName => Get("distinguishedName");
        public string SamAccountName { get => Get("sAMAccountName"); set => Set("sAMAccountName", value); }
        public string UserPrincipalName { get => Get("userPrincipalName"); set => Set("userPrincipalName", value); }
        public string DisplayName { get => Get("displayName"); set => Set("displayName", value); }
        public SecurityIdentifier Sid => Props["objectSid"].Value is byte[] b ? new SecurityIdentifier(b, 0) : null;

        public object GetUnderlyingObject() => entry;

        public virtual void Save()
        {
            entry.CommitChanges();
        }

        protected object[] ExtensionGet(string attribute) => Props[attribute].Cast<object>().ToArray();
        protected void ExtensionSet(string attribute, object value) => Set(attribute, value);

        /// <summary>Runs a change on the saved object at once, then lets the entry reread it.</summary>
        internal void Now(params LdapModification[] mods)
        {
            entry.Run(c => { c.Modify(entry.Dn, mods); return 0; });
            entry.Forget();
        }

        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, string identityValue) =>
            Find(context, principalType, null, identityValue);

        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, IdentityType identityType, string identityValue) =>
            Find(context, principalType, identityType, identityValue);

        internal static Principal Find(PrincipalContext context, Type type, IdentityType? identityType, string value)
        {
            string v = Ldap.EscapeFilter(value);
            string sam = Ldap.EscapeFilter(value.Contains("\\") ? value.Substring(value.IndexOf('\\') + 1) : value);
            string id;
            switch (identityType)
            {
                case IdentityType.SamAccountName: id = "(sAMAccountName=" + sam + ")"; break;
                case IdentityType.UserPrincipalName: id = "(userPrincipalName=" + v + ")"; break;
                case IdentityType.DistinguishedName: id = "(distinguishedName=" + v + ")"; break;
                case IdentityType.Name: id = "(name=" + v + ")"; break;
                case null:
                    id = "(|(sAMAccountName=" + sam + ")(userPrincipalName=" + v + ")(name=" + v + ")"
                        + (value.Contains("=") ? "(distinguishedName=" + v + ")" : "") + ")";
                    break;
                // Sid and Guid identities throw NotSupportedException in this stub, while .NET
                // finds principals by both.
                default: throw new NotSupportedException("IdentityType." + identityType);
            }
            var found = Search(context, type, "(&" + ClassFilter(type) + id + ")", 2);
            if (found.Count > 1) throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            return found.FirstOrDefault();
        }

        internal static string ClassFilter(Type type)
        {
            if (typeof(UserPrincipal).IsAssignableFrom(type)) return "(&(objectCategory=person)(objectClass=user))";
            if (typeof(GroupPrincipal).IsAssignableFrom(type)) return "(objectClass=group)";
            var a = (DirectoryObjectClassAttribute)Attribute.GetCustomAttribute(type, typeof(DirectoryObjectClassAttribute));
            return "(objectClass=" + (a?.ObjectClass ?? "*") + ")";
        }

        internal static List<string> SearchDns(PrincipalContext context, string filter, int sizeLimit)
        {
            using (var s = new DirectorySearcher(context.Entry(context.Container)))
            {
                s.Filter = filter;
                s.SizeLimit = sizeLimit;
                s.PageSize = 1000;
                s.PropertiesToLoad.Add("distinguishedName");
                return s.FindAll().Cast<SearchResult>().Select(r => (string)r.Properties["distinguishedName"][0]).ToList();
            }
        }

        internal static List<Principal> Search(PrincipalContext context, Type type, string filter, int sizeLimit)
        {
            var list = new List<Principal>();
            foreach (string dn in SearchDns(context, filter, sizeLimit))
            {
                var p = type == typeof(UserPrincipal) ? new UserPrincipal(context)
                    : type == typeof(GroupPrincipal) ? new GroupPrincipal(context)
                    : (Principal)Activator.CreateInstance(type, context);
                p.entry = context.Entry(dn);
                p.unpersisted = false;
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Does nothing here, while .NET disposes the principal's underlying directory object.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        const string PolicyMessage = "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.";

        public UserPrincipal(PrincipalContext context) { ContextRaw = context; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            (UserPrincipal)Find(context, typeof(UserPrincipal), identityType, identityValue);

        public string GivenName { get => Get("givenName"); set => Set("givenName", value); }
        public string Surname { get => Get("sn"); set => Set("sn", value); }
        public string EmailAddress { get => Get("mail"); set => Set("mail", value); }
        public string HomeDirectory { get => Get("homeDirectory"); set => Set("homeDirectory", value); }

        int? Uac => Props["userAccountControl"].Value as int?;

        public bool? Enabled
        {
            get => Uac.HasValue ? (Uac.Value & 2) == 0 : (bool?)null;
            set => Set("userAccountControl", value == true ? (Uac ?? 0x200) & ~2 : (Uac ?? 0x200) | 2);
        }

        /// <summary>
        /// Read-only in this stub, while .NET also lets PasswordNeverExpires be set, which changes
        /// userAccountControl on Save.
        /// </summary>
        public bool PasswordNeverExpires => ((Uac ?? 0) & 0x10000) != 0;

        public DateTime? AccountExpirationDate
        {
            get => FileTime(Long("accountExpires"));
            set => Set("accountExpires", value.HasValue ? value.Value.ToFileTimeUtc() : long.MaxValue);
        }

        public DateTime? AccountLockoutTime => FileTime(Long("lockoutTime"));
        public DateTime? LastLogon => FileTime(Math.Max(Long("lastLogon"), Long("lastLogonTimestamp")));
        public DateTime? LastPasswordSet => FileTime(Long("pwdLastSet"));

        /// <summary>True when the object's DACL denies Everyone or SELF the User-Change-Password right.</summary>
        public bool UserCannotChangePassword
        {
            // Only a getter here, while .NET also lets UserCannotChangePassword be set, which
            // changes the object's access rules.
            get
            {
                var changePassword = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
                var who = new[] { new SecurityIdentifier("S-1-1-0"), new SecurityIdentifier("S-1-5-10") };
                byte[] sd = entry.Run(c => Ldap.ToB(Ldap.Read(c, entry.Dn, new[] { "nTSecurityDescriptor" }).getAttribute("nTSecurityDescriptor").ByteValue));
                return new RawSecurityDescriptor(sd, 0).DiscretionaryAcl.OfType<ObjectAce>().Any(a =>
                    a.AceQualifier == AceQualifier.AccessDenied && a.ObjectAceType == changePassword && who.Contains(a.SecurityIdentifier));
            }
        }

        /// <summary>Locked while the server's computed flags say so (lockout duration taken into account).</summary>
        public bool IsAccountLockedOut()
        {
            var e = entry.Run(c => Ldap.Read(c, entry.Dn, new[] { "msDS-User-Account-Control-Computed" }));
            var a = e.getAttribute("msDS-User-Account-Control-Computed");
            return a != null && (int.Parse(a.StringValue) & 0x10) != 0;
        }

        public void UnlockAccount() => Now(new LdapModification(LdapModification.REPLACE, new LdapAttribute("lockoutTime", "0")));
        public void ExpirePasswordNow() => Now(new LdapModification(LdapModification.REPLACE, new LdapAttribute("pwdLastSet", "0")));

        static sbyte[] Pwd(string p) => Ldap.ToS(Encoding.Unicode.GetBytes("\"" + p + "\""));

        public void SetPassword(string newPassword)
        {
            try { Now(new LdapModification(LdapModification.REPLACE, new LdapAttribute("unicodePwd", Pwd(newPassword)))); }
            catch (DirectoryServicesCOMException e) when (e.ExtendedError == LdapException.CONSTRAINT_VIOLATION || e.ExtendedError == LdapException.UNWILLING_TO_PERFORM)
            {
                throw new PasswordException(PolicyMessage, e);
            }
        }

        /// <summary>
        /// Delete-old/add-new of unicodePwd, bound as the user. A user whose password has expired or
        /// must be changed cannot bind, so then the same change goes over the context's connection
        /// (the server still checks the old password).
        /// </summary>
        public void ChangePassword(string oldPassword, string newPassword)
        {
            var mods = new[]
            {
                new LdapModification(LdapModification.DELETE, new LdapAttribute("unicodePwd", Pwd(oldPassword))),
                new LdapModification(LdapModification.ADD, new LdapAttribute("unicodePwd", Pwd(newPassword))),
            };
            var asUser = new DirectoryEntry(entry.Path, entry.Dn, oldPassword, (Context.Options & ContextOptions.SecureSocketLayer) != 0 ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure);
            try
            {
                try { asUser.Run(c => { c.Modify(entry.Dn, mods); return 0; }); }
                catch (DirectoryServicesCOMException e) when (e.ExtendedError == LdapException.INVALID_CREDENTIALS
                    && e.ExtendedErrorMessage != null && (e.ExtendedErrorMessage.Contains("data 532") || e.ExtendedErrorMessage.Contains("data 773")))
                {
                    Now(mods);
                }
                entry.Forget();
            }
            catch (DirectoryServicesCOMException e) when (e.ExtendedError == LdapException.INVALID_CREDENTIALS)
            {
                throw new PasswordException("The specified network password is not correct.", e);
            }
            catch (DirectoryServicesCOMException e) when (e.ExtendedError == LdapException.CONSTRAINT_VIOLATION || e.ExtendedError == LdapException.UNWILLING_TO_PERFORM)
            {
                throw new PasswordException(PolicyMessage, e);
            }
        }
    }

    public class GroupPrincipal : Principal
    {
        bool? _isSecurityGroup;

        public GroupPrincipal(PrincipalContext context) { ContextRaw = context; Members = new PrincipalCollection(this); }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            (GroupPrincipal)Find(context, typeof(GroupPrincipal), identityType, identityValue);

        public bool? IsSecurityGroup
        {
            get => _isSecurityGroup ?? (Props["groupType"].Value is int t ? (t & int.MinValue) != 0 : (bool?)null);
            // The value set is kept only in memory and feeds PrincipalSearcher's filter, and Save
            // never writes it to groupType, while .NET changes the group type when the group is
            // saved.
            set => _isSecurityGroup = value;
        }

        public PrincipalCollection Members { get; }

        /// <summary>Commits the entry's changes and the pending member additions and removals.</summary>
        public override void Save()
        {
            base.Save();
            var mods = Members.Added.Select(dn => new LdapModification(LdapModification.ADD, new LdapAttribute("member", dn)))
                .Concat(Members.Removed.Select(dn => new LdapModification(LdapModification.DELETE, new LdapAttribute("member", dn)))).ToArray();
            if (mods.Length > 0) Now(mods);
            Members.Added.Clear();
            Members.Removed.Clear();
        }
    }

    public class PrincipalCollection
    {
        readonly GroupPrincipal _group;
        internal readonly List<string> Added = new List<string>();
        internal readonly List<string> Removed = new List<string>();

        internal PrincipalCollection(GroupPrincipal group) { _group = group; }

        /// <summary>
        /// No check is made for a principal that is already a member or already added, while .NET
        /// throws PrincipalExistsException in that case.
        /// </summary>
        public void Add(Principal principal) { Removed.Remove(principal.DistinguishedName); Added.Add(principal.DistinguishedName); }

        public bool Remove(Principal principal)
        {
            bool member = Contains(principal.Context, IdentityType.DistinguishedName, principal.DistinguishedName);
            Added.Remove(principal.DistinguishedName);
            Removed.Add(principal.DistinguishedName);
            return member;
        }

        /// <summary>A direct member of the saved group matching the identity (through its memberOf).</summary>
        public bool Contains(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            string attr = identityType == IdentityType.SamAccountName ? "sAMAccountName"
                : identityType == IdentityType.UserPrincipalName ? "userPrincipalName"
                : identityType == IdentityType.DistinguishedName ? "distinguishedName" : "name";
            string filter = "(&(memberOf=" + Ldap.EscapeFilter(_group.DistinguishedName) + ")(" + attr + "=" + Ldap.EscapeFilter(identityValue) + "))";
            return Principal.SearchDns(context, filter, 1).Count > 0;
        }
    }

    /// <summary>Query by example: the filter's class and the values set on it.</summary>
    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher(Principal queryFilter) { QueryFilter = queryFilter; }
        public Principal QueryFilter { get; set; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            var q = QueryFilter;
            var filter = new StringBuilder("(&" + Principal.ClassFilter(q.GetType()));
            foreach (PropertyValueCollection v in q.Props)
                filter.Append("(" + v.PropertyName + "=" + Ldap.EscapeFilter(Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture)) + ")");
            if (q is GroupPrincipal g && g.IsSecurityGroup.HasValue)
                filter.Append(g.IsSecurityGroup.Value ? "(groupType:1.2.840.113556.1.4.803:=2147483648)" : "(!(groupType:1.2.840.113556.1.4.803:=2147483648))");
            filter.Append(")");
            return new PrincipalSearchResult<Principal>(Principal.Search(q.Context, q.GetType(), filter.ToString(), 0));
        }

        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> _list;
        internal PrincipalSearchResult(IEnumerable<T> items) { _list = items.ToList(); }
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
        public void Dispose() { }
    }
}
