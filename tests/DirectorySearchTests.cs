/*
 * Drives the directory search application as a logged-in user over HTTP and checks which seeded
 * people each action lists. Every test logs in through Http.LogIn and then posts grid, toolbar and
 * search-box events or fetches profile pages. It decides whether a person is listed by looking for
 * the DN text that each row carries. Paging, sorting and export tests open fresh sessions, so each
 * post starts from the freshly loaded list.
 */
using System;
using Xunit;

namespace Zennotec.Tests
{
    // Directory Search (app 004) over HTTP at http://127.0.0.1:8004, against the seeded domain.
    public class DirectorySearchTests
    {
        /// <summary>
        /// UniqueID prefixes of the search box's controls and the grid, joined with a control name
        /// to form posted field names and event targets.
        /// </summary>
        private const string Box = "ctl00$contentPlaceHolder$searchBox$";
        private const string Grid = "ctl00$contentPlaceHolder$userGrid";

        private static Http LogIn(string password = "Passw0rd!")
        {
            return Http.LogIn(8004, "jdoe", password);
        }

        private static string Event(Http http, string target, string argument = "", params string[] fields)
        {
            return http.Event(target, argument, fields);
        }



        /// <summary>
        /// The DN is URL-escaped because it contains commas and equals signs.
        /// </summary>
        private static string Profile(Http http, string dn)
        {
            return http.Get("UserInfo.aspx?domainName=example.test&userId=" + Uri.EscapeDataString(dn));
        }

        // A listed person's row holds the person's DN in a hidden cell.
        private static string Row(string name) => ">CN=" + name + ",OU=";

        private static void Listed(string html, params string[] names)
        {
            foreach (var name in names) Assert.Contains(Row(name), html);
        }

        private static void NotListed(string html, params string[] names)
        {
            foreach (var name in names) Assert.DoesNotContain(Row(name), html);
        }

        [Fact]
        public void LogIn_WrongPasswordShowsPageError_RightOneOpensTheList_LogOffEndsIt()
        {
            var http = LogIn("wrong");
            Assert.Contains("Login.aspx", http.Url);
            Assert.Contains("The user name or password is incorrect.", http.Html);

            http = LogIn();
            Assert.Contains("Default.aspx", http.Url);
            // After log off, a direct request for the list is sent back to the login page, so the
            // session is gone.
            Event(http, "ctl00$btnLogOff");
            Assert.Contains("Login.aspx", http.Url);
            http.Get("Default.aspx");
            Assert.Contains("Login.aspx", http.Url);
        }

        [Fact]
        public void Arrival_ShowsEvaluationDaysLeft_AndEveryoneSortedByName_PagedAndSortable()
        {
            var html = LogIn().Html;
            Assert.Matches(@"Evaluation Version [\d.]+<br />\d+ day\(s\) remaining", html);
            var names = new[] { "Ada Admin", "Alice Smith", "Bob Jones", "Carl Contact", "Carol White", "David Green", "Dora Disabled", "Emma Brown", "Frank Black", "John Doe" };
            // Each name's row must appear after the previous one, so the first page is sorted by
            // name; the name is the failure message.
            for (int i = 1; i < names.Length; i++)
            {
                Assert.True(html.IndexOf(Row(names[i - 1])) < html.IndexOf(Row(names[i])), names[i]);
            }
            // The service account does not appear in the list.
            Assert.DoesNotContain("svc-directory", html);
            NotListed(html, "Larry Locked");

            var http = LogIn();
            // Page:1 is the second page, since the locked account is absent from the first page
            // checked above and the first name is absent here.
            Listed(Event(http, Grid, "Page:1"), "Larry Locked");
            NotListed(http.Html, "Ada Admin");
            // Sorting a fresh session by that column puts the locked account ahead of the account
            // that was last on the first page.
            var sorted = Event(LogIn(), Grid, "Sort:6");
            Assert.True(sorted.IndexOf(Row("Larry Locked")) < sorted.IndexOf(Row("John Doe")));
        }

        [Fact]
        public void Url_PreFiltersTheList()
        {
            var http = LogIn();
            // A department value in the query string filters the list before any search is posted.
            var html = http.Get("Default.aspx?department=IT");
            Listed(html, "Emma Brown", "David Green", "Ada Admin");
            NotListed(html, "John Doe", "Frank Black");
        }

        [Fact]
        public void Search_OneField_AllFields_ThenClear()
        {
            var http = LogIn();
            // Search values are "attribute|control type"; "all|all" searches across every field.
            var html = http.Search("sn|TEXT_BOX", "Doe");
            Listed(html, "John Doe");
            NotListed(html, "Alice Smith");

            html = http.Search("all|all", "partner");
            Listed(html, "Carl Contact");
            NotListed(html, "John Doe");

            // Clear restores the unfiltered list.
            Listed(http.Post(Box + "btnClear=Clear"), "John Doe", "Emma Brown");
        }

        [Fact]
        public void Pick_ConfiguredValue_ObjectType_AccountStatus_Ou()
        {
            var http = LogIn();
            var html = http.Pick("department|COMBO_BOX", "IT");
            Listed(html, "Emma Brown", "David Green");
            NotListed(html, "John Doe", "Frank Black");

            html = http.Pick("objecttype|COMBO_BOX", "contact");
            Listed(html, "Carl Contact");
            NotListed(html, "John Doe");
            html = http.Pick("objecttype|COMBO_BOX", "user");
            Listed(html, "John Doe");
            NotListed(html, "Carl Contact");

            html = http.Pick("accountstatus|COMBO_BOX", "disabled");
            Listed(html, "Dora Disabled");
            NotListed(html, "John Doe");
            html = http.Pick("accountstatus|COMBO_BOX", "enabled");
            Listed(html, "John Doe");
            NotListed(html, "Dora Disabled");

            html = http.Pick("searchByOu|COMBO_BOX", "OU=Staff");
            Listed(html, "Emma Brown", "Frank Black");
            NotListed(html, "John Doe");
        }

