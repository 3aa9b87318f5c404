// The configure step an installer would run: writes each application's registry key for the
// domain through RegistryHelper.SetRegistryValues. InstallDate is written only where the key has
// none; no licence key is written (an existing one is kept). Then the M365 connection (below).
// Run: csharp -r:<Zennotec.Common.dll> scripts/configure.csx
using Zennotec.Common;

var domain = System.Environment.GetEnvironmentVariable("USERDNSDOMAIN");
var user = System.Environment.GetEnvironmentVariable("DIRECTORY_USER");
var password = System.Environment.GetEnvironmentVariable("DIRECTORY_PASSWORD");
var ldapPath = "LDAP://dc1." + domain + "/" + Utility.GetFormattedDomainName(domain);
foreach (var application in new[] { Utility.Application.DirectoryManager, Utility.Application.DirectoryPassword, Utility.Application.DirSearch, Utility.Application.DirectoryUpdate })
{
    var current = new RegistryHelper(application, domain, false);
    var installDate = current.InstallDate.Length > 0 ? current.InstallDate : System.DateTime.Today.ToString("yyyy-MM-dd");
    new RegistryHelper(application, domain).SetRegistryValues("dc1", "EXAMPLE", user, password, false, "", ldapPath, installDate, current.LicenseKey);
    System.Console.WriteLine("configured " + application + " for " + domain + ", installed " + installDate);
}

// The M365 connection (SOFTWARE\Zennotec\M365Connection, secret encrypted) for the one app
// registration of the Microsoft 365 stand-in: its settings file stubs/M365/settings.json.
var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(RegistryHelper).Assembly.Location), "../../../.."));
var m365 = System.IO.File.ReadAllText(System.IO.Path.Combine(root, "stubs/M365/settings.json"));
System.Func<string, string> m365Value = name => System.Text.RegularExpressions.Regex.Match(m365, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
new RegistryHelper().SetM365ConnectionValues(m365Value("tenantId"), m365Value("clientId"), m365Value("clientSecret"));
System.Console.WriteLine("configured the M365 connection for tenant " + m365Value("tenantId"));
