/*
 * Drives the Directory Manager's main page as a browser would, through the Http helper. Each test
 * signs in, posts postback events to the search box, the grid, the toolbar or the Ajax manager,
 * and checks the HTML that comes back. Small parsers turn that HTML into the names on the grid's
 * page, the error label's text, or the decrypted query that a window-opening script was given. A
 * few tests change a seeded object's attribute directly in the directory, check that the page
 * shows the change, and write the seed value back in a finally block so that later tests see the
 * seeded data.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Directory Manager (app 002) over HTTP at http://127.0.0.1:8002, against the seeded domain.
    // admin1 is in "Directory Admins" (every tab and advanced mode), ebrown in "IT Team" (user
    // information and password tabs only), jdoe in neither.
    public class DirectoryManagerTests
    {
        /// <summary>
        /// Prefix of the search box's postback names. A control's name is appended to it, as in Box
        /// + "ddlSearchValue", both for event targets and for posted fields.
        /// </summary>
        private const string Box = "ctl00$contentPlaceHolder$searchBox$";
        /// <summary>
        /// The grid's postback name. Events go to it with arguments such as "Page:1", "Sort:3" or
        /// "RowClick:0", and its column filter fields sit below it as "$f$fv7".
        /// </summary>
        private const string Grid = "ctl00$contentPlaceHolder$userGrid";
        /// <summary>
        /// Target of the "edit", "add" and "update" arguments, which open the update window, open
        /// the creation window and rebind the grid.
        /// </summary>
        private const string Ajax = "ctl00$AjaxManager";
        /// <summary>
        /// This must be the key the page encrypts window query strings with; with any other key,
        /// WindowQuery cannot read them.
        /// </summary>
        private const string QueryStringKey = "QUERY_STRING_KEY_PLACEHOLDER";  // Default.aspx.cs _qsKey

        /// <summary>
        /// All seeded accounts share the default password, so only the wrong-password test passes
        /// one.
        /// </summary>
        private static Http LogIn(string user, string password = "Passw0rd!")
        {
            return Http.LogIn(8002, user, password);
        }

        /// <summary>
        /// Each field is a "name=value" pair posted with the event. The returned page HTML is also
        /// what http.Html holds afterwards, so a test may use either.
        /// </summary>
        private static string Event(Http http, string target, string argument = "", params string[] fields)
        {
            return http.Event(target, argument, fields);
        }



        // The people of the grid's current page, in order: the hidden userId cell of each row.
        private static List<string> Rows(string html)
        {
            // Each match starts at a row's RowClick handler, skips the row's first two cells and
            // captures the hidden one. That value is decoded, cut at its first comma and stripped
            // of its first three characters, so "CN=Some Name,OU=People,DC=example,DC=test"
            // becomes "Some Name". Lazy single-line matching keeps each capture inside its own row
            // even across line breaks.
            return Regex.Matches(html, "RowClick:\\d+&#39;\\)[^>]*>.*?<td[^>]*>.*?</td><td[^>]*>.*?</td><td style=\"display:none;\">([^<]*)</td>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value).Split(',')[0].Substring(3)).ToList();
        }

        private static string Error(string html)
        {
            // The result is null when the label is not rendered at all, which the tests read as no
            // error; a rendered but empty label gives "" instead.
            var match = Regex.Match(html, "id=\"ctl00_contentPlaceHolder_lblErrorMessage\">(.*?)</span>", RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        // The encrypted query string a window script was given, decrypted into its pairs.
        private static Dictionary<string, string> WindowQuery(string html, string function)
        {
            // Takes the first single-quoted argument passed to the named script function. An empty
            // result means the call was not rendered, and the assertion stops the test there
            // instead of decrypting nothing.
            var encrypted = Regex.Match(html, function + "\\('([^']*)'\\)").Groups[1].Value;
            Assert.NotEqual("", encrypted);
            // The plain text is "key=value&key=value", and each value is URL-decoded. Every key
            // must appear once, because ToDictionary throws on a repeated key.
            return Utility.GetDecryptedString(encrypted, QueryStringKey).Split('&')
                .ToDictionary(pair => pair.Split('=')[0], pair => HttpUtility.UrlDecode(pair.Split('=')[1]));
        }

        /// <summary>
        /// The sign-in must accept both the account name and its UPN form, and both must land on
        /// the same greeting page.
        /// </summary>
        [Fact]
        public void SignIn_AdministratorBySamAccountNameAndByUpn_OpensTheManager()
        {
            foreach (var user in new[] { "admin1", "admin1@example.test" })
            {
                var http = LogIn(user);
                Assert.EndsWith("/Default.aspx", http.Url);
                Assert.Contains("Welcome, Ada Admin", http.Html);
                // The evaluation banner must show a day count, whatever its value.
                Assert.Matches("Evaluation Version [^<]*<br />\\d+ day\\(s\\) remaining", http.Html);
                Assert.Null(Error(http.Html));
            }
        }

        [Fact]
        public void SignIn_OutsideTheAuthorizedGroupsOrWithAWrongPassword_IsRefused()
        {
            // A valid account that belongs to neither authorized group is sent back to the login
            // page with its own message, distinct from the wrong-password one.
            var http = LogIn("jdoe");
            Assert.Contains("/Login.aspx", http.Url);
            Assert.Contains("You are not authorized to use the Directory Manager.", http.Html);

            http = LogIn("admin1", "wrong");
            Assert.Contains("/Login.aspx", http.Url);
            Assert.Contains("The user name or password is incorrect.", http.Html);

            // The session left by the failed sign-in is not signed in, so the protected page
            // redirects it to the login page with a return address.
            http.Get("Default.aspx");
            Assert.Contains("/Login.aspx?ReturnUrl=", http.Url);
        }

        [Fact]
        public void SignOut_ByTheButtonAndByTheIdleTimer()
        {
            var http = LogIn("admin1");
            // The logoff timer's settings carry its interval in milliseconds. The button and the
            // timer must each end at the login page and leave Default.aspx unreachable afterwards.
            Assert.Contains("\"interval\":1200000,\"uniqueID\":\"ctl00$logOffTimer\"", http.Html);  // 20 minutes
            Event(http, "ctl00$btnLogOff");
            Assert.EndsWith("/Login.aspx", http.Url);
            http.Get("Default.aspx");
            Assert.Contains("/Login.aspx?ReturnUrl=", http.Url);

            http = LogIn("admin1");
            // Posting the timer's own postback does what its tick would do in a browser, without
            // waiting out the interval.
            Event(http, "ctl00$logOffTimer");
            Assert.EndsWith("/Login.aspx", http.Url);
            http.Get("Default.aspx");
            Assert.Contains("/Login.aspx?ReturnUrl=", http.Url);
        }

        [Fact]
        public void Open_GreetsByFullName_AndShowsWhatTheGroupsPermit()
        {
            var admin = LogIn("admin1");
            Assert.Contains("Welcome, Ada Admin", admin.Html);
            // The toolbar's add button is rendered for the Directory Admins account and not for
            // the IT Team account.
            Assert.Contains("gridToolbar_btnAdd", admin.Html);

            var manager = LogIn("ebrown");
            Assert.Contains("Welcome, Emma Brown", manager.Html);
            Assert.DoesNotContain("gridToolbar_btnAdd", manager.Html);
        }

        [Fact]
        public void Search_ByAFieldByAllByOuByAccountStatusAndByObjectType()
        {
            var http = LogIn("admin1");
            // Field selectors have the form "attribute|control kind": COMBO_BOX, TEXT_BOX or
            // Lookup, and "all|all" searches every field. The expected lists are in name order,
            // the grid's default sort.
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Carol White", "Dora Disabled", "John Doe" },
                Rows(http.Search("department|COMBO_BOX", "Sales")));
            Assert.Equal(new[] { "Emma Brown" }, Rows(http.Search("all|all", "Brown")));
            // Pick chooses a lookup value instead of typing one: here an OU, an account status and
            // an object type.
            Assert.Equal(new[] { "Ada Admin", "David Green", "Emma Brown", "Frank Black" }, Rows(http.Pick("searchByOu|Lookup", "OU=Staff")));
            Assert.Equal(new[] { "Dora Disabled" }, Rows(http.Pick("accountstatus|Lookup", "disabled")));
            // This relies on the step before: the account-status field is still chosen, so
            // changing ddlSearchValue alone runs the search again with the other status.
            Assert.DoesNotContain("Dora Disabled", Rows(Event(http, Box + "ddlSearchValue", "", Box + "ddlSearchValue=enabled")));
            Assert.Equal(new[] { "Carl Contact" }, Rows(http.Pick("objecttype|Lookup", "contact")));
            Assert.Null(Error(http.Html));
        }

        [Fact]
        public void NameSuggestions_WhileTypingAManager_ThenItsPeople()
        {
            var http = LogIn("admin1");
            // The field is switched to the manager lookup first. Typing "Jo" then fills the combo
            // with suggestions whose option values are indexes, and posting "$s=0" chooses the
            // first one, which lists the people who have that manager.
            Event(http, Box + "ddlSearchField", "", Box + "ddlSearchField=manager|Lookup");
            Event(http, Box + "cbSearchValue", "", Box + "cbSearchValue=Jo");
            Assert.Contains("<option value=\"0\">John Doe</option>", http.Html);
            Event(http, Box + "cbSearchValue$s", "", Box + "cbSearchValue$s=0");
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Carol White" }, Rows(http.Html));
        }

        [Fact]
        public void Clear_ShowsTheWholeListAgain()
        {
            var http = LogIn("admin1");
            // Captured before any search, as the reference that the cleared grid must equal.
            var all = Rows(http.Html);
            Assert.Equal(new[] { "Emma Brown" }, Rows(http.Search("sn|TEXT_BOX", "Brown")));
            // Clear is posted as a plain button field rather than as an event target.
            http.Post(Box + "btnClear=Clear");
            Assert.Equal(all, Rows(http.Html));
            Assert.DoesNotContain("value=\"Brown\"", http.Html);
            // Clear resets the column filters too; typing into one filters again.
            Assert.Equal(new[] { "Ada Admin", "David Green", "Emma Brown" }, Rows(Event(http, Grid + "$f$fv7", "", Grid + "$f$fv7=IT")));
        }

        [Fact]
        public void Grid_PagesSortsAndFiltersByColumn()
        {
            var http = LogIn("admin1");  // 5 a page, sorted by name
            Assert.Equal(new[] { "Ada Admin", "Alice Smith", "Bob Jones", "Carl Contact", "Carol White" }, Rows(http.Html));
            // "Page:1" is the second page, since page indexes start at 0.
            Assert.Equal(new[] { "David Green", "Dora Disabled", "Emma Brown", "Frank Black", "John Doe" }, Rows(Event(http, Grid, "Page:1")));
            Event(http, Grid, "Page:0");
            // The test goes back to the first page first, so the sorted result is read from page
            // one. The expected rows are the name order reversed and begin with an entry that
            // neither earlier page showed, so the list holds more than ten rows.
            Assert.Equal(new[] { "Larry Locked", "John Doe", "Frank Black", "Emma Brown", "Dora Disabled" }, Rows(Event(http, Grid, "Sort:3")));
            // Typing IT into the column filter fv7 narrows the list to the three matching rows.
            Assert.Equal(new[] { "Ada Admin", "David Green", "Emma Brown" }, Rows(Event(http, Grid + "$f$fv7", "", Grid + "$f$fv7=IT")));
        }

        [Fact]
        public void ExpandRow_ShowsThePersonsDetailsWithThePhoto()
        {
            var http = LogIn("admin1");
            http.Search("sn|TEXT_BOX", "Doe");  // the first row opens by itself
            Event(http, Grid, "RowClick:0");    // closes
            Assert.DoesNotContain("imgPhoto", http.Html);
            Event(http, Grid, "RowClick:0");
            // The photo is inlined as a base64 JPEG data URI rather than linked to a file.
            Assert.Matches("<img id=\"[^\"]*imgPhoto[^\"]*\" src=\"data:image/jpeg;base64,", http.Html);
            Assert.Matches("lblDisplayName[^\"]*\" style=\"font-weight:bold;\">John Doe</span>", http.Html);
            Assert.Contains("Sales Manager", http.Html);
            Assert.Null(Error(http.Html));

            // a value holding markup shows as text
            Http.Configure(Utility.Application.DirectoryManager);
            var doe = new ADPerson(Utility.Application.DirectoryManager, "example.test", "CN=John Doe,OU=People,DC=example,DC=test", IdentityType.DistinguishedName);
            try
            {
                // The value is written straight to the directory. Collapsing and expanding the row
                // then makes the page read it again, and the assertion expects the angle brackets
                // HTML-encoded.
                doe.SetProperty("physicalDeliveryOfficeName", "a <b> c");
                Event(http, Grid, "RowClick:0");    // closes
                Event(http, Grid, "RowClick:0");
                Assert.Matches("lblphysicaldeliveryofficename[^\"]*\">a &lt;b&gt; c</span>", http.Html);
            }
            finally
            {
                // Puts the seeded office value back even when an assertion fails, because other
                // tests read the same person.
                doe.SetProperty("physicalDeliveryOfficeName", "New York 1.01");
            }
        }

        [Fact]
        public void Export_TheListToCsvAndExcel()
        {
            var http = LogIn("admin1");
            // The toolbar argument "3:1" asks for CSV and "3:0" for Excel. The response is the
            // file itself, so http.Html holds the file's text.
            Event(http, "ctl00$contentPlaceHolder$gridToolbar", "3:1");
            Assert.Equal("attachment; filename=\"DirectoryManager.csv\"", http.Response.Content.Headers.ContentDisposition.ToString());
            Assert.Contains("Name,First name,Last name,Title,Department,E-mail,Phone,Manager,Object type,Account status", http.Html);
            Assert.Contains("Alice Smith,Alice,Smith,Account Executive,Sales,asmith@example.test,+44 20 7946 0101,John Doe,user,enabled", http.Html);
            Assert.Contains("John Doe,", http.Html);  // every page
            Assert.DoesNotContain("<html", http.Html);  // the file alone

            // A new sign-in is needed because the page the browser now holds is the CSV file,
            // which has no form to post from.
            http = LogIn("admin1");
            Event(http, "ctl00$contentPlaceHolder$gridToolbar", "3:0");
            Assert.Equal("application/vnd.ms-excel", http.Response.Content.Headers.ContentType.MediaType);
            // The Excel export is HTML whose cells carry an mso-number-format that keeps the value
            // as text.
            Assert.Contains("<td style=\"mso-number-format:'\\@'\">asmith@example.test</td>", http.Html);
        }

        [Fact]
        public void UpdateWindow_GetsTheSelectedRowsDnAndTheGroupsPermissions()
        {
            var http = LogIn("admin1");
            // RowClick selects a row of the first page by index. The fourth row is a contact, so
            // the window query says "contact".
            Event(http, Grid, "RowClick:3");
            var query = WindowQuery(Event(http, Ajax, "edit"), "OpenUpdateWindow");
            Assert.Equal("CN=Carl Contact,OU=People,DC=example,DC=test", query["userId"]);
            Assert.Equal("contact", query["objectType"]);
            Assert.Equal("example.test", query["domainName"]);
            Assert.Equal("Ada Admin", query["loggedInUserName"]);
            // The permissions arrive as the strings "True" or "False".
            foreach (var permission in new[] { "advancedMode", "userInfo", "passwordMgmt", "identityVerification", "accountMgmt", "userDeletion", "groupMgmt" })
            {
                Assert.Equal("True", query[permission]);
            }

            http = LogIn("ebrown");
            Event(http, Grid, "RowClick:1");
            query = WindowQuery(Event(http, Ajax, "edit"), "OpenUpdateWindow");
            Assert.Equal("CN=Alice Smith,OU=People,DC=example,DC=test", query["userId"]);
            Assert.Equal("user", query["objectType"]);
            // The IT Team account gets only the user information and password tabs.
            Assert.Equal(("True", "True", "False", "False", "False", "False"),
                (query["userInfo"], query["passwordMgmt"], query["identityVerification"], query["accountMgmt"], query["userDeletion"], query["groupMgmt"]));
        }

        [Fact]
        public void UpdateWindow_AfterARowClickAnotherRowsExpand_OpensForTheExpandedOne()
        {
            var http = LogIn("admin1");
            Event(http, Grid, "RowClick:1");
            // A row click selects one row; expanding another row must move the selection there,
            // leaving exactly one selected row, and "edit" must then open the expanded row.
            Event(http, Grid, "ExpandCollapse:4");
            Assert.Single(Regex.Matches(http.Html, "rgSelectedRow"));
            var query = WindowQuery(Event(http, Ajax, "edit"), "OpenUpdateWindow");
            Assert.Equal("CN=Carol White,OU=People,DC=example,DC=test", query["userId"]);
        }

        [Fact]
        public void CreationWindow_OpensFromTheTemplateDialog()
        {
            var http = LogIn("admin1");
            // Template index 0 is preselected in cbTemplates. Posting it with "add" yields a
            // creation window query that names the template's file.
            Assert.Contains("<option value=\"0\" selected=\"selected\">Sales user</option>", http.Html);
            var query = WindowQuery(Event(http, Ajax, "add", "ctl00$contentPlaceHolder$cbTemplates=0"), "OpenUserCreationWindow");
            Assert.Equal("SalesUser.xml", query["template"]);
            Assert.Equal("Ada Admin", query["loggedInUserName"]);
            Assert.Equal("True", query["userDeletion"]);
        }

        [Fact]
        public void Rebind_AskedForByAChildWindow_ShowsTheDirectoryAsItIsNow()
        {
            var http = LogIn("admin1");
            Assert.Contains(">+1 555 0202<", http.Html);
            Http.Configure(Utility.Application.DirectoryManager);
            var admin = new ADPerson(Utility.Application.DirectoryManager, "example.test", "CN=Ada Admin,OU=Staff,DC=example,DC=test", IdentityType.DistinguishedName);
            try
            {
                // The phone is changed outside the page. The "update" argument, which a child
                // window sends, makes the grid read the directory again.
                admin.SetProperty("telephoneNumber", "+1 555 0299");
                Event(http, Ajax, "update");
                Assert.Contains(">+1 555 0299<", http.Html);
            }
            finally
            {
                // Restores the seeded phone so the first assertion holds on the next run.
                admin.SetProperty("telephoneNumber", "+1 555 0202");
            }
        }

        [Fact]
        public void Help_PopUpCarriesTheSettingsText()
        {
            var http = LogIn("admin1");
            // Help is shown and hidden by client script alone, so these checks can only read the
            // rendered markup and the settings text.
            Assert.Contains("onclick=\"ShowHelp(true); return false;\"", http.Html);
            Assert.Contains("<span id=\"ctl00_lblHelpTitle\">Directory Manager Help</span>", http.Html);
            Assert.Contains("Pick a field, type or choose a value and press Search.", http.Html);
            Assert.Contains("onclick=\"ShowHelp(false);\" type=\"button\">Close</button>", http.Html);
        }
    }
}