        [Fact]
        public void Manager_TypeAheadThenPick_ListsTheReports()
        {
            var http = LogIn();
            // Switching the search field to the manager lookup posts back first so that the
            // type-ahead combo appears.
            Event(http, Box + "ddlSearchField", "", Box + "ddlSearchField=manager|Lookup");
            var combo = Box + "cbSearchValue";
            // Typing posts the text and returns matching options. Posting "$s=0" then selects the
            // option whose value is 0 and lists the people whose manager it is.
            var html = Event(http, combo, "", combo + "=John");
            Assert.Matches("<option value=\"0\"[^>]*>John Doe</option>", html);
            html = Event(http, combo, "", combo + "$s=0");
            Listed(html, "Alice Smith", "Bob Jones", "Carol White");
            NotListed(html, "John Doe", "David Green");
        }

        [Fact]
        public void Browse_Letter_And_FilterByColumn()
        {
            var http = LogIn();
            var html = Event(http, "ctl00$contentPlaceHolder$gridToolBar", "9");
            Listed(html, "John Doe");
            NotListed(html, "Alice Smith", "Emma Brown");
            // The toolbar event marks one item as checked, and Clear removes that mark again.
            Assert.Contains("rtbItem rtbChecked", html);
            Assert.DoesNotContain("rtbItem rtbChecked", http.Post(Box + "btnClear=Clear"));

            // Posting a value into the grid's filter box for column 6 filters on that column
            // alone.
            html = Event(LogIn(), Grid + "$f$fv6", "", Grid + "$f$fv6=Smith");
            Listed(html, "Alice Smith");
            NotListed(html, "John Doe");
        }

        [Fact]
        public void Row_ExpandsToDetailsWithPhoto()
        {
            var http = LogIn();
            // The expanded details carry the DN in a hidden input, the photo as an inline JPEG,
            // the direct reports as a comma-separated list and a mailto link.
            var html = Event(http, Grid, "RowClick:9");
            Assert.Contains("value=\"CN=John Doe,OU=People,DC=example,DC=test\"", html);
            Assert.Contains("src=\"data:image/jpeg;base64,", html);
            Assert.Contains("Alice Smith, Bob Jones, Carol White", html);
            Assert.Contains("href=\"mailto:jdoe@example.test\"", html);
        }

        [Fact]
        public void Profile_ShowsSections_Links_AndOrgChart()
        {
            var http = LogIn();
            var html = Profile(http, "CN=Alice Smith,OU=People,DC=example,DC=test");
            Assert.Matches(@"<title>\s*Alice Smith\s*</title>", html);
            Assert.Matches(@"<legend>\s*General\s*</legend>", html);
            Assert.Matches(@"<legend>\s*Contact\s*</legend>", html);
            Assert.Contains("href=\"mailto:asmith@example.test\"", html);
            Assert.Contains("OpenChildUserInfoWindow(&#39;example.test&#39;,&#39;CN%3DJohn%20Doe%2COU%3DPeople%2CDC%3Dexample%2CDC%3Dtest&#39;); return false;", html);
            // Newlines are removed so that '.' can span the markup: the chart shows the manager's
            // header and name before the highlighted person.
            Assert.Matches(@"rocHeader"">\s*Manager\s*</div>.*>John Doe</span>.*alert-primary.*>Alice Smith</span>", html.Replace("\n", ""));

            html = Profile(http, "CN=John Doe,OU=People,DC=example,DC=test");
            Assert.Contains(">Organizational Chart</a>", html);
            Assert.Matches(@"rocHeader"">\s*Direct Reports\s*</div>", html);
            foreach (var name in new[] { "Alice Smith", "Bob Jones", "Carol White" })
            {
                // The reports' links use a space after the comma, unlike the manager link above,
                // so both spellings are checked exactly.
                Assert.Contains("OpenChildUserInfoWindow(&#39;example.test&#39;, &#39;" + Uri.EscapeDataString("CN=" + name + ",OU=People"), html);
                Assert.Contains("font-weight-bold\">" + name + "</span>", html);
            }
            Assert.Contains("src=\"data:image/jpeg;base64,", html);

            html = Profile(http, "CN=Nobody Here,OU=People,DC=example,DC=test");
            // A DN not in the directory gives an error message on the page.
            Assert.Contains("Unable to retrieve your directory information!", html);
        }

        [Fact]
        public void Export_Csv_Excel_Pdf()
        {
            // Shared prefix of the export menu's buttons; each export below uses its own session
            // and checks the response type or content.
            const string export = "ctl00$contentPlaceHolder$gridToolBar$btnExport$";
            var http = LogIn();
            var csv = Event(http, export + "ctl01$btnCsv");
            Assert.Contains("csv", http.Response.Content.Headers.ContentType.MediaType);
            Assert.Contains("John Doe", csv);
            Assert.Contains("Larry Locked", csv);

            http = LogIn();
            Assert.Contains("John Doe", Event(http, export + "ctl00$btnExcel"));
            Assert.Contains("excel", http.Response.Content.Headers.ContentType.MediaType);

            http = LogIn();
            // A PDF body begins with the "%PDF" signature.
            Assert.StartsWith("%PDF", Event(http, export + "ctl02$btnPdf"));
        }
    }
}
