/*
 * Reads and writes per-application settings in the local machine registry: settings per domain,
 * plus shared M365 connection and external credential keys. Each key path is built from the
 * application and, when set, the domain name. With getAllValues true, the constructor reads every
 * domain value into fields once. Otherwise some properties reopen the key on each access. Secret
 * values are stored as Base64 text of bytes protected by DataProtector with the machine store, and
 * they are decrypted again on read. Each registry access runs under one static lock, and most
 * readers return empty strings when a key or value is absent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

using Microsoft.Win32;

namespace Zennotec.Common
{
    public class RegistryHelper
    {
        #region Private Data Members

        // Mono's registry shares one handler between the open keys of a name, and Close drops it for
        // all of them: keys are opened, read and closed under this lock.
        private static readonly object RegistryLock = new object();
        /// <summary>
        /// Its string form becomes the path segment under the vendor key, e.g.
        /// SOFTWARE\&lt;vendor&gt;\&lt;application&gt;\&lt;domain&gt;.
        /// </summary>
        private readonly Utility.Application _application;   // application on the registry key
        private readonly string _domainName;                 // domain name on the registry key
        /// <summary>
        /// When true, properties return the fields cached at construction. When false,
        /// DomainController, UseSecureLdap and SecureLdapPort read the registry live. AdUser,
        /// AdPassword and LdapPath always return fields, which stay null unless all values were
        /// loaded.
        /// </summary>
        private readonly bool _getAllValues;                 // populate all data members?

        // data members for domain-specific registry settings
        private string _domainController;
        private string _adUser;
        private string _adPwd;
        private bool _useSecureLdap;
        private string _secureLdapPort;
        private string _ldapPath;

        #endregion

        #region Public Properties

        public string DomainController
        {
            get {
                return _getAllValues ? _domainController : GetRegistryValue("DomainController");
            }
        }
        public string AdUser => _adUser;
        public string AdPassword => _adPwd;
        public bool UseSecureLdap
        {
            get {
                if (_getAllValues) {
                    return _useSecureLdap;
                }
                // Any non-empty stored value counts as true, because SetRegistryValues writes an
                // empty string for false.
                return GetRegistryValue("UseSecureLDAP").Length > 0;
            }
        }
        public string SecureLdapPort => _getAllValues ? _secureLdapPort : GetRegistryValue("SecureLDAPPort");

        public string LdapPath => _ldapPath;

        /// <summary>
        /// NetBiosName, LicenseKey and InstallDate ignore _getAllValues and reopen the key on every
        /// access.
        /// </summary>
        public string NetBiosName => GetRegistryValue("NetBIOSName");

        public string LicenseKey => GetRegistryValue("LicenseKey");

        /// <summary>
        /// An absent or empty InstallDate yields an empty string without any decryption.
        /// </summary>
        public string InstallDate => GetDecryptedValue(GetRegistryValue("InstallDate"));

        #endregion

        #region Constructors

        // used when all values are being set to in the domain key
        public RegistryHelper() { }

        // get all registry settings that are not domain-specific
        public RegistryHelper(Utility.Application application)
        {
            _application = application;
        }

        // get all values off the specified domain application registry key
        public RegistryHelper(Utility.Application application, string domainName, bool getAllValues = true)
        {
            _application = application;
            _domainName = domainName;
            _getAllValues = getAllValues;
            // Loading here means later property reads for these values never touch the registry,
            // even if the key changes afterwards.
            if (getAllValues) {
                GetRegistryValues();
            }
        }

        #endregion

        #region Private Methods

        private void GetRegistryValues()
        {
            lock (RegistryLock) {
                // retrieve all registry settings for the domain
                _domainController = _adUser = _adPwd = _secureLdapPort = _ldapPath = "";
                _useSecureLdap = false;
                var regKey = GetRegistryKey();
                if (regKey != null) {
                    _domainController = GetRegistryValue(regKey, "DomainController");
                    _adUser           = GetRegistryValue(regKey, "ADUser");
                    // ADPwd is stored encrypted, and an absent value decrypts to an empty string.
                    _adPwd            = GetDecryptedValue(GetRegistryValue(regKey, "ADPwd"));
                    _useSecureLdap    = GetRegistryValue(regKey, "UseSecureLDAP").Length > 0;
                    _secureLdapPort   = GetRegistryValue(regKey, "SecureLDAPPort");
                    _ldapPath         = GetRegistryValue(regKey, "LDAPPath");
                    regKey.Close();
                }
            }
        }

        #endregion

        #region Public Methods

        public string[] GetNetBiosList()
        {
            lock (RegistryLock) {
                var regKey = GetRegistryKey();
                // With no domain name set, the subkeys of the application key are the domains. The
                // result array matches their order, and a subkey without NetBIOSName gives an
                // empty entry.
                var keyNames = regKey.GetSubKeyNames();
                var netBiosNames = new string[keyNames.Length];
                for (int i = 0; i < keyNames.Length; i++) {
                    var subKey = regKey.OpenSubKey(keyNames[i]);
                    netBiosNames[i] = subKey.GetValue("NetBIOSName", "").ToString();
                    subKey.Close();
                }
                regKey.Close();
                return netBiosNames;
            }
        }

        // make collection of netbios/domain pairs
        public NameValueCollection GetDomainCollection()
        {
            lock (RegistryLock) {
                var domainCollection = new NameValueCollection();
            
                var regKey = GetRegistryKey();
                // Subkeys with a missing or empty NetBIOSName are skipped. Because Add appends,
                // two domains with the same NetBIOS name, e.g. "a.local" and "b.local" under
                // "CORP", make the lookup "CORP" return "a.local,b.local". Lookups ignore case.
                foreach (var keyName in regKey.GetSubKeyNames()) {
                    var subKey = regKey.OpenSubKey(keyName);
                    var netBiosName = subKey.GetValue("NetBIOSName");
                    subKey.Close();
                    if (netBiosName != null && netBiosName.ToString().Length > 0) {
                        domainCollection.Add(netBiosName.ToString(), keyName);
                    }
                }
                regKey.Close();
                return domainCollection;
            }
        }

        public List<string> GetApplicationList()
        {
            lock (RegistryLock) {
                // get list of applications
                var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zennotec");
                // The leading empty entry sorts to the front, since an empty string orders before
                // every other name.
                var apps = new List<string> { string.Empty };
                apps.AddRange(regKey.GetSubKeyNames());
                // These two subkeys hold shared connection settings rather than applications, so
                // they are taken out of the list.
                apps.Remove("ExternalCredentials");
                apps.Remove("M365Connection");
                apps.Sort();
                regKey.Close();
                return apps;
            }
        }

        public List<string> GetDomainList()
        {
            lock (RegistryLock) {
                List<string> keyNames = null;

                var regKey = GetRegistryKey();
                if (regKey != null) {
                    keyNames = new List<string>(regKey.GetSubKeyNames());
                    // The Install subkey holds the paths read by GetInstallPath, not a domain. An
                    // absent application key makes this method return null rather than an empty
                    // list.
                    keyNames.Remove("Install");
                    keyNames.Sort();
                    regKey.Close();
                }
                return keyNames;
            }
        }

        public string GetDomainName(string netBiosName)
        {
            var domain = "";
            var domains = GetDomainCollection();
            // Get returns null for an unknown name, so an unknown NetBIOS name yields an empty
            // string.
            if (domains.Get(netBiosName) != null) {
                domain = domains[netBiosName];
            }
            return domain;
        }

        public string GetResourceDomain()
        {
            lock (RegistryLock) {
                var regKey = GetRegistryKey();
                var domains = regKey.GetSubKeyNames();
                var domain = "";
                // The first subkey, in GetSubKeyNames order, that has any DomainType value wins.
                // If none has one, the result is an empty string.
                foreach (var dom in domains) {
                    using (var subKey = regKey.OpenSubKey(dom)) {
                        if (subKey.GetValue("DomainType") != null) {
                            domain = dom;
                            break;
                        }
                    }
                }
                regKey.Close();
                return domain;
            }
        }

        public bool GetM365Connection(out string tenantId, out string clientId, out string clientSecret)
        {
            lock (RegistryLock) {
                bool connectionDetailsExist = false;

                clientSecret = clientId = tenantId = "";
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zennotec\M365Connection");
                if (regKey != null) {
                    // All three values must exist. Otherwise the outputs stay empty and the method
                    // returns false.
                    if (regKey.GetValue("TenantID") != null && regKey.GetValue("ApplicationID") != null && regKey.GetValue("ClientSecret") != null) {
                        connectionDetailsExist = true;
                        tenantId = regKey.GetValue("TenantID").ToString();
                        clientId = regKey.GetValue("ApplicationID").ToString();
                        clientSecret = GetDecryptedValue(regKey.GetValue("ClientSecret").ToString());
                    }
                    regKey.Close();
                }
                return connectionDetailsExist;
            }
        }

        public bool GetExternalCredentials(string credentialType, out string adminUser, out string adminPwd, out string uri)
        {
            lock (RegistryLock) {
                bool connectionDetailsExist = false;

                adminUser = "";
                adminPwd = "";
                uri = "";
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zennotec\ExternalCredentials");
                if (regKey != null) {
                    var subKey = regKey.OpenSubKey(credentialType);
                    if (subKey != null) {
                        // The method returns true only when both the user and the password exist.
                        // The password is decrypted just like the domain ADPwd.
                        if (subKey.GetValue("AdminUser") != null && subKey.GetValue("AdminPwd") != null) {
                            connectionDetailsExist = true;
                            adminUser = subKey.GetValue("AdminUser").ToString();
                            adminPwd = GetDecryptedValue(subKey.GetValue("AdminPwd").ToString());
                        }
                        // Only the Office365 type reads a URI, and every other type leaves uri
                        // empty.
                        if (credentialType == "Office365") {
                            uri = subKey.GetValue("URI").ToString();
                        }
                        subKey.Close();
                    }
                    regKey.Close();
                }
                return connectionDetailsExist;
            }
        }

        public string GetInstallPath()
        {
            lock (RegistryLock) {
                var installPath = "";
                // Install sits directly under the application key, whatever the domain name is.
                var subkeyName = @"SOFTWARE\Zennotec\" + _application + @"\Install";
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkeyName);
                if (regKey != null) {
                    var appPath = new StringBuilder();
                    // The result ends with a separator, e.g. WebSitePath "C:\inetpub" and
                    // WebSiteVirtualDir "app" give "C:\inetpub\app\".
                    appPath.Append(regKey.GetValue("WebSitePath").ToString());
                    appPath.Append("\\");
                    appPath.Append(regKey.GetValue("WebSiteVirtualDir").ToString());
                    appPath.Append("\\");
                    regKey.Close();
                    installPath = appPath.ToString();
                }
                return installPath;
            }
        }

        // set all registry settings for the domain
        public void SetRegistryValues(string domainCtrl, string netBiosName, string serviceAcct, string servicePwd, bool useSecureLDAP, 
                                      string secureLDAPPort, string ldapPath, string installDate, string licenseKey)
        {
            lock (RegistryLock) {
                var sb = new StringBuilder(@"SOFTWARE\Zennotec\");
                sb.Append(_application);
                sb.Append("\\");
                sb.Append(_domainName);
                // The key is opened writable and created when absent. The path uses _domainName as
                // it stands, so this needs the constructor that takes a domain name.
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sb.ToString(), true);
                if (regKey == null) {
                    regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(sb.ToString(), true);
                }

                regKey.SetValue("DomainController", domainCtrl);
                regKey.SetValue("DomainName", _domainName);
                regKey.SetValue("NetBIOSName", netBiosName);
                regKey.SetValue("ADUser", serviceAcct);
                // Empty secrets stay empty because GetEncryptedValue skips encryption for them,
                // and GetDecryptedValue maps them back to empty.
                regKey.SetValue("ADPwd", GetEncryptedValue(servicePwd));
                regKey.SetValue("InstallDate", GetEncryptedValue(installDate));
                regKey.SetValue("LicenseKey", licenseKey);
                regKey.SetValue("SecureLDAPPort", secureLDAPPort);
                regKey.SetValue("LDAPPath", ldapPath);
                // A bool written here is stored as its text "True", and false is stored as an
                // empty string, matching the Length > 0 test used by the readers.
                if (useSecureLDAP) {
                    regKey.SetValue("UseSecureLDAP", true);
                } else {
                    regKey.SetValue("UseSecureLDAP", "");
                }
                regKey.Close();
            }
        }

        public void SetM365ConnectionValues(string tenantId, string applicationId, string clientSecret)
        {
            lock (RegistryLock) {
                var subKeyName = @"SOFTWARE\Zennotec\M365Connection";
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyName, true);
                if (regKey == null) {
                    regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKeyName);
                }

                regKey.SetValue("TenantID", tenantId);
                regKey.SetValue("ApplicationID", applicationId);
                // The client secret is stored with the same encryption as the domain password, so
                // GetM365Connection can decrypt it.
                regKey.SetValue("ClientSecret", GetEncryptedValue(clientSecret));
                regKey.Close();
            }
        }

        // get registry key for specific application and domain
        private Microsoft.Win32.RegistryKey GetRegistryKey()
        {
            // This method opens the key read-only and returns null when the path is absent.
            // Callers take the lock and close the key themselves.
            var sb = new StringBuilder(@"SOFTWARE\Zennotec\");
            sb.Append(_application);
            if (_domainName != null) {
                sb.Append("\\");
                sb.Append(_domainName);
            }
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sb.ToString());
        }

        // get setting from specific application and domain
        private string GetRegistryValue(string name)
        {
            // The key is reopened and closed on every call, so each property read costs one
            // registry open.
            lock (RegistryLock) {
                var data = "";
                var regKey = GetRegistryKey();
                if (regKey != null) {
                    if (regKey.GetValue(name) != null) {
                        data = regKey.GetValue(name).ToString();
                    }
                    regKey.Close();
                }
                return data;
            }
        }

        // get setting from subkey
        private string GetRegistryValue(RegistryKey key, string name)
        {
            var data = "";
            if (key.GetValue(name) != null) {
                data = key.GetValue(name).ToString();
            }
            return data;
        }

        public string GetEncryptedValue(string value)
        {
            string encryptedPassword = "";
            // Text is turned into bytes as ASCII before protection, so characters outside ASCII
            // come back as '?' after decryption.
            if (value.Length > 0) {
                DataProtector dp = new DataProtector(DataProtector.Store.USE_MACHINE_STORE);
                byte[] userData = Encoding.ASCII.GetBytes(value);
                encryptedPassword = Convert.ToBase64String(dp.Encrypt(userData, null));
            }
            return encryptedPassword;
        }

        private string GetDecryptedValue(string encValue)
        {
            string decryptedData = "";
            if (encValue.Length > 0) {
                // The input must be Base64 text produced by GetEncryptedValue through the machine
                // store, or decoding and decryption will fail.
                byte[] encryptedData = Convert.FromBase64String(encValue);
                DataProtector dp = new DataProtector(DataProtector.Store.USE_MACHINE_STORE);
                decryptedData = Encoding.ASCII.GetString(dp.Decrypt(encryptedData, null));
            }
            return decryptedData;
        }

        #endregion
    }
}
