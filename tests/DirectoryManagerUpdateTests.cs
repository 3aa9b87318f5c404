/*
 * Tests the update window's tabs and the user creation window end to end, signed in as the
 * administrator account. Helpers find a person through the manager's search and grid, follow the
 * encrypted query of the window script to SingleUpdate.aspx or the creation page, and post each
 * tab's buttons and fields. The outcome is then read from the directory through ADPerson and
 * ADUser, from the day's audit log and the scripts' log, and from the newest mail files. Most
 * tests create their own objects through CreateUser and delete them in finally. Tests that rewrite
 * a settings file or set a file attribute restore it there as well.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using OtpNet;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Directory Manager (app 002) over HTTP at http://127.0.0.1:8002: the update window
    // (SingleUpdate.aspx and its tabs) and the user creation window, signed in as admin1
    // (Directory Admins: every tab and advanced mode). Each test creates its own user or contact
    // through the creation window and deletes it at the end. Mail goes to the pickup folder, the
    // audit log and the scripts' log to /var/lib/zennotec/logs.
    public class DirectoryManagerUpdateTests
    {
        /// <summary>
        /// Port, domain and application identify the running Directory Manager and the directory
        /// its helpers talk to.
        /// </summary>
        private const int Port = 8002;
        private const string Domain = "example.test";
        private const Utility.Application App = Utility.Application.DirectoryManager;
        private const string Ajax = "ctl00$AjaxManager";
        /// <summary>
        /// Postback prefixes of each tab's controls in the update window. A control's name is
        /// appended to them, both for event targets and for posted fields.
        /// </summary>
        private const string Info = "ctl00$userInfoHolder$";
        private const string Password = "ctl00$passwordMgmtHolder$passwordMgmt$";
        private const string Verification = "ctl00$identityVerificationHolder$IdentityVerification$";
        private const string Account = "ctl00$accountMgmtHolder$accountMgmt$";
        private const string Groups = "ctl00$groupMgmtHolder$groupMgmt$";
        /// <summary>
        /// Used both to hash each security answer and to encrypt the joined question list, so it
        /// must be the key the application decrypts and compares them with.
        /// </summary>
        private const string SecurityQuestionKey = "SECURITY_QUESTION_KEY_PLACEHOLDER";  // 003 and 005 enroll with it
        /// <summary>
        /// Folder of the daily audit log and powershell.log. Mail is the folder whose .eml files
        /// MailTo searches.
        /// </summary>
        private const string Logs = "/var/lib/zennotec/logs/";
        private const string Mail = "/var/lib/zennotec/mail/";

        /// <summary>
        /// Runs once before any test of the class, so Configure for this application has been
        /// called before any ADPerson or ADUser is built here.
        /// </summary>
        static DirectoryManagerUpdateTests()
        {
            Http.Configure(App);
        }

        // ---- helpers ----

        private static Http LogIn()
        {
            // Signs in with the default password shared by the seeded accounts.
            return Http.LogIn(Port, "admin1");
        }

        private static string Event(Http http, string target, params string[] fields)
        {
            // Unlike the main-page tests' wrapper, the event argument here is always empty. A test
            // that needs one, such as a row click, passes "__EVENTARGUMENT=..." among the fields.
            return http.Event(target, "", fields);
        }

        private static string Window(Http http, string function)
        {
            // Returns "" when the page holds no call to the function, because a failed match
            // yields an empty group. The title check in OpenUpdateWindow then fails.
            return Regex.Match(http.Html, function + "\\('([^']*)'\\)").Groups[1].Value;
        }

        // Finds the person in the manager's grid, selects the row and opens the update window
        // with what the page hands OpenUpdateWindow; given a browser already signed in, in it.
        private static Http OpenUpdateWindow(string displayName, Http http = null)
        {
            // With a browser passed in, Default.aspx is reloaded first. This gives a search form
            // to post from and keeps that browser's session.
            if (http == null) http = LogIn(); else http.Get("Default.aspx");
            http.Search("displayname|TEXT_BOX", displayName);
            // The first matching row is opened, so displayName must match one person only.
            Event(http, "ctl00$contentPlaceHolder$userGrid", "__EVENTARGUMENT=RowClick:0");
            // Posting "edit" makes the page render OpenUpdateWindow with the encrypted query for
            // the selected row. The next line follows that query as a browser window would.
            http.Post("__EVENTTARGET=" + Ajax, "__EVENTARGUMENT=edit");
            http.Get("SingleUpdate.aspx?" + Window(http, "OpenUpdateWindow"));
            // The window's title is the person's display name, which shows the right person was
            // opened. displayName goes into the pattern unescaped.
            Assert.Matches("<title>\\s*" + displayName + "\\s*</title>", http.Html);
            return http;
        }

        // Puts back a page the browser showed before (another window of the same session), to post it.
        private static void Show(Http http, (string Html, string Url) page)
        {
            // Sets Http's Html and Url through reflection to the saved page. The next post then
            // sends that page's form fields to its address, with the session unchanged.
            typeof(Http).GetProperty("Html").SetValue(http, page.Html);
            typeof(Http).GetProperty("Url").SetValue(http, page.Url);
        }

        private static void Chattr(string flag, string path)
        {
            // Runs chattr on the path and waits for it to exit, so the attribute is set or cleared
            // before the test goes on. "+i" makes the file immutable and "-i" undoes it.
            System.Diagnostics.Process.Start("chattr", flag + " " + path).WaitForExit();
        }

        private static Http OpenCreationWindow(int template)
        {
            var http = LogIn();
            // The template argument is an index into cbTemplates: 0 is the Sales user template and
            // 1 the Partner contact one, as the tests use them.
            http.Post("__EVENTTARGET=" + Ajax, "__EVENTARGUMENT=add", "ctl00$contentPlaceHolder$cbTemplates=" + template);
            http.Get("AdvancedMode/UserCreation.aspx?" + Window(http, "OpenUserCreationWindow"));
            return http;
        }

        // A last name of its own for each test, so that the names the template makes are new.
        private static string NewLastName()
        {
            // Only letters are kept from the hex digits, so they come from a to f, and at most
            // five are taken. "Case" plus, for example, "fadeb" gives one of 7776 possible names.
            return "Case" + new string(Guid.NewGuid().ToString("N").Where(char.IsLetter).Take(5).ToArray());
        }

        // Creates a Sales user through the creation window (the "Sales user" template) and
        // returns the distinguished name.
        private static string CreateUser(string givenName, string lastName, string password = "Welcome-123")
        {
            // The steps follow the window's order: general fields, then the generated ones, then
            // the password, then create. Each post is built on the page the previous one returned.
            var http = OpenCreationWindow(0);
            Event(http, "btnGeneralFields", "givenname$inputTextBox=" + givenName, "sn$inputTextBox=" + lastName);
            Event(http, "btnGeneratedFields");
            Event(http, "btnSetPassword", "passwordField$txtPassword=" + password, "passwordField$txtConfirmPassword=" + password);
            Event(http, "btnCreate");
            Assert.Contains("The new object has been created.", http.Html);
            // The DN is built here, not read from the page. It relies on the template placing the
            // object in OU=People with a CN of the given name and the last name.
            return "CN=" + givenName + " " + lastName + ",OU=People,DC=example,DC=test";
        }

        private static ADPerson Person(string dn)
        {
            return new ADPerson(App, Domain, dn, IdentityType.DistinguishedName);
        }

        private static void Delete(string dn)
        {
            var person = Person(dn);
            // Checking first lets cleanup run for objects that were never created or have already
            // been moved.
            if (person.ValidUser)
            {
                person.Delete();
            }
        }

        private static string Value(string html, string id)
        {
            // Finds the input whose id ends with the given suffix and returns its decoded value
            // attribute, or "" when the input or the attribute is missing.
            var input = Regex.Match(html, "<input[^>]*id=\"[^\"]*" + id + "\"[^>]*>").Value;
            return HttpUtility.HtmlDecode(Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value);
        }

        private static List<string> Options(string html, string id)
        {
            // Collects the decoded text of each option of the first select whose id ends with the
            // suffix. Empty options yield "" entries, and several expected lists begin with one.
            var select = Regex.Match(html, "<select[^>]*id=\"[^\"]*" + id + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
            return Regex.Matches(select, ">([^<]*)</option>").Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        private static string Summary(string html, string id)
        {
            // Returns the decoded content of the first div with a matching id, up to its first
            // closing div. The tests check it with Contains because it may hold other markup.
            return HttpUtility.HtmlDecode(Regex.Match(html, "id=\"[^\"]*" + id + "\"[^>]*>(.*?)</div>", RegexOptions.Singleline).Groups[1].Value);
        }

        private static string LogFile()
        {
            // The file name uses today's local date, so a test that runs past midnight reads the
            // new day's file.
            return File.ReadAllText(Logs + "DirectoryManager_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        private static string MailTo(string address)
        {
            // Looks at the 50 most recently written .eml files, newest first, and returns the
            // first whose To header line contains the address, or null if none does. The address
            // is escaped so that its dots match literally.
            return Directory.GetFiles(Mail, "*.eml").OrderByDescending(File.GetLastWriteTimeUtc).Take(50)
                .Select(File.ReadAllText).FirstOrDefault(mail => Regex.IsMatch(mail, "^To: .*" + Regex.Escape(address), RegexOptions.Multiline));
        }

        // A 200 x 160 PNG picture.
        private static byte[] Picture()
        {
            using (var bitmap = new System.Drawing.Bitmap(200, 160))
            using (var stream = new MemoryStream())
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // The whole 200 x 160 bitmap is filled with one colour, so the 100 x 100 crop
                    // at 20,10 used below lies inside it.
                    graphics.Clear(System.Drawing.Color.SteelBlue);
                }
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        // ---- jobs ----

        [Fact]
        public void CreateUser_FromTheTemplate_NamesUniquePasswordGroupsMailLogScript_ThenAContact()
        {
            // Both DNs are set before creation, so the finally block can remove whatever got
            // created.
            var lastName = NewLastName();
            var dn = "CN=Una " + lastName + ",OU=People,DC=example,DC=test";
            var contactDn = "CN=Pat " + lastName + ",OU=People,DC=example,DC=test";
            try
            {
                var http = OpenCreationWindow(0);
                // The template preselects the manager.
                Assert.Equal("John Doe", Value(http.Html, "manager_inputComboBox_Input"));
                Event(http, "btnGeneralFields", "givenname$inputTextBox=Una", "sn$inputTextBox=" + lastName);
                // The user name is the given name's first letter plus the last name, lowercased:
                // "Una" with "Casefadeb" gives "ucasefadeb". The UPN and the e-mail address follow
                // from it.
                var userName = ("u" + lastName).ToLower();
                Assert.Equal("Una " + lastName, Value(http.Html, "commonname_inputTextBox"));
                Assert.Equal(userName, Value(http.Html, "username_inputTextBox"));
                Assert.Equal(userName + "@example.test", Value(http.Html, "userprincipalname_inputTextBox"));
                Assert.Equal(("una." + lastName + "@example.test").ToLower(), Value(http.Html, "email_inputTextBox"));
                Event(http, "btnGeneratedFields");
                Event(http, "btnSetPassword", "passwordField$txtPassword=Welcome-123", "passwordField$txtConfirmPassword=Welcome-123");
                Assert.Contains("Welcome-123", http.Html);  // the review
                Event(http, "btnCreate");
                Assert.Contains("The new object has been created.", http.Html);
                Assert.Contains("Rebind('create');", http.Html);
                // Firing the confirmation timer hides the message.
                Event(http, "confirmationTimer");
                Assert.DoesNotContain("The new object has been created.", http.Html);

                var user = new ADUser(App, Domain, dn, IdentityType.DistinguishedName);
                Assert.Equal(userName, user.SamAccountName);
                Assert.True(user.AccountEnabled);
                Assert.Equal("0", user.GetProperty("pwdLastSet"));  // must change at next logon
                Assert.Contains("Sales Team", user.MemberOf);
                Assert.Equal("CN=John Doe,OU=People,DC=example,DC=test", user.GetProperty("manager"));
                // Signing in must either succeed or fail only because the password must be
                // changed, which pwdLastSet "0" requests.
                Assert.True(new ADHelper(App, Domain).IsAuthenticated("EXAMPLE\\" + userName, "Welcome-123", out var error) || error == Utility.LogonError.UserMustChangePassword);
                // The audit line is tab-separated, with the account and then the action. The
                // scripts' log records the action, the object type and the DN.
                Assert.Contains("EXAMPLE\\" + userName + "\tNew User", LogFile());
                Assert.Contains("UserCreation\tuser\t" + dn, File.ReadAllText(Logs + "powershell.log"));
                // The sales admin mail carries the new person's name and the initial password.
                var mail = MailTo("sales-admin@example.test");
                Assert.Contains("Una " + lastName, mail);
                Assert.Contains("Welcome-123", mail);

                // The same name again: the user name is widened until it is free, the full name is taken.
                http = OpenCreationWindow(0);
                Event(http, "btnGeneralFields", "givenname$inputTextBox=Una", "sn$inputTextBox=" + lastName);
                // With the one-letter name taken, two letters of the given name are used, as in
                // "uncasefadeb".
                Assert.Equal(("un" + lastName).ToLower(), Value(http.Html, "username_inputTextBox"));
                Event(http, "btnGeneratedFields");
                // A second object with the same full name is refused at the generated-fields step,
                // so nothing more is created.
                Assert.Contains("Full name is already in use.", Summary(http.Html, "generatedFieldValidation"));

                // A contact from the "Partner contact" template.
                http = OpenCreationWindow(1);
                Event(http, "btnGeneralFields", "givenname$inputTextBox=Pat", "sn$inputTextBox=" + lastName);
                Event(http, "btnGeneratedFields");
                // A contact has no password step between the generated fields and creation.
                Event(http, "btnCreate");
                Assert.Contains("The new object has been created.", http.Html);
                var contact = Person(contactDn);
                Assert.Equal("Partner Inc", contact.GetProperty("company"));
                Assert.Equal(("pat." + lastName + "@partner.example").ToLower(), contact.GetProperty("mail"));
                Assert.Contains("UserCreation\tcontact\t" + contactDn, File.ReadAllText(Logs + "powershell.log"));
            }
            finally
            {
                // Both deletes run even when a creation failed, because Delete skips objects that
                // do not exist.
                Delete(dn);
                Delete(contactDn);
            }
        }

        [Fact]
        public void Update_ViewEditAndSave_WritesTheDirectoryAuditLogMailAndScript_RefusesAnEmptyRequiredField_Resets()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Ivy", lastName);
            var otherDn = CreateUser("Ida", lastName);
            // The application's display settings file. It is rewritten for this test and restored
            // in finally.
            var settings = Path.Combine(Http.Root, "002_ZennotecDirectoryManager/src/Settings/DirectorySettings.xml");
            var original = File.ReadAllText(settings);
            try
            {
                // a read-only field shows the directory's value as text
                File.WriteAllText(settings, original.Replace("label=\"Office\" type=\"Text\" editable=\"true\"", "label=\"Office\" type=\"Text\" editable=\"false\""));
                Person(dn).SetProperty("physicalDeliveryOfficeName", "a <b> c");
                var http = OpenUpdateWindow("Ivy " + lastName);
                // The read-only value is shown as HTML-encoded text.
                Assert.Contains(">a &lt;b&gt; c</span>", http.Html);
                Assert.Equal("Ivy", Value(http.Html, "givenname_inputTextBox"));
                Assert.Equal("John Doe", Value(http.Html, "manager_inputComboBox_Input"));

                // another person's window opened in the same session: this window still edits Ivy
                var ivy = (http.Html, http.Url);
                OpenUpdateWindow("Ida " + lastName, http);
                Show(http, ivy);

                // a required field left empty is refused
                Event(http, Info + "btnSave", Info + "givenname$inputTextBox=", Info + "description$inputTextBox=Not saved");
                Assert.Contains("First name is required.", Summary(http.Html, "validationSummary"));
                Assert.Equal("", Person(dn).GetProperty("description"));

                // reset puts back what the directory holds
                Event(http, Info + "btnReset");
                // Reset fills the form again from the directory.
                Assert.Equal("Ivy", Value(http.Html, "givenname_inputTextBox"));

                Event(http, Info + "btnSave", Info + "description$inputTextBox=Edited here", Info + "telephonenumber$inputTextBox=+1 555 0177");
                Assert.Contains("Your changes have been saved.", http.Html);
                Assert.Contains("Rebind('update');", http.Html);
                var person = Person(dn);
                Assert.Equal("Edited here", person.GetProperty("description"));
                Assert.Equal("+1 555 0177", person.GetProperty("telephoneNumber"));
                // The comment attribute gets a stamp of fourteen digits, the signed-in account and
                // the client address, separated by semicolons.
                Assert.Matches("^\\d{14};EXAMPLE\\\\admin1;127\\.0\\.0\\.1$", person.GetProperty("comment"));
                var sam = "EXAMPLE\\" + ("i" + lastName).ToLower();
                // Each audit line holds the account, the field's label, the old value and the new
                // value; the old value is empty here, hence the two tabs.
                Assert.Contains(sam + "\tDescription\t\tEdited here", LogFile());
                Assert.Contains(sam + "\tPhone\t\t+1 555 0177", LogFile());
                // The changed person gets a mail that contains the new value.
                Assert.Contains("Edited here", MailTo(("ivy." + lastName + "@example.test").ToLower()));
                Assert.Contains("UserUpdate\tuser\t" + dn, File.ReadAllText(Logs + "powershell.log"));

                Event(http, Info + "btnSaveAndClose", Info + "description$inputTextBox=Closed");
                Assert.Contains("RebindAndClose('update');", http.Html);
                Assert.Equal("Closed", Person(dn).GetProperty("description"));
                // The other person, whose window was opened in between, still has an empty
                // description and the same first name.
                Assert.Equal(("", "Ida"), (Person(otherDn).GetProperty("description"), Person(otherDn).GetProperty("givenName")));
            }
            finally
            {
                // The settings are restored before the users are deleted, so the application's own
                // settings are back even if a delete throws.
                File.WriteAllText(settings, original);
                Delete(dn);
                Delete(otherDn);
            }
        }

        [Fact]
        public void Update_SaveTheSeededContact_WritesTheDescriptionAndTheAuditStamp()
        {
            const string dn = "CN=Carl Contact,OU=People,DC=example,DC=test";
            try
            {
                var http = OpenUpdateWindow("Carl Contact");
                // The seeded contact is saved through the same information tab as users.
                Event(http, Info + "btnSave", Info + "description$inputTextBox=Partner since 2020");
                Assert.Contains("Your changes have been saved.", http.Html);
                var contact = Person(dn);
                Assert.Equal("Partner since 2020", contact.GetProperty("description"));
                Assert.Matches("^\\d{14};EXAMPLE\\\\admin1;127\\.0\\.0\\.1$", contact.GetProperty("comment"));
            }
            finally
            {
                // Clears both attributes, leaving the seeded contact with an empty description and
                // comment as before.
                Person(dn).SetProperty("description", "");
                Person(dn).SetProperty("comment", "");
            }
        }

        [Fact]
        public void Update_DependentFields_SubsetsAddressSetsPhoneFormatAssistantPhoneAndLookups()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Dan", lastName);
            try
            {
                var http = OpenUpdateWindow("Dan " + lastName);
                Assert.Contains("Sales Manager", Options(http.Html, "title_inputComboBox_Select"));

                // the titles follow the department
                Event(http, Info + "department$inputComboBox", Info + "department$inputComboBox=" + Options(http.Html, "department_inputComboBox_Select").IndexOf("IT"));
                // Choosing IT narrows the titles to that department's list.
                Assert.Equal(new[] { "", "IT Manager", "Systems Engineer", "Directory Administrator" }, Options(http.Html, "title_inputComboBox_Select"));

                // the city fills the address and the country, whose phone format then applies
                Event(http, Info + "city$inputComboBox", Info + "city$inputComboBox=" + Options(http.Html, "city_inputComboBox_Select").IndexOf("London"));
                Assert.Equal("1 Canada Square", Value(http.Html, "streetaddress_inputTextBox"));
                Assert.Equal("E14 5AB", Value(http.Html, "postalcode_inputTextBox"));
                Assert.Contains(">+44 20 7946 0958<", http.Html);
                Event(http, Info + "btnSave", Info + "telephonenumber$inputTextBox=+1 555 0178");
                // A number in the other country's style fails the London format check, and nothing
                // is saved.
                Assert.Contains("Phone is not in the expected format: +44 20 7946 0958", Summary(http.Html, "validationSummary"));
                // Switching to Boston replaces both the address and the phone example.
                Event(http, Info + "city$inputComboBox", Info + "city$inputComboBox=" + Options(http.Html, "city_inputComboBox_Select").IndexOf("Boston"));
                Assert.Equal("1 Federal Street", Value(http.Html, "streetaddress_inputTextBox"));
                Assert.Contains(">+1 555 0100 or +1 555 555 0100<", http.Html);

                // suggestions while typing a name; the assistant brings their phone
                Event(http, Info + "assistant$inputComboBox", Info + "assistant$inputComboBox=Dav");
                Assert.Equal(new[] { "", "David Green" }, Options(http.Html, "assistant_inputComboBox_List"));
                Event(http, Info + "assistant$inputComboBox", Info + "assistant$inputComboBox$s=0");
                Assert.Equal("+1 555 0201", Value(http.Html, "assistantphone_inputTextBox"));
                Event(http, Info + "manager$inputComboBox", Info + "manager$inputComboBox=Emm");
                Assert.Equal(new[] { "", "Emma Brown" }, Options(http.Html, "manager_inputComboBox_List"));

                // One save posts the manager suggestion choice, a number in the Boston format and
                // a title from the IT list.
                Event(http, Info + "btnSave", Info + "manager$inputComboBox$s=0", Info + "telephonenumber$inputTextBox=+1 555 0178",
                    Info + "title$inputComboBox=" + Options(http.Html, "title_inputComboBox_Select").IndexOf("Systems Engineer"));
                Assert.Contains("Your changes have been saved.", http.Html);
                var person = Person(dn);
                // The city brings the country's two-letter code, its name and its numeric code
                // with it.
                Assert.Equal(("IT", "Systems Engineer", "Boston", "US", "United States", "840"),
                    (person.GetProperty("department"), person.GetProperty("title"), person.GetProperty("l"), person.GetProperty("c"), person.GetProperty("co"), person.GetProperty("countryCode")));
                // The assistant is stored as a DN, with the name and the phone copied into their
                // own attributes.
                Assert.Equal("CN=David Green,OU=Staff,DC=example,DC=test", person.GetProperty("assistant"));
                Assert.Equal("David Green", person.GetProperty("msExchAssistantName"));
                Assert.Equal("+1 555 0201", person.GetProperty("otherTelephone"));
                Assert.Equal("CN=Emma Brown,OU=Staff,DC=example,DC=test", person.GetProperty("manager"));
            }
            finally
            {
                Delete(dn);
            }
        }

        [Fact]
        public void Photo_UploadCropSave_PushesToM365_ThenRemove()
        {
            // A seeded user, as Microsoft 365 (the stand-in) knows only those; the test ends
            // with the photo removed, as the seed has it.
            var dn = "CN=Frank Black,OU=Staff,DC=example,DC=test";
            // The file is deleted first, so the comparison below proves that this run wrote it.
            var pushed = "/var/lib/zennotec/m365/fblack@example.test.jpg";
            File.Delete(pushed);
            try
            {
                var http = OpenUpdateWindow("Frank Black");
                Assert.Contains("src=\"Images/noPhoto.jpg\"", http.Html);
                // The crop box X, Y, W and H is given in pixels of the 200 x 160 picture. The
                // modal closes, and the preview is a saved file with a numeric suffix.
                http.Upload(Info + "photoUpload", "photo.png", Picture(), Info + "btnSetPhoto=Set photo", Info + "X=20", Info + "Y=10", Info + "W=100", Info + "H=100");
                Assert.Contains("ClosePhotoUploadModal();", http.Html);
                Assert.Matches("imgPhoto\" src=\"Photos/fblack_\\d+\\.jpg\"", http.Html);
                Chattr("+i", Path.Combine(Http.Root, "002_ZennotecDirectoryManager/src/Photos/M365/fblack.jpg"));  // read-only to the app
                // Saving writes the cropped photo to the directory and pushes a copy to the folder
                // checked below.
                Event(http, Info + "btnSave");
                Assert.Contains("Your changes have been saved.", http.Html);
                var photo = (byte[])Person(dn).GetPropertyObj("thumbnailPhoto");
                using (var picture = System.Drawing.Image.FromStream(new MemoryStream(photo)))
                {
                    Assert.Equal((100, 100), (picture.Width, picture.Height));  // the crop box
                }
                // After the save, the photo is shown inline as a data URI rather than as the
                // uploaded file.
                Assert.Contains("imgPhoto\" src=\"data:image/", http.Html);
                // the Microsoft 365 copy, at the size the settings give it
                Assert.Equal(File.ReadAllBytes(Path.Combine(Http.Root, "002_ZennotecDirectoryManager/src/Photos/M365/fblack.jpg")), File.ReadAllBytes(pushed));

                // Remove only changes the form; the attribute is cleared by the save that follows.
                Event(http, Info + "photo$btnRemove");
                Assert.Contains("src=\"Images/noPhoto.jpg\"", http.Html);
                Event(http, Info + "btnSave");
                Assert.Null(Person(dn).GetPropertyObj("thumbnailPhoto"));
            }
            finally
            {
                // The immutable flag is cleared first so that later runs can write the file again.
                // The attribute is then emptied, as in the seed.
                Chattr("-i", Path.Combine(Http.Root, "002_ZennotecDirectoryManager/src/Photos/M365/fblack.jpg"));
                Person(dn).SetProperty("thumbnailPhoto", "");
            }
        }

        [Fact]
        public void Delete_SoftDeletesAUser_AndHardDeletesAContact()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Del", lastName);
            // Soft deletion moves the user into OU=Disabled Users and keeps the CN.
            var movedDn = dn.Replace("OU=People", "OU=Disabled Users");
            var contactDn = "CN=Cy " + lastName + ",OU=People,DC=example,DC=test";
            // The advanced mode settings file, where soft deletion is switched off later in this
            // test; it is restored in finally.
            var settings = Path.Combine(Http.Root, "002_ZennotecDirectoryManager/src/AdvancedMode/Settings/AdvancedModeSettings.xml");
            var original = File.ReadAllText(settings);
            try
            {
                var http = OpenUpdateWindow("Del " + lastName);
                // The confirm button is posted both as the event target and as a field.
                Event(http, Info + "btnConfirmDeletion", Info + "btnConfirmDeletion=Delete");
                Assert.Contains("RebindAndClose('delete');", http.Html);
                // The old DN is gone after the move. The moved account is disabled, hidden from
                // address lists, removed from its groups and stamped.
                Assert.False(Person(dn).ValidUser);
                var user = new ADUser(App, Domain, movedDn, IdentityType.DistinguishedName);
                Assert.False(user.AccountEnabled);
                Assert.Equal("True", user.GetProperty("msExchHideFromAddressLists"));
                Assert.DoesNotContain("Sales Team", user.MemberOf);
                Assert.StartsWith("Deleted on ", user.GetProperty("info"));
                Assert.EndsWith(" by EXAMPLE\\admin1", user.GetProperty("info"));
                Assert.Equal("Deleted account", user.GetProperty("description"));
                // The comparison is lowercased because the account name's case may differ from the
                // log's.
                Assert.Contains(("EXAMPLE\\d" + lastName + "\tDelete").ToLower(), LogFile().ToLower());
                Assert.Contains("UserDeletion\tuser\t" + dn, File.ReadAllText(Logs + "powershell.log"));
                Assert.Contains("Del " + lastName, MailTo("helpdesk@example.test"));

                // With soft deletion off, a contact is deleted from the directory.
                var creation = OpenCreationWindow(1);
                Event(creation, "btnGeneralFields", "givenname$inputTextBox=Cy", "sn$inputTextBox=" + lastName);
                Event(creation, "btnGeneratedFields");
                Event(creation, "btnCreate");
                // Soft deletion is switched off in the file after the contact exists, and the
                // window opened next works under the new setting.
                File.WriteAllText(settings, original.Replace("<softDeletion enabled=\"true\"", "<softDeletion enabled=\"false\""));
                http = OpenUpdateWindow("Cy " + lastName);
                Event(http, Info + "btnConfirmDeletion", Info + "btnConfirmDeletion=Delete");
                Assert.Contains("RebindAndClose('delete');", http.Html);
                Assert.False(Person(contactDn).ValidUser);
                // The contact is found neither at its DN nor in the disabled OU, so it was removed
                // rather than moved.
                Assert.False(Person(contactDn.Replace("OU=People", "OU=Disabled Users")).ValidUser);
            }
            finally
            {
                // Cleanup covers every place an object could be: the original DN, the moved DN and
                // the contact.
                File.WriteAllText(settings, original);
                Delete(dn);
                Delete(movedDn);
                Delete(contactDn);
            }
        }

        [Fact]
        public void Password_ResetWithMustChange_AndAGeneratedOne_APolicyBreakingOneIsRefused()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Pam", lastName);
            var sam = ("p" + lastName).ToLower();
            var field = Password + "passwordField$";
            try
            {
                var http = OpenUpdateWindow("Pam " + lastName);
                // "abcdefg" is refused by the password policy.
                Event(http, Password + "btnSave", field + "txtPassword=abcdefg", field + "txtConfirmPassword=abcdefg");
                Assert.Contains("The password does not meet the password policy.", Summary(http.Html, "passwordResetValidation"));

                var before = new ADUser(App, Domain, dn, IdentityType.DistinguishedName).LastPasswordSet;
                // The must-change option is not posted here, and pwdLastSet "0" shows that it
                // remains on.
                Event(http, Password + "btnSave", field + "txtPassword=Reset-456x", field + "txtConfirmPassword=Reset-456x");
                Assert.Contains("The password has been reset.", http.Html);
                Assert.Equal("0", new ADUser(App, Domain, dn, IdentityType.DistinguishedName).GetProperty("pwdLastSet"));
                Assert.Contains("EXAMPLE\\" + sam + "\tNew password", LogFile());
                Assert.Contains("reset your password", MailTo(("pam." + lastName + "@example.test").ToLower()));
                Event(http, Password + "confirmationTimer");
                Assert.DoesNotContain("The password has been reset.", http.Html);

                // Generate fills the password field, and that value is read back to sign in with
                // later.
                Event(http, field + "btnGeneratePassword", field + "btnGeneratePassword=Generate password");
                var generated = Value(http.Html, "passwordField_txtPassword");
                Assert.True(generated.Length >= 7);
                // Posting the checkbox empty turns must-change off, so the generated password
                // authenticates without the must-change error.
                Event(http, Password + "btnSaveAndClose", field + "cbRequireChangePassword=");
                Assert.Contains("CloseRadWindow();", http.Html);
                Assert.True(new ADHelper(App, Domain).IsAuthenticated("EXAMPLE\\" + sam, generated, out var error));
            }
            finally
            {
                Delete(dn);
            }
        }

        [Fact]
        public void VerifyIdentity_ByAuthenticatorCodeAndBySecurityQuestionsEnrolledIn005_WrongAnswersRefused_ThenRemoveTheQuestions()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Vic", lastName);
            try
            {
                // What Directory Update (005) writes when the user sets up verification.
                var answers = new Dictionary<string, string> { { "What was the name of your first pet?", "Rex" }, { "In what city were you born?", "Boston" }, { "What is your favorite book?", "Dune" } };
                // The stored form is "question=hash" pairs joined by ";". Each answer is hashed
                // upper-cased, so the lower-cased answers posted below must still pass.
                var questions = string.Join(";", answers.Select(a => a.Key + "=" + Utility.GetHashedValue(a.Value.ToUpper(), SecurityQuestionKey, true)));
                var secret = new TwoFactorAuthentication().GetAuthenticatorSecretKey("vic", "Example", out _);
                var person = Person(dn);
                // Attribute 14 holds the encrypted questions and attribute 15 the authenticator
                // secret.
                person.SetProperty("msDS-cloudExtensionAttribute14", Utility.GetEncryptedString(questions, SecurityQuestionKey));
                person.SetProperty("msDS-cloudExtensionAttribute15", secret);

                var http = OpenUpdateWindow("Vic " + lastName);
                Assert.Contains("Choose how to verify the caller:", http.Html);
                // Choosing the authenticator option; a wrong code and then the current one are
                // checked.
                Event(http, Verification + "btnNext", "verificationOption=rbAuthenticator");
                Event(http, Verification + "btnVerifyCode", Verification + "txtVerificationCode=000000");
                Assert.Contains("The code is not valid.", Summary(http.Html, "authenticatorValidation"));
                // Totp computes the current code from the Base32 secret.
                Event(http, Verification + "btnVerifyCode", Verification + "txtVerificationCode=" + new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());
                Assert.Contains("The code is valid: the caller's identity is verified.", Summary(http.Html, "authenticatorValidation"));

                // Cancel goes back to the choice of method.
                Event(http, Verification + "btnCancel");
                Event(http, Verification + "btnNext", "verificationOption=rbSecurityQuestions");
                // Maps each answer box's postback name to its question's text, so that the right
                // answer can be posted for each box whatever order the questions come in.
                var asked = Regex.Matches(http.Html, "securityQuestion(\\d+)_lblQuestion\">([^<]*)<").Cast<Match>()
                    .ToDictionary(m => Verification + "securityQuestion" + m.Groups[1].Value + "$txtAnswer", m => HttpUtility.HtmlDecode(m.Groups[2].Value));
                Assert.Equal(3, asked.Count);
                Event(http, Verification + "btnVerifyAnswers", asked.Select(q => q.Key + "=wrong").ToArray());
                Assert.Contains("One or more answers are not correct.", Summary(http.Html, "securityQuestionsValidation"));
                Event(http, Verification + "btnVerifyAnswers", asked.Select(q => q.Key + "=" + answers[q.Value].ToLower()).ToArray());
                Assert.Contains("The answers are correct: the caller's identity is verified.", Summary(http.Html, "securityQuestionsValidation"));

                // OK removes the questions: the attribute is emptied and the removal is logged,
                // while the authenticator stays set up.
                Event(http, Verification + "btnOK", Verification + "btnOK=OK");
                Assert.Equal("", Person(dn).GetProperty("msDS-cloudExtensionAttribute14"));
                Assert.Contains("\tRemove security questions", LogFile());
                Assert.Contains("Enter the caller's verification code", http.Html);  // the authenticator is still set up

                // after three wrong codes even the right one is refused for the lockout duration
                for (int i = 0; i < 3; i++)
                {
                    Event(http, Verification + "btnVerifyCode", Verification + "txtVerificationCode=000000");
                }
                Event(http, Verification + "btnVerifyCode", Verification + "txtVerificationCode=" + new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());
                Assert.Contains("The maximum number of attempts has been reached. Try again later.", Summary(http.Html, "authenticatorValidation"));
                Assert.DoesNotContain("The code is valid", http.Html);
            }
            finally
            {
                Delete(dn);
            }
        }

        [Fact]
        public void AccountManagement_UnlockDisableEnableSetAndClearTheExpiry_WithTheAccountInformation()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Ann", lastName);
            var sam = ("a" + lastName).ToLower();
            try
            {
                var helper = new ADHelper(App, Domain);
                // Three failed sign-ins happen before the window opens, so the window shows the
                // locked state.
                for (int i = 0; i < 3; i++)
                {
                    helper.IsAuthenticated("EXAMPLE\\" + sam, "wrong", out _);
                }
                var http = OpenUpdateWindow("Ann " + lastName);
                Assert.Matches("lblAccountLockoutStatus\">Locked until [^<]+<", http.Html);
                // The account information lists the DN and the current groups, each followed by a
                // line break.
                Assert.Contains("<td>Distinguished name</td><td>" + dn + "</td>", http.Html);
                Assert.Contains("<td>Member of</td><td>Sales Team<br /></td>", http.Html);

                // Unlocking and disabling are sent in one save.
                Event(http, Account + "btnSave", Account + "cbUnlockAccount=on", Account + "accountStatus=rbAccountDisabled");
                Assert.Contains("The account has been updated.", http.Html);
                Assert.Contains("Rebind('update');", http.Html);
                var user = new ADUser(App, Domain, dn, IdentityType.DistinguishedName);
                Assert.False(user.IsAccountLockedOut(out _));
                Assert.False(user.AccountEnabled);
                // The audit line holds the field's label, then the old value and then the new
                // value.
                Assert.Contains("EXAMPLE\\" + sam + "\tAccount status\tEnabled\tDisabled", LogFile());
                Assert.Contains("Disabled", MailTo(("ann." + lastName + "@example.test").ToLower()));

                // The expiration date option is chosen first, before the picked date is saved.
                Event(http, Account + "rbExpirationDate", Account + "accountExpires=rbExpirationDate");
                Event(http, Account + "btnSave", Account + "accountStatus=rbAccountEnabled", Account + "expirationDatePicker=2031-03-31");
                user = new ADUser(App, Domain, dn, IdentityType.DistinguishedName);
                Assert.True(user.AccountEnabled);
                // The stored expiry is the end of the picked day, so its local date is the day
                // after.
                Assert.Equal(new DateTime(2031, 4, 1), user.AccountExpirationDate.Value.ToLocalTime().Date);  // the end of the 31st

                // Choosing never-expires and saving clears the expiry, so AccountExpirationDate is
                // null.
                Event(http, Account + "rbNeverExpires", Account + "accountExpires=rbNeverExpires");
                Event(http, Account + "btnSaveAndClose");
                Assert.Contains("RebindAndClose('update');", http.Html);
                Assert.Null(new ADUser(App, Domain, dn, IdentityType.DistinguishedName).AccountExpirationDate);
            }
            finally
            {
                Delete(dn);
            }
        }

        [Fact]
        public void GroupManagement_AddAndRemove_OnlyTheGroupsOffered()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Gus", lastName);
            try
            {
                var http = OpenUpdateWindow("Gus " + lastName);
                // the search base's groups minus the excluded Directory Admins and the current ones
                Assert.Equal(new[] { "All Staff News", "IT Team" }, Options(http.Html, "rlbAvailableGroups_List"));
                Assert.Equal(new[] { "Sales Team" }, Options(http.Html, "rlbCurrentGroups_List"));

                // Each post sends the list's selected index with a move button. Index 0 of the
                // available list moves right into the current groups, and then index 0 of the
                // current list, the template's group, moves back left.
                http.Post(Groups + "rlbAvailableGroups=0", Groups + "rlbAvailableGroups$ToRight=Add >");
                http.Post(Groups + "rlbCurrentGroups=0", Groups + "rlbAvailableGroups$ToLeft=< Remove");
                Assert.Equal(new[] { "All Staff News" }, Options(http.Html, "rlbCurrentGroups_List"));
                Event(http, Groups + "btnSave");
                Assert.Contains("The group membership has been saved.", http.Html);
                var memberOf = new ADUser(App, Domain, dn, IdentityType.DistinguishedName).MemberOf;
                Assert.Contains("All Staff News", memberOf);
                Assert.DoesNotContain("Sales Team", memberOf);
                // The audit log and the person's mail both record the membership change.
                Assert.Contains("Group Management", LogFile());
                Assert.Contains("All Staff News", MailTo(("gus." + lastName + "@example.test").ToLower()));
                Event(http, Groups + "confirmationTimer");
                Assert.DoesNotContain("The group membership has been saved.", http.Html);

                // a second save in the same window starts from what the first one saved
                http.Post(Groups + "rlbCurrentGroups=0", Groups + "rlbAvailableGroups$ToLeft=< Remove");
                Event(http, Groups + "btnSave");
                Assert.DoesNotContain("All Staff News", new ADUser(App, Domain, dn, IdentityType.DistinguishedName).MemberOf);
                // The newest mail covers only the second save's change, so the group removed by
                // the first save is not in it.
                Assert.DoesNotContain("Sales Team", MailTo(("gus." + lastName + "@example.test").ToLower()));

                Event(http, Groups + "btnSaveAndClose");
                Assert.Contains("CloseRadWindow();", http.Html);
            }
            finally
            {
                Delete(dn);
            }
        }

        [Fact]
        public void TimedConfirmations_HideOnTheTimersTick()
        {
            var lastName = NewLastName();
            var dn = CreateUser("Tim", lastName);
            try
            {
                var http = OpenUpdateWindow("Tim " + lastName);
                Event(http, Info + "btnSave", Info + "description$inputTextBox=Timed");
                Assert.Contains("Your changes have been saved.", http.Html);
                // After the save, the confirmation timer is enabled with a 3000 millisecond
                // interval.
                Assert.Contains("\"enabled\":true,\"interval\":3000,\"uniqueID\":\"ctl00$userInfoHolder$confirmationTimer\"", http.Html);
                Event(http, Info + "confirmationTimer");
                Assert.DoesNotContain("Your changes have been saved.", http.Html);

                // An account save with nothing changed still shows its confirmation, which that
                // tab's own timer hides.
                Event(http, Account + "btnSave");
                Assert.Contains("The account has been updated.", http.Html);
                Event(http, Account + "confirmationTimer");
                Assert.DoesNotContain("The account has been updated.", http.Html);
            }
            finally
            {
                Delete(dn);
            }
        }
    }
}
