/*
 * Drives the Directory Update web app end to end through Http, which signs in and posts each page
 * back with its hidden fields, so every post builds on the page the previous request returned.
 * Each test checks its results in up to three places: the returned HTML, the directory read
 * through Common's ADPerson and ADHelper, and files the app writes (the daily log, .eml mails,
 * scripts' logs and photos). The static constructor writes the registry values those Common
 * classes need, so it runs before any directory call. The tests share seeded accounts and app
 * settings, and each one puts its changes back in a finally block so the next test starts from the
 * same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OtpNet;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Directory Update (005) over HTTP against the app that scripts/start.sh serves on port 8005.
    // Users: cwhite (profile, photo), bjones (password, reminder, identity verification), jdoe
    // (manager of the group Sales Team); each test puts back what it changes.
    public class DirectoryUpdateTests
    {
        /// <summary>
        /// Must match the port the app is served on; SignIn passes it to Http.LogIn, which builds
        /// the base address on it.
        /// </summary>
        private const int Port = 8005;
        /// <summary>
        /// Names the app for Common's classes: Http.Configure writes its registry key, and every
        /// ADPerson and ADHelper here is built with it.
        /// </summary>
        private const Utility.Application App = Utility.Application.DirectoryUpdate;
        private const string Domain = "example.test";
        private const string Password = "Passw0rd!";
        /// <summary>
        /// Prefixes of the ASP.NET control names on the four tabs; a posted field is a prefix plus
        /// the control's name, e.g. UserInfo + "btnUpdate" as __EVENTTARGET fires the profile's
        /// Save.
        /// </summary>
        private const string UserInfo = "ctl00$userInfoHolder$";
        private const string PasswordTab = "ctl00$passwordChangeHolder$passwordChange$";
        private const string Verification = "ctl00$identityVerificationHolder$identityVerification$";
        private const string Groups = "ctl00$groupManagementHolder$groupManagement$";
        /// <summary>
        /// The app leaves each sent mail here as an .eml file, read back by NewMails.
        /// </summary>
        private const string MailFolder = "/var/lib/zennotec/mail";
        /// <summary>
        /// Holds the daily audit log that Log reads and the UserUpdate.log that the save script
        /// writes to.
        /// </summary>
        private const string LogFolder = "/var/lib/zennotec/logs";

        /// <summary>
        /// Runs once before the class is first used, so the registry values are in place before
        /// Person, SetPerson or ADHelper are called.
        /// </summary>
        static DirectoryUpdateTests()
        {
            Http.Configure(App);
        }

        /// <summary>
        /// Each call builds a new Http with an empty cookie jar, so every sign-in is a fresh
        /// session; a refused sign-in still returns the Http, left on the login page.
        /// </summary>
        private static Http SignIn(string user, string password = Password)
        {
            return Http.LogIn(Port, user, password);
        }

        /// <summary>
        /// Takes the first input tag whose id ends with the given id and returns its HTML-decoded
        /// value attribute; a missing input or value gives "", since a failed match's group value
        /// is empty.
        /// </summary>
        private static string Value(Http http, string id)
        {
            var element = Regex.Match(http.Html, "<input[^>]*id=\"[^\"]*" + Regex.Escape(id) + "\"[^>]*>").Value;
            return WebUtility.HtmlDecode(Regex.Match(element, "value=\"([^\"]*)\"").Groups[1].Value);
        }

        /// <summary>
        /// Reads the attribute straight from the directory rather than through the app, so
        /// assertions see what was really written.
        /// </summary>
        private static string Person(string sam, string attribute)
        {
            return new ADPerson(App, Domain, sam, IdentityType.SamAccountName).GetProperty(attribute);
        }

        private static void SetPerson(string sam, string attribute, string value)
        {
            new ADPerson(App, Domain, sam, IdentityType.SamAccountName).SetProperty(attribute, value);
        }

        /// <summary>
        /// Keeps mails last written at or after since, with UTC on both sides, whose text contains
        /// "To: " plus the address.
        /// </summary>
        private static List<string> NewMails(DateTime since, string to)
        {
            return Directory.GetFiles(MailFolder, "*.eml").Where(f => File.GetLastWriteTimeUtc(f) >= since)
                .Select(File.ReadAllText).Where(m => m.Contains("To: " + to)).ToList();
        }

        /// <summary>
        /// Reads the whole of today's log, named by the local date as DirectoryUpdate_ plus
        /// yyyyMMdd; callers then search it for one tab-separated entry.
        /// </summary>
        private static string Log()
        {
            return File.ReadAllText(Path.Combine(LogFolder, "DirectoryUpdate_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }

        [Fact]
        public void SignIn_BySamAndUpn_WrongPasswordShowsMessage()
        {
            // A wrong password leaves the client on Login.aspx with the error text instead of
            // redirecting to Default.aspx.
            var http = SignIn("cwhite", "wrong");
            Assert.Contains("Login.aspx", http.Url);
            Assert.Contains("The user name or password is incorrect.", http.Html);

            // Both the account name and the user principal name must sign in to the same person.
            Assert.Contains("Welcome, Carol White", SignIn("cwhite").Html);
            http = SignIn("cwhite@example.test");
            Assert.Contains("/Default.aspx", http.Url);
            Assert.Contains("Welcome, Carol White", http.Html);

            // With sign-in limited to OUs, only the user's OUs count, not a name with the letters OU.
            var settings = Path.Combine(Http.Root, "005_ZennotecDirectoryUpdate/src/Settings/AppSettings.xml");
            // Kept so the finally block can restore the settings file exactly, whatever the test
            // changed.
            var original = File.ReadAllText(settings);
            // Creates a directory user whose name contains the letters of the authorized OU but
            // who is not in that OU.
            Samba("user create TOURS " + Password + " --use-username-as-cn");
            try
            {
                // Replace changes the file only if the exact disabled tag is present; it turns the
                // OU limit on and lists a single OU named tours.
                File.WriteAllText(settings, original.Replace("<authorizedOrganizationalUnits enabled=\"false\">",
                    "<authorizedOrganizationalUnits enabled=\"true\"><organizationalUnit name=\"tours\" />"));
                Assert.Contains("Welcome, Carol White", SignIn("cwhite").Html);
                // With the limit on, cwhite still gets in while TOURS is sent back to the login
                // page with the not-authorized message.
                http = SignIn("TOURS");
                Assert.Contains("Login.aspx", http.Url);
                Assert.Contains("You are not authorized to use Directory Update.", http.Html);
            }
            finally
            {
                // In finally, so that a failed assertion neither leaves the limit on nor leaves
                // the extra user behind.
                File.WriteAllText(settings, original);
                Samba("user delete TOURS");
            }
        }

        /// <summary>
        /// Runs samba-tool with the given arguments against the test domain controller's smb.conf
        /// under DIRECTORY_DIR, or the default folder, and waits for it to finish.
        /// </summary>
        private static void Samba(string arguments)
        {
            var folder = Environment.GetEnvironmentVariable("DIRECTORY_DIR") ?? "/var/lib/zennotec-dc";
            using (var process = Process.Start(new ProcessStartInfo("samba-tool", arguments + " -s " + folder + "/etc/smb.conf") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        [Fact]
        public void OwnProfile_FieldsManagerReportsAndPhoto()
        {
            var http = SignIn("cwhite");
            // The profile page fills text inputs with stored values and shows the manager by
            // display name in the combo box's input.
            Assert.Equal("Carol", Value(http, "givenname_inputTextBox"));
            Assert.Equal("John Doe", Value(http, "manager_inputComboBox_Input"));
            // Only the title select's markup is searched, so the selected option must be in that
            // list and not elsewhere on the page.
            Assert.Contains("selected=\"selected\">Sales Assistant</option>", Regex.Match(http.Html, "(?s)title_inputComboBox_Select.*?</select>").Value);

            http = SignIn("jdoe");
            // Direct reports come as lines of one textarea in this order, with line breaks as \n
            // or \r\n.
            Assert.Matches("directreports_inputTextBox\"[^>]*>\\s*Alice Smith\r?\nBob Jones\r?\nCarol White", http.Html);
            // A user with a stored thumbnail gets it inline as a base64 JPEG data URI.
            Assert.Matches("id=\"[^\"]*photo_imgPhoto\" src=\"data:image/jpeg;base64,", http.Html);

            // A read-only field shows the stored value as text.
            SetPerson("cwhite", "company", "Tom & Jerry");
            try
            {
                // A read-only field renders as a label, and the & must come back HTML-encoded as
                // &amp;.
                Assert.Contains("company_inputLabel\">Tom &amp; Jerry</span>", SignIn("cwhite").Html);
            }
            finally
            {
                // Puts back the company value the seed holds, even when the assertion fails.
                SetPerson("cwhite", "company", "Example Corp");
            }
        }

        [Fact]
        public void SaveFields_WritesDirectoryAuditLogMailAndRunsScript()
        {
            // One second back, so that a mail written in the same second as the start still passes
            // the >= filter in NewMails.
            var started = DateTime.UtcNow.AddSeconds(-1);
            // A fresh value on each run, from Room 0 to Room 99999, so a value left over from an
            // earlier run can't satisfy the checks.
            var office = "Room " + DateTime.Now.Ticks % 100000;
            var http = SignIn("cwhite");
            try
            {
                // Posts the whole current form with only the office changed; __EVENTTARGET set to
                // the Save button's name makes ASP.NET run its click.
                http.Post(http.Name("office_inputTextBox") + "=" + office, "__EVENTTARGET=" + UserInfo + "btnUpdate");
                Assert.Contains("Your information has been updated.", http.Html);

                Assert.Equal(office, Person("cwhite", "physicalDeliveryOfficeName"));
                // The untouched manager field must survive the save and not be cleared.
                Assert.StartsWith("CN=John Doe,", Person("cwhite", "manager"));
                // The save stamps comment with the eight-digit local date and six more digits,
                // then the account and the client IP, separated by ';'.
                Assert.Matches("^" + DateTime.Now.ToString("yyyyMMdd") + "\\d{6};cwhite;127\\.0\\.0\\.1$", Person("cwhite", "comment"));
                // The audit line is tab-separated: domain account, two client addresses, an empty
                // column, the field's label, then the old value and the new value.
                Assert.Contains("EXAMPLE\\cwhite\t127.0.0.1\t127.0.0.1\t\tOffice\tNew York 1.04\t" + office, Log());
                Assert.Contains(NewMails(started, "cwhite@example.test"), m => m.Contains("<td>New York 1.04</td><td>" + office + "</td>"));
                // The save also runs a script that logs the object type and the user's
                // distinguished name to UserUpdate.log.
                Assert.Contains("user\tCN=Carol White,OU=People,DC=example,DC=test", File.ReadAllText(Path.Combine(LogFolder, "UserUpdate.log")));

                // Once the save has stamped the user, a new session shows the last-update note.
                Assert.Contains("Last updated: ", SignIn("cwhite").Html);
            }
            finally
            {
                // Puts the seeded office back and clears the stamp, so later tests start from the
                // same directory state.
                SetPerson("cwhite", "physicalDeliveryOfficeName", "New York 1.04");
                SetPerson("cwhite", "comment", "");
            }
        }

        [Fact]
        public void RequiredFieldLeftEmpty_IsRefused_AndDiscardRestores()
        {
            var http = SignIn("cwhite");
            // An empty first name posted with Save is refused by validation, and the directory
            // value stays as it was.
            http.Post(http.Name("givenname_inputTextBox") + "=", "__EVENTTARGET=" + UserInfo + "btnUpdate");
            Assert.Contains("<li>First name is required.</li>", http.Html);
            Assert.Equal("Carol", Person("cwhite", "givenName"));

            // Changed values posted with Cancel are discarded: the page is refilled with the
            // stored values and nothing is written.
            http.Post(http.Name("givenname_inputTextBox") + "=Caroline", http.Name("office_inputTextBox") + "=Elsewhere", "__EVENTTARGET=" + UserInfo + "btnCancel");
            Assert.Equal("Carol", Value(http, "givenname_inputTextBox"));
            Assert.Equal("New York 1.04", Value(http, "office_inputTextBox"));
            Assert.Equal("New York 1.04", Person("cwhite", "physicalDeliveryOfficeName"));
        }

        [Fact]
        public void FormHelpers_SubsetAddressSetAndPhoneFormatByCountry()
        {
            var http = SignIn("cwhite");
            var department = http.Name("department_inputComboBox_Select");
            // Choosing department index 2 posts back at once and narrows the title list to that
            // department's titles.
            http.Post(department + "=2", "__EVENTTARGET=" + department); // IT
            var titles = Regex.Match(http.Html, "(?s)title_inputComboBox_Select.*?</select>").Value;
            Assert.Contains(">Systems Engineer<", titles);
            Assert.DoesNotContain(">Sales Assistant<", titles);

            var city = http.Name("city_inputComboBox_Select");
            // Index 1 of the alphabetically sorted city list; choosing a city fills the street and
            // postal code from its address set.
            http.Post(city + "=1", "__EVENTTARGET=" + city); // Boston (sorted: Boston, London, New York)
            Assert.Equal("1 Federal Street", Value(http, "streetaddress_inputTextBox"));
            Assert.Equal("02110", Value(http, "postalcode_inputTextBox"));

            var country = http.Name("country_inputComboBox_Select");
            // Country index 1 switches the phone-format note to that country's example number.
            http.Post(country + "=1", "__EVENTTARGET=" + country); // United Kingdom
            Assert.Contains("telephonesNote_lblNote\">+44 20 7946 0958<", http.Html);
            // Saving now checks the stored office phone against the new country's format, so the
            // save is refused and the directory country stays US.
            http.Post("__EVENTTARGET=" + UserInfo + "btnUpdate");
            Assert.Contains("Office phone must be in this format: +44 20 7946 0958", http.Html);
            Assert.Equal("US", Person("cwhite", "c"));
        }

        [Fact]
        public void LookupField_TypeAheadListsPeople_AssistantBringsPhone()
        {
            var http = SignIn("cwhite");
            var manager = UserInfo + "manager$inputComboBox";
            // Typing into the lookup's input and posting back with it as target fills the list
            // with matching people; "Al" yields only Alice Smith, as option 0 after an empty
            // option.
            http.Post(manager + "=Al", "__EVENTTARGET=" + manager);
            Assert.Matches("manager_inputComboBox_List[^>]*>\\s*<option[^>]*></option><option value=\"0\">Alice Smith</option>\\s*</select>", http.Html);

            var assistant = UserInfo + "assistant$inputComboBox";
            http.Post(assistant + "=Bob", "__EVENTTARGET=" + assistant);
            // The $s child field picks option 0 of the list just filled; choosing the assistant
            // also copies the assistant's phone into its own field.
            http.Post(assistant + "$s=0", "__EVENTTARGET=" + assistant);
            Assert.Equal("Bob Jones", Value(http, "assistant_inputComboBox_Input"));
            Assert.Equal("+1 555 0102", Value(http, "assistantphone_inputTextBox"));
        }

        [Fact]
        public void Photo_UploadCropAndSave_ThenRemove()
        {
            // A picture of the seed with a resolution given (libgdiplus reads none from an
            // aspect-ratio-only JFIF header).
            var picture = (byte[])new ADPerson(App, Domain, "jdoe", IdentityType.SamAccountName).GetPropertyObj("thumbnailPhoto");
            // In a JFIF file these bytes follow the APP0 identifier and version: byte 13 is the
            // density unit (1 means dots per inch), and bytes 14-15 and 16-17 are the big-endian X
            // and Y densities, 72 each here.
            picture[13] = 1; picture[14] = 0; picture[15] = 72; picture[16] = 0; picture[17] = 72;
            var browser = SignIn("cwhite");
            try
            {
                // Multipart post of the picture with a 40 by 40 crop starting 4 pixels in from the
                // top left, and the Set photo button sent by name.
                browser.Upload(UserInfo + "photoUpload", "me.jpg", picture, UserInfo + "X=4", UserInfo + "Y=4", UserInfo + "W=40", UserInfo + "H=40", UserInfo + "btnSetPhoto=Set photo");
                Assert.Contains("ClosePhotoUploadModal();", browser.Html);
                // Until it is saved, the cropped photo is a file in the web-served Photos folder
                // with a numeric suffix.
                Assert.Matches("photo_imgPhoto\" src=\"Photos/cwhite_\\d+\\.jpg\"", browser.Html);

                // The Microsoft 365 copy is only read on save, so a copy the app may not write works too.
                var m365Copy = Path.Combine(Http.Root, "005_ZennotecDirectoryUpdate/src/Photos/M365/cwhite.jpg");
                // The folder where the Microsoft 365 stub stores pushed photos is read from its
                // settings.json with a regex on photoFolder.
                var m365Folder = Regex.Match(File.ReadAllText(Path.Combine(Http.Root, "stubs/M365/settings.json")), "\"photoFolder\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                var pushed = Path.Combine(m365Folder, "cwhite@example.test.jpg");
                // Deleted first, so the file being there after the save shows the push happened in
                // this run.
                File.Delete(pushed);
                // The immutable flag blocks any write to the app's local copy; it is cleared again
                // in finally so a failure can't leave the file locked.
                Process.Start("chattr", "+i " + m365Copy).WaitForExit();
                try
                {
                    browser.Post("__EVENTTARGET=" + UserInfo + "btnUpdate");
                }
                finally
                {
                    Process.Start("chattr", "-i " + m365Copy).WaitForExit();
                }
                Assert.Contains("Your information has been updated.", browser.Html);
                // The pushed photo must equal the local copy byte for byte.
                Assert.Equal(File.ReadAllBytes(m365Copy), File.ReadAllBytes(pushed));
                var stored = (byte[])new ADPerson(App, Domain, "cwhite", IdentityType.SamAccountName).GetPropertyObj("thumbnailPhoto");
                Assert.NotNull(stored);
                // After the save the page shows the directory photo as a data URI of exactly the
                // stored bytes.
                Assert.Contains("photo_imgPhoto\" src=\"data:image/jpeg;base64," + Convert.ToBase64String(stored) + "\"", browser.Html);

                browser.Post("__EVENTTARGET=" + UserInfo + "photo$btnRemove");
                // Remove changes only the page; the directory keeps the photo until the next Save.
                Assert.Contains("photo_imgPhoto\" src=\"Images/noPhoto.jpg\"", browser.Html);
                browser.Post("__EVENTTARGET=" + UserInfo + "btnUpdate");
                Assert.Null(new ADPerson(App, Domain, "cwhite", IdentityType.SamAccountName).GetPropertyObj("thumbnailPhoto"));
            }
            finally
            {
                // An empty string clears the thumbnail, and comment is cleared as well because
                // each save stamps it.
                new ADPerson(App, Domain, "cwhite", IdentityType.SamAccountName).SetProperty("thumbnailPhoto", "");
                SetPerson("cwhite", "comment", "");
            }

            // A file that is not a picture is refused and not left in the web-served photo folder.
            var photos = Path.Combine(Http.Root, "005_ZennotecDirectoryUpdate/src/Photos");
            // The file count is taken before the bad upload, to show that nothing is left behind.
            var files = Directory.GetFiles(photos).Length;
            browser = SignIn("cwhite");
            browser.Upload(UserInfo + "photoUpload", "notes.txt", Encoding.ASCII.GetBytes("plain notes"), UserInfo + "btnSetPhoto=Set photo");
            Assert.Contains("photoUploadErrorPanel", browser.Html);
            Assert.DoesNotContain("ClosePhotoUploadModal();", browser.Html);
            Assert.Equal(files, Directory.GetFiles(photos).Length);
            // A 404 for that name under Photos shows the text file was not stored there under its
            // own name.
            browser.Get("Photos/notes.txt");
            Assert.Equal(HttpStatusCode.NotFound, browser.Response.StatusCode);
        }

        [Fact]
        public void PasswordChange_PolicyRefused_ThenChangedAndSignInWithNew()
        {
            // Ranges from N3w-0 to N3w-999999 and differs on each run, so the password history
            // doesn't refuse it.
            var newPassword = "N3w-" + DateTime.Now.Ticks % 1000000; // not one of the remembered ones
            var http = SignIn("bjones");
            try
            {
                // "simple" is posted as both the new password and its confirmation; the policy
                // refusal comes back as a validation list item.
                http.Post(PasswordTab + "txtCurrentPassword=" + Password, PasswordTab + "txtNewPassword=simple", PasswordTab + "txtConfirmNewPassword=simple",
                    "__EVENTTARGET=" + PasswordTab + "btnUpdatePassword");
                Assert.Contains("<li>The new password does not meet the password requirements.</li>", http.Html);

                http.Post(PasswordTab + "txtCurrentPassword=" + Password, PasswordTab + "txtNewPassword=" + newPassword, PasswordTab + "txtConfirmNewPassword=" + newPassword,
                    "__EVENTTARGET=" + PasswordTab + "btnUpdatePassword");
                Assert.Contains("Your password has been changed.", http.Html);
                // A new session with the new password lands on Default.aspx.
                Assert.Contains("/Default.aspx", SignIn("bjones", newPassword).Url);
            }
            finally
            {
                // Resets to the shared test password so the other tests sign in as before.
                new ADUser(App, Domain, "bjones", IdentityType.SamAccountName).SetPassword(Password, false);
            }
        }

        [Fact]
        public void PasswordExpiryReminder_ForUserNearExpiry()
        {
            // The directory takes pwdLastSet only as 0 or -1: age the password in the DC's own
            // database (the test DC runs on this machine).
            SetPasswordAge("CN=Bob Jones,OU=People,DC=example,DC=test", 35);
            try
            {
                var http = SignIn("bjones");
                Assert.Contains("OpenPasswodExpirationModal();", http.Html);
                // A password 35 days old gives the seven days left that the reminder is expected
                // to show, while an account with a fresh password gets no reminder.
                Assert.Contains("Your password expires in <strong>7</strong> day(s).", http.Html);
                Assert.DoesNotContain("OpenPasswodExpirationModal();", SignIn("cwhite").Html);
            }
            finally
            {
                SetPasswordAge("CN=Bob Jones,OU=People,DC=example,DC=test", 0);
            }
        }

        /// <summary>
        /// Writes pwdLastSet straight into the DC's sam.ldb with Python's ldb module, opened with
        /// an empty module list. The value is a Windows file time: Unix seconds minus the age, plus
        /// 11644473600 seconds from 1601 to 1970, times 10^7 for 100-ns units. So days 35 moves it
        /// back 3,024,000 seconds, and days 0 sets it to now.
        /// </summary>
        private static void SetPasswordAge(string dn, int days)
        {
            var folder = Environment.GetEnvironmentVariable("DIRECTORY_DIR") ?? "/var/lib/zennotec-dc";
            var script = "import ldb,time\n" +
                "db=ldb.Ldb('" + folder + "/private/sam.ldb.d/DC=EXAMPLE,DC=TEST.ldb', options=['modules:'])\n" +
                "m=ldb.Message(ldb.Dn(db,'" + dn + "'))\n" +
                "m['pwdLastSet']=ldb.MessageElement(str(int((time.time()-" + days + "*86400+11644473600)*10**7)),ldb.FLAG_MOD_REPLACE,'pwdLastSet')\n" +
                "db.modify(m)\n";
            // The script reaches python3 on standard input ("-"); closing the input lets it run to
            // the end, and a non-zero exit code fails the test.
            var start = new ProcessStartInfo("/usr/bin/python3", "-") { UseShellExecute = false, RedirectStandardInput = true };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(script);
                process.StandardInput.Close();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void Authenticator_CheckpointThenSetUpWithCode_ThenTurnOff()
        {
            var started = DateTime.UtcNow.AddSeconds(-1);
            var http = SignIn("bjones");
            try
            {
                // Setting up needs a password checkpoint first; a wrong password is refused before
                // any secret is shown.
                http.Post("__EVENTTARGET=" + Verification + "linkSetUpAuthenticator");
                http.Post(Verification + "txtPassword=wrong", "__EVENTTARGET=" + Verification + "btnContinue");
                Assert.Contains("The password is incorrect.", http.Html);
                http.Post(Verification + "txtPassword=" + Password, "__EVENTTARGET=" + Verification + "btnContinue");
                Assert.Matches("imgBarcode\" src=\"data:image/png;base64,", http.Html);

                // The new secret is kept in the page's view state (the QR code carries it).
                var viewState = WebUtility.HtmlDecode(Regex.Match(http.Html, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value);
                // View state is base64; decoded as ASCII, its first run of 32 base32 characters
                // (A-Z and 2-7, 160 bits) is taken as the secret.
                var secret = Regex.Match(Encoding.ASCII.GetString(Convert.FromBase64String(viewState)), "[A-Z2-7]{32}").Value;
                http.Post(Verification + "txtVerificationCode=000000", "__EVENTTARGET=" + Verification + "btnEnableAuthenticator");
                Assert.Contains("The code is not correct.", http.Html);
                // With OtpNet's defaults this is the six-digit SHA-1 code for the current
                // 30-second step.
                var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
                http.Post(Verification + "txtVerificationCode=" + code, "__EVENTTARGET=" + Verification + "btnEnableAuthenticator");
                Assert.Contains("lblAuthenticatorEnabledStatus\">(set up)", http.Html);
                // Enabling stores the base32 secret unchanged in msDS-cloudExtensionAttribute15.
                Assert.Equal(secret, Person("bjones", "msDS-cloudExtensionAttribute15"));
                Assert.Contains("EXAMPLE\\bjones\t127.0.0.1\t127.0.0.1\t\tAuthenticator app", Log());
                Assert.Contains(NewMails(started, "bjones@example.test"), m => m.Contains("set up through Directory Update: Authenticator app"));

                // A submit button posted by name with its caption fires its click, just as
                // __EVENTTARGET does for the other controls.
                http.Post(Verification + "btnDisableAuthenticator=Turn off");
                Assert.Contains("lblAuthenticatorNotEnabledStatus\">(not set up)", http.Html);
                Assert.Equal("", Person("bjones", "msDS-cloudExtensionAttribute15"));
            }
            finally
            {
                SetPerson("bjones", "msDS-cloudExtensionAttribute15", "");
            }
        }

        [Fact]
        public void SecurityQuestions_EnrollThenEdit_StoredValueDecryptsToHashedAnswers()
        {
            // The key given to Utility's decrypt and hash calls; the comparisons hold only if it
            // matches the one the stored value was made with.
            const string key = "SECURITY_QUESTION_KEY_PLACEHOLDER";
            try
            {
                // The first pass enrolls and the second edits the enrolled set; each starts with a
                // new sign-in and the password checkpoint.
                foreach (var mode in new[] { "linkSetUpSecurityQuestions", "linkEditSecurityQuestions" })
                {
                    var http = SignIn("bjones");
                    http.Post("__EVENTTARGET=" + Verification + mode);
                    http.Post(Verification + "txtPassword=" + Password, "__EVENTTARGET=" + Verification + "btnContinue");
                    var fields = new List<string> { "__EVENTTARGET=" + Verification + "btnUpdateSecurityQuestions" };
                    var chosen = new List<string>();
                    for (int i = 1; i <= 3; i++)
                    {
                        var list = Regex.Match(http.Html, "(?s)securityQuestion" + i + "_cbQuestion_Select\"[^>]*>(.*?)</select>").Groups[1].Value;
                        // Records the text of the second option with a numeric value in each
                        // question list, the one the post picks as value 1.
                        chosen.Add(WebUtility.HtmlDecode(Regex.Matches(list, "<option value=\"\\d+\"[^>]*>([^<]*)</option>")[1].Groups[1].Value));
                        fields.Add(Verification + "securityQuestion" + i + "$cbQuestion=1");
                        // Each answer is the mode name plus the question number, e.g.
                        // linkSetUpSecurityQuestions1.
                        fields.Add(Verification + "securityQuestion" + i + "$txtAnswer=" + mode + i);
                    }
                    http.Post(fields.ToArray());
                    Assert.Contains("lblSecurityQuestionEnabledStatus\">(set up)", http.Html);

                    var stored = Utility.GetDecryptedString(Person("bjones", "msDS-cloudExtensionAttribute14"), key);
                    // The expected stored form is question=hash joined by ';', with each answer
                    // upper-cased before hashing, e.g. LINKSETUPSECURITYQUESTIONS1 for the first
                    // enrollment answer.
                    var expected = string.Join(";", chosen.Select((q, n) => q + "=" + Utility.GetHashedValue((mode + (n + 1)).ToUpper(), key, true)));
                    Assert.Equal(expected, stored);
                }
            }
            finally
            {
                SetPerson("bjones", "msDS-cloudExtensionAttribute14", "");
            }
        }

        [Fact]
        public void SecurityQuestions_ListsLeftAsShown_EnrollRefused_ChangeKeepsTheQuestions()
        {
            const string key = "SECURITY_QUESTION_KEY_PLACEHOLDER";
            // Holds only the answers and Save, so the question lists go back as Http.Form finds
            // them: the selected option, or else the first.
            var save = Enumerable.Range(1, 3).Select(i => Verification + "securityQuestion" + i + "$txtAnswer=answer" + i)
                .Concat(new[] { "__EVENTTARGET=" + Verification + "btnUpdateSecurityQuestions" }).ToArray();
            try
            {
                var http = SignIn("bjones");
                http.Post("__EVENTTARGET=" + Verification + "linkSetUpSecurityQuestions");
                http.Post(Verification + "txtPassword=" + Password, "__EVENTTARGET=" + Verification + "btnContinue");
                http.Post(save);
                // At enrollment, lists left as shown are refused and nothing is stored.
                Assert.Contains("Question is required.", http.Html);
                Assert.Equal("", Person("bjones", "msDS-cloudExtensionAttribute14"));

                var questions = new[] { "In what city were you born?", "What is your favorite book?", "What was your childhood nickname?" };
                // Seeds an enrolled set encrypted with the key, so the edit starts from these
                // three questions.
                SetPerson("bjones", "msDS-cloudExtensionAttribute14", Utility.GetEncryptedString(string.Join(";", questions.Select(q => q + "=x")), key));
                http = SignIn("bjones");
                http.Post("__EVENTTARGET=" + Verification + "linkEditSecurityQuestions");
                http.Post(Verification + "txtPassword=" + Password, "__EVENTTARGET=" + Verification + "btnContinue");
                http.Post(save);
                Assert.Contains("lblSecurityQuestionEnabledStatus\">(set up)", http.Html);
                // The questions stay as seeded, while the answers answer1 to answer3 are stored
                // hashed in upper case as ANSWER1 to ANSWER3.
                var expected = string.Join(";", questions.Select((q, n) => q + "=" + Utility.GetHashedValue("ANSWER" + (n + 1), key, true)));
                Assert.Equal(expected, Utility.GetDecryptedString(Person("bjones", "msDS-cloudExtensionAttribute14"), key));
            }
            finally
            {
                SetPerson("bjones", "msDS-cloudExtensionAttribute14", "");
            }
        }

        [Fact]
        public void GroupMembers_AddAndRemove_WritesDirectoryLogAndMail()
        {
            const string group = "CN=Sales Team,OU=Groups,DC=example,DC=test";
            const string carol = "CN=Carol White,OU=People,DC=example,DC=test";
            var started = DateTime.UtcNow.AddSeconds(-1);
            var http = SignIn("jdoe");
            try
            {
                // RowClick:0 on the grid selects its first group, and the page then lists that
                // group's members.
                http.Post("__EVENTTARGET=" + Groups + "groupListGrid", "__EVENTARGUMENT=RowClick:0");
                Assert.Contains("lblGroupName\">Sales Team<", http.Html);
                Assert.Contains(">Bob Jones</option>", http.Html);
                http.Post(Groups + "objectLookupField=Carol", "__EVENTTARGET=" + Groups + "objectLookupField");
                // After typing Carol, $s=0 picks the first match; Add stages it, and only Update
                // writes the membership.
                http.Post(Groups + "objectLookupField$s=0", "__EVENTTARGET=" + Groups + "objectLookupField");
                http.Post(Groups + "btnAddMember=Add");
                http.Post("__EVENTTARGET=" + Groups + "btnUpdate");
                Assert.Contains(new ADHelper(App, Domain).GetGroupMembers(group), m => m.DistinguishedName == carol);
                // Audit line: account, two addresses, an empty column, the group name, the action
                // and the member's display name.
                Assert.Contains("EXAMPLE\\jdoe\t127.0.0.1\t127.0.0.1\t\tSales Team\tAdded\tCarol White", Log());
                Assert.Contains(NewMails(started, "jdoe@example.test"), m => m.Contains("<td>Added</td><td>Carol White</td>"));

                // With no group selected any more, Update and Cancel change nothing.
                foreach (var button in new[] { "btnUpdate", "btnCancel" })
                {
                    // Each post must return 200 without the tab's error panel.
                    http.Post("__EVENTTARGET=" + Groups + button);
                    Assert.Equal(HttpStatusCode.OK, http.Response.StatusCode);
                    Assert.DoesNotContain("groupManagement_errorPanel", http.Html);
                }

                http.Post("__EVENTTARGET=" + Groups + "groupListGrid", "__EVENTARGUMENT=RowClick:0");
                // Carol's entry is selected by distinguished name first, then Remove is posted
                // with the same selection.
                http.Post(Groups + "memberListBox=" + carol, "__EVENTTARGET=" + Groups + "memberListBox");
                http.Post(Groups + "memberListBox=" + carol, Groups + "btnRemoveMember=Remove");
                http.Post("__EVENTTARGET=" + Groups + "btnUpdate");
                Assert.DoesNotContain(new ADHelper(App, Domain).GetGroupMembers(group), m => m.DistinguishedName == carol);
                Assert.Contains("\tSales Team\tRemoved\tCarol White", Log());
            }
            finally
            {
                // Removes Carol from the group whichever step failed, so the group goes back to
                // its seeded members.
                new ADHelper(App, Domain).UpdateGroupMembers(group, new List<GroupMember>
                {
                    new GroupMember { DistinguishedName = carol, Action = Utility.GroupAction.Remove }
                });
            }
        }

        [Fact]
        public void LogOff_EndsTheSignIn()
        {
            var http = SignIn("cwhite");
            // Log off posts back and redirects to the login page.
            http.Post("__EVENTTARGET=ctl00$btnLogOff");
            Assert.Contains("Login.aspx", http.Url);
            http.Get("Default.aspx");
            // Default.aspx now redirects to login with a ReturnUrl, so the session cookie no
            // longer signs in.
            Assert.Contains("Login.aspx?ReturnUrl=", http.Url);
        }
    }
}
