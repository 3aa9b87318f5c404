/*
 * Exercises the shared library against the registry and temporary files: each registry test first
 * writes a full set of values with Install under domain names that no other test uses, then reads
 * them back through RegistryHelper and Utility. The evaluation checks rest on the day count
 * measured from the install date, which is written in the same yyyy-MM-dd form as Today. The
 * settings tests parse small XML files and check authorization, password rules and blocked
 * strings. The authenticator and encryption tests need no stored values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Common's own classes, no directory needed. The registry is Mono's machine store, which the
    // test command points at a folder of its own (MONO_REGISTRY_PATH).
    public class CommonTests
    {
        /// <summary>
        /// Same format as the install date written by Install, so the read-back comparison in the
        /// registry test can match it exactly.
        /// </summary>
        private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Writes controller "dc1", NetBIOS name "EXAMPLE", a service account and its password,
        /// secure LDAP off and an LDAP path built from the domain, followed by the install date and
        /// the license key, which is empty unless one is passed.
        /// </summary>
        private static void Install(Utility.Application application, string domain, string installDate, string licenseKey = "")
        {
            new RegistryHelper(application, domain).SetRegistryValues("dc1", "EXAMPLE", "EXAMPLE\\svc-directory", "Svc-Passw0rd!", false, "", "LDAP://dc1." + domain + "/DC=example,DC=test", installDate, licenseKey);
        }

        [Fact]
        public void Evaluation_RunsFromInstallDate_ExpiresLater_RefusesMadeUpKey()
        {
            Install(Utility.Application.DirSearch, "fresh.test", Today);
            // Installed today, the evaluation is valid and unlicensed with 30 days left.
            Assert.True(Utility.IsValidVersion(Utility.Application.DirSearch, "fresh.test", out var licensed, out var daysLeft, out _));
            Assert.False(licensed);
            Assert.Equal(30, daysLeft);

            // 31 days back is one day past the 30 that a fresh install reports, so the evaluation
            // has expired.
            Install(Utility.Application.DirSearch, "old.test", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
            Assert.False(Utility.IsValidVersion(Utility.Application.DirSearch, "old.test", out licensed, out daysLeft, out _));
            Assert.False(licensed);

            // Any non-empty key marks the install as licensed, but a key that does not check out
            // still makes the version invalid.
            Install(Utility.Application.DirSearch, "keyed.test", Today, "made-up-key");
            Assert.False(Utility.IsValidVersion(Utility.Application.DirSearch, "keyed.test", out licensed, out _, out _));
            Assert.True(licensed);
            Assert.False(Utility.IsValidLicenseKey(Utility.Application.ExchangeAdmin, "keyed.test", "bm90IGEga2V5"));
        }

        [Fact]
        public void RegistryValues_RoundTrip_WithProtectedSecrets()
        {
            Install(Utility.Application.DirectoryUpdate, "example.test", Today);
            var helper = new RegistryHelper(Utility.Application.DirectoryUpdate, "example.test");
            Assert.Equal("Svc-Passw0rd!", helper.AdPassword);
            Assert.Equal("EXAMPLE\\svc-directory", helper.AdUser);
            Assert.False(helper.UseSecureLdap);
            Assert.Equal(Today, helper.InstallDate);
            Assert.Equal("example.test", new RegistryHelper(Utility.Application.DirectoryUpdate).GetDomainName("EXAMPLE"));

            // Secure LDAP on here, paired with "636" where Install passes an empty string.
            new RegistryHelper(Utility.Application.DirectoryUpdate, "secure.test").SetRegistryValues("dc1", "SECURE", "u", "p", true, "636", "", Today, "");
            Assert.True(new RegistryHelper(Utility.Application.DirectoryUpdate, "secure.test").UseSecureLdap);
            // Reading with the third constructor argument false gives the same flag.
            Assert.True(new RegistryHelper(Utility.Application.DirectoryUpdate, "secure.test", false).UseSecureLdap);
        }

        [Fact]
        public void RegistryValues_ReadByThreadsAtOnce_NeverComeBackEmpty()
        {
            Install(Utility.Application.DirectoryManager, "threads.test", Today);
            var empty = 0;
            // Four threads each make 250 reads, so 1000 checks in total must all find values.
            var readers = Enumerable.Range(0, 4).Select(_ => new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 250; i++)
                {
                    try
                    {
                        // Mixes both constructor forms, so either one returning an empty value
                        // counts.
                        if (new RegistryHelper(Utility.Application.DirectoryManager, "threads.test", false).DomainController.Length > 0
                            && new RegistryHelper(Utility.Application.DirectoryManager, "threads.test").LdapPath.Length > 0)
                        {
                            // Both values present skip the count; an empty value or a throw falls
                            // through to it.
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        // an empty secret doesn't decrypt
                    }
                    System.Threading.Interlocked.Increment(ref empty);
                }
            })).ToList();
            readers.ForEach(t => t.Start());
            readers.ForEach(t => t.Join());
            Assert.Equal(0, empty);
        }

        [Fact]
        public void NetBiosList_AnApplicationWithAnInstallKey_ListsItsDomains()
        {
            Install(Utility.Application.ExchangeAdmin, "lists.test", Today);
            // Gives the application an Install subkey with a website path before its domain list
            // is asked for.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Zennotec\ExchangeAdmin\Install").SetValue("WebSitePath", "/var/www");
            Assert.Contains("EXAMPLE", new RegistryHelper(Utility.Application.ExchangeAdmin).GetNetBiosList());
        }

        [Fact]
        public void AppSettings_AuthorizesByVisibleTabGroups()
        {
            var path = Path.GetTempFileName();
            // The leading comment carries the version string that IsValidVersion is checked
            // against.
            File.WriteAllText(path, @"<!-- 1.0 --><appSettings><loginPage><authorizedUserGroups>
<group name='Directory Admins' userInformationTab='true' passwordManagementTab='true'/>
<group name='Help Desk' passwordManagementTab='true' accountManagementTab='true'/></authorizedUserGroups></loginPage>
<userInformationTab visible='true'/><passwordManagementTab visible='true'/><identityVerificationTab visible='true'/>
<accountManagementTab visible='false'/><groupManagementTab visible='true'/></appSettings>");
            var settings = new AppSettings(path);
            Assert.True(settings.IsValidVersion("1.0"));
            // Lower-case group name still matches the group listed in capitals.
            Assert.True(settings.IsAuthorizedUser(new List<string> { "directory admins" }, Utility.Tab.userInformationTab));
            // The Help Desk group has no userInformationTab attribute, so it is refused that tab.
            Assert.False(settings.IsAuthorizedUser(new List<string> { "Help Desk" }, Utility.Tab.userInformationTab));
            // a hidden tab authorizes nobody
            Assert.False(settings.IsAuthorizedUser(new List<string> { "Help Desk" }, Utility.Tab.accountManagementTab));
            // "all" accepts a group granted any visible tab; a group not listed at all is refused.
            Assert.True(settings.IsAuthorizedUser(new List<string> { "Help Desk" }, Utility.Tab.all));
            Assert.False(settings.IsAuthorizedUser(new List<string> { "Sales Team" }, Utility.Tab.all));
        }

        [Fact]
        public void PasswordSettings_PolicyRegexAndBlockedStrings()
        {
            var path = Path.GetTempFileName();
            // Policy: at least 8 characters with one lower-case letter, one upper-case letter and
            // one digit, and no special characters required.
            File.WriteAllText(path, @"<passwordSettings><passwordPolicies text='Rules' useMicrosoftComplexity='false'>
<minimumPasswordLength value='8' text='8 characters'/><minimumLowercaseLetters value='1' text='a lower case letter'/>
<minimumUppercaseLetters value='1' text='an upper case letter'/><minimumNumericCharactors value='1' text='a digit'/>
<minimumSpecialCharacters value='0' text='a special character'/><minimumUniquePasswords value='0' text=''/>
<minimumPasswordAge value='0' text=''/></passwordPolicies>
<blockedStrings blockUserName='true'><string>example</string></blockedStrings></passwordSettings>");
            var settings = new PasswordSettings(path);
            var policies = settings.GetPasswordPolicies(out var regex, out var length, out _, out _, out _, out _);
            Assert.Equal(8, length);
            Assert.Contains("<li>a digit</li>", policies);
            // Nine characters with all three kinds match; "password1" has no capital and "Pass0"
            // has only 5 characters.
            Assert.True(Utility.IsMatchRegex("Passw0rdX", regex));
            Assert.False(Utility.IsMatchRegex("password1", regex));
            Assert.False(Utility.IsMatchRegex("Pass0", regex));
            // The user name is found inside the password even though its case differs.
            Assert.True(settings.ContainsUserName("jdoe", "myJDoe-Pass1"));
            Assert.True(settings.ContainsBlockedString("Example123", out var found));
            // The blocked string is reported in capitals although the file lists it in lower case.
            Assert.Equal("EXAMPLE", found);
        }

        [Fact]
        public void Authenticator_AcceptsCodeFromIssuedSecret()
        {
            var twoFactor = new TwoFactorAuthentication();
            var secret = twoFactor.GetAuthenticatorSecretKey("jdoe@example.test", "Example", out var url);
            Assert.StartsWith("otpauth://totp/", url);
            Assert.True(twoFactor.IsAuthenticatorKeyValid(secret));
            // Computes the current code with OtpNet from the same Base32 secret, so it falls in
            // the same time step the validator checks.
            var code = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp();
            Assert.True(twoFactor.IsAuthenticatorCodeValid(secret, code));
            // Adding 500000 modulo 1000000 always changes the code, e.g. 123456 gives 623456 and
            // 654321 gives 154321; "D6" keeps leading zeros, so 012345 gives 512345.
            var wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
            Assert.False(twoFactor.IsAuthenticatorCodeValid(secret, wrong));
        }

        [Fact]
        public void SecurityQuestionValue_EncryptsAndHashesAsStored()
        {
            const string key = "test-key";
            // Stored form is the question, "=", and the hashed answer.
            var stored = "What is your pet's name?=" + Utility.GetHashedValue("REX", key, true);
            var encrypted = Utility.GetEncryptedString(stored, key);
            // The ciphertext carries neither "+" nor "/".
            Assert.DoesNotContain("+", encrypted);
            Assert.DoesNotContain("/", encrypted);
            Assert.Equal(stored, Utility.GetDecryptedString(encrypted, key));
            var answer = Utility.GetDecryptedString(encrypted, key).Split('=')[1];
            // Answers are upper-cased before hashing, so "rex" gives the same hash as the stored
            // one.
            Assert.Equal(answer, Utility.GetHashedValue("rex".ToUpper(), key, true));
            // The third argument set to false gives a different hash for the same answer.
            Assert.NotEqual(answer, Utility.GetHashedValue("REX", key, false));
            // An empty string decrypts to an empty string rather than throwing.
            Assert.Equal("", Utility.GetDecryptedString("", key));
        }
    }
}
