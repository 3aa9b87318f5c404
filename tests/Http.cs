using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// The tests share one directory and the running apps: one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zennotec.Tests
{
    // A browser as far as the page jobs need one: keeps cookies, GETs a page and posts it back
    // with its hidden fields (__VIEWSTATE, __EVENTVALIDATION, ...), the inputs and the button.
    public class Http
    {
        private readonly HttpClient _client;
        public string Html { get; private set; } = "";
        public HttpResponseMessage Response { get; private set; }
        public string Url { get; private set; }

        // The repository's folder, four levels above tests/bin/Debug/net48.
        public static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Http).Assembly.Location), "../../../..");

        public Http(int port)
        {
            _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true })
            { BaseAddress = new System.Uri("http://127.0.0.1:" + port + "/") };
        }

        // Signs in on the app's login page, reached as a browser reaches it: through Default.aspx.
        public static Http LogIn(int port, string user, string password = "Passw0rd!")
        {
            var http = new Http(port);
            http.Get("Default.aspx");
            http.Post(http.Name("txtUserName") + "=" + user, http.Name("txtPassword") + "=" + password, http.Name("btnLogIn") + "=Log In");
            return http;
        }

        // The test process's own registry (MONO_REGISTRY_PATH) gets the key that the start's
        // configure step writes for the app, for the checks through Common's classes.
        public static void Configure(Zennotec.Common.Utility.Application application)
        {
            new Zennotec.Common.RegistryHelper(application, "example.test").SetRegistryValues("dc1", "EXAMPLE", "EXAMPLE\\svc-directory", "Svc-Passw0rd!", false, "",
                "LDAP://dc1.example.test/DC=example,DC=test", System.DateTime.Today.ToString("yyyy-MM-dd"), "");
        }

        public string Get(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, path));
        }

        // Posts the current page back: its hidden and text inputs, then the given fields
        // (input name = value; a button by its name, or __EVENTTARGET/__EVENTARGUMENT).
        public string Post(params string[] fields)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, Action()) { Content = new FormUrlEncodedContent(Form(fields)) });
        }

        // Posts the page back as a control's postback event (__doPostBack(target, argument)).
        public string Event(string target, string argument, params string[] fields)
        {
            return Post(new[] { "__EVENTTARGET=" + target, "__EVENTARGUMENT=" + argument }.Concat(fields).ToArray());
        }

        // The search box of 002 and 004 (the same IDs in both): picks a search field, then searches
        // for the typed text, or picks a value of its value list.
        private const string SearchBox = "ctl00$contentPlaceHolder$searchBox$";

        public string Search(string field, string text)
        {
            Event(SearchBox + "ddlSearchField", "", SearchBox + "ddlSearchField=" + field);
            return Event(SearchBox + "btnSearch", "", SearchBox + "txtSearchValue=" + text);
        }

        public string Pick(string field, string value)
        {
            Event(SearchBox + "ddlSearchField", "", SearchBox + "ddlSearchField=" + field);
            return Event(SearchBox + "ddlSearchValue", "", SearchBox + "ddlSearchValue=" + value);
        }

        // The same post as multipart/form-data with a file in the given file input.
        public string Upload(string fileInput, string fileName, byte[] data, params string[] fields)
        {
            var content = new MultipartFormDataContent();
            foreach (var field in Form(fields))
            {
                content.Add(new StringContent(field.Value), "\"" + field.Key + "\"");
            }
            content.Add(new ByteArrayContent(data), "\"" + fileInput + "\"", "\"" + fileName + "\"");
            return Send(new HttpRequestMessage(HttpMethod.Post, Action()) { Content = content });
        }

        private Dictionary<string, string> Form(string[] fields)
        {
            var form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
            {
                var type = Attr(input.Value, "type") ?? "text";
                var name = Attr(input.Value, "name");
                if (name != null && (type == "hidden" || type == "text" || (type == "checkbox" || type == "radio") && input.Value.Contains("checked")))
                {
                    form[name] = WebUtility.HtmlDecode(Attr(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
                }
            }
            foreach (Match select in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var selected = Regex.Match(select.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"|<option[^>]*value=\"([^\"]*)\"[^>]*selected");
                var first = Regex.Match(select.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
                var value = selected.Success ? selected.Groups[1].Value + selected.Groups[2].Value : first.Success ? first.Groups[1].Value : null;
                if (value != null) form[WebUtility.HtmlDecode(select.Groups[1].Value)] = WebUtility.HtmlDecode(value);
            }
            foreach (Match area in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            {
                form[WebUtility.HtmlDecode(area.Groups[1].Value)] = WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'));
            }
            foreach (var field in fields)
            {
                var i = field.IndexOf('=');
                form[field.Substring(0, i)] = field.Substring(i + 1);
            }
            return form;
        }

        private System.Uri Action()
        {
            var action = Attr(Regex.Match(Html, "<form[^>]*>").Value, "action") ?? Url;
            return new System.Uri(new System.Uri(_client.BaseAddress, Url), WebUtility.HtmlDecode(action));
        }

        // The name attribute of the first input or select whose id ends with the given id.
        public string Name(string id)
        {
            var element = Regex.Match(Html, "<(input|select|textarea)[^>]*id=\"[^\"]*" + Regex.Escape(id) + "\"[^>]*>").Value;
            return Attr(element, "name");
        }

        private string Send(HttpRequestMessage request)
        {
            Response = Task.Run(() => _client.SendAsync(request)).Result;
            Url = Response.RequestMessage.RequestUri.PathAndQuery;
            Html = Task.Run(() => Response.Content.ReadAsStringAsync()).Result;
            return Html;
        }

        private static string Attr(string element, string name)
        {
            var match = Regex.Match(element, "\\s" + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
