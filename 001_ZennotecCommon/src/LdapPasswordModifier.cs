using System;
using System.Text;
using Novell.Directory.Ldap;

namespace Zennotec.Common
{
    /// <summary>
    /// Sets a password over LDAP (unicodePwd) as the service account. With enforceHistory the
    /// request carries the password policy hints control, so the directory applies the password
    /// history to the reset as it does to a change.
    /// </summary>
    public class LdapPasswordModifier : IDisposable
    {
        private const string POLICY_HINTS_OID = "1.2.840.113556.1.4.2239";
        private readonly LdapConnection _connection = new LdapConnection();

        public LdapPasswordModifier(string server, string userName, string password, bool useSsl)
        {
            var parts = server.Split(':');
            _connection.SecureSocketLayer = useSsl;
            _connection.Connect(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : useSsl ? 636 : 389);
            _connection.Bind(LdapConnection.Ldap_V3, userName, password);
        }

        public void SetPassword(string distinguishedName, string newPassword, bool enforceHistory)
        {
            var bytes = Encoding.Unicode.GetBytes("\"" + newPassword + "\"");
            var value = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, value, 0, bytes.Length);
            var modification = new LdapModification(LdapModification.REPLACE, new LdapAttribute("unicodePwd", value));
            var constraints = _connection.Constraints;
            if (enforceHistory)
            {
                // BER SEQUENCE { INTEGER 1 }
                constraints.setControls(new LdapControl(POLICY_HINTS_OID, false, new sbyte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }));
            }
            _connection.Modify(distinguishedName, modification, constraints);
        }

        public void Dispose()
        {
            System.DirectoryServices.Ldap.Close(_connection);
        }
    }
}
