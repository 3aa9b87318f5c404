// Stand-in for System.DirectoryServices.Protocols (Mono's LdapConnection throws
// NotImplementedException), over Novell.Directory.Ldap. Bind is a simple bind; a failed bind's
// LdapException.ServerErrorMessage is the server's own text, which on AD (and Samba) reads
// "80090308: LdapErr: DSID-..., comment: AcceptSecurityContext error, data 52e, v..." (52e bad
// password, 532 expired, 773 must change, 775 locked). See Ldap.cs for the environment variables.
using System;
using System.Net;
using N = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Anonymous = 0, Basic = 1, Negotiate = 2, Ntlm = 3, Digest = 4, Sicily = 5, Dpa = 6, Msn = 7, External = 8, Kerberos = 9 }

    public class LdapDirectoryIdentifier
    {
        /// <summary>"host" or "host:port".</summary>
        public LdapDirectoryIdentifier(string server)
        {
            int colon = server.LastIndexOf(':');
            Server = colon > 0 ? server.Substring(0, colon) : server;
            PortNumber = colon > 0 ? int.Parse(server.Substring(colon + 1)) : 389;
        }

        public LdapDirectoryIdentifier(string server, int portNumber) { Server = server; PortNumber = portNumber; }

        public string[] Servers => new[] { Server };
        public int PortNumber { get; }
        internal string Server { get; }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, string serverErrorMessage, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode; ServerErrorMessage = serverErrorMessage;
        }

        public int ErrorCode { get; }
        public string ServerErrorMessage { get; }
    }

    public class LdapConnection : IDisposable
    {
        readonly LdapDirectoryIdentifier _id;
        N.LdapConnection _c;

        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server)) { }
        public LdapConnection(LdapDirectoryIdentifier identifier) { _id = identifier; }

        public NetworkCredential Credential { private get; set; }
        public AuthType AuthType { get; set; } = AuthType.Negotiate;

        public void Bind()
        {
            string user = Credential == null ? null
                : string.IsNullOrEmpty(Credential.Domain) ? Credential.UserName : Credential.Domain + "\\" + Credential.UserName;
            string password = Credential?.Password;
            try
            {
                if (_c == null) _c = System.DirectoryServices.Ldap.Open(_id.Server, _id.PortNumber, _id.PortNumber == 636);
                // A simple bind with an empty password is an anonymous bind; Negotiate refuses it as a wrong password.
                if (AuthType != AuthType.Anonymous && string.IsNullOrEmpty(password))
                    throw new N.LdapException("Invalid Credentials", N.LdapException.INVALID_CREDENTIALS,
                        "80090308: LdapErr: DSID-0C09030B, comment: AcceptSecurityContext error, data 52e, v893");
                _c.Bind(3, System.DirectoryServices.Ldap.BindName(_c, user), password ?? "");
            }
            catch (N.LdapException e)
            {
                string message = e.ResultCode == N.LdapException.INVALID_CREDENTIALS ? "The supplied credential is invalid."
                    : e.ResultCode == N.LdapException.CONNECT_ERROR || e.ResultCode == N.LdapException.SERVER_DOWN ? "The LDAP server is unavailable."
                    : e.Message;
                throw new LdapException(e.ResultCode, message, e.LdapErrorMessage, e);
            }
        }

        public void Dispose()
        {
            System.DirectoryServices.Ldap.Close(_c);
            _c = null;
        }
    }
}
