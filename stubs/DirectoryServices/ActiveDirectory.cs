// Stand-in for System.DirectoryServices.ActiveDirectory (Mono's throws NotImplementedException).
// There is no DC locator here: the current forest/domain is the USERDNSDOMAIN environment variable
// and its name is used as the host; credentials are DIRECTORY_USER / DIRECTORY_PASSWORD unless the
// DirectoryContext gives others (see Ldap.cs).
using System;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType; Name = name; UserName = username; Password = password;
        }

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        public string UserName { get; }
        internal string Password { get; }
    }

    public class Domain
    {
        readonly DirectoryContext _context;
        Domain(DirectoryContext context) { _context = context; }

        public string Name => _context.Name.ToLowerInvariant();

        public static Domain GetDomain(DirectoryContext context) => new Domain(context);
        public static Domain GetCurrentDomain() => new Domain(new DirectoryContext(DirectoryContextType.Domain, Ldap.CurrentDomain));

        /// <summary>The domain's root object, e.g. LDAP://example.test/DC=example,DC=test.</summary>
        public DirectoryEntry GetDirectoryEntry() =>
            new DirectoryEntry("LDAP://" + Name + "/" + Ldap.DomainToDn(Name), _context.UserName, _context.Password, AuthenticationTypes.Secure);
    }

    public class Forest
    {
        Forest(string name) { Name = name; }
        public string Name { get; }

        public static Forest GetCurrentForest() => new Forest(Ldap.CurrentDomain);
        public GlobalCatalog FindGlobalCatalog() => new GlobalCatalog(Name);
    }

    public class GlobalCatalog
    {
        internal GlobalCatalog(string name) { Name = name; }
        public string Name { get; }

        /// <summary>Searches the whole catalog (port 3268, empty base).</summary>
        public DirectorySearcher GetDirectorySearcher() =>
            new DirectorySearcher(new DirectoryEntry("GC://" + Name, null, null, AuthenticationTypes.Secure));
    }
}
