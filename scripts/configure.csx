// The configure step an installer would run: writes each application's registry key for the
// domain through RegistryHelper.SetRegistryValues. InstallDate is written only where the key has
// none; no licence key is written (an existing one is kept).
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
