/*
 * Runs pwsh on a script file for one changed object, passing its id and type as named parameters
 * and, when asked, the service account credentials read through RegistryHelper. It then waits for
 * the process and turns a non-zero exit code into an exception carrying the script's error output.
 */
using System;
using System.Diagnostics;

namespace Zennotec.Common
{
    /// <summary>
    /// Runs a configured PowerShell script (pwsh) for a changed object: -ObjectId (its
    /// distinguished name) and -ObjectType ("user" or "contact"), and with includeCredentials
    /// the service account's -UserName and -Password from the registry.
    /// </summary>
    public class PowerShellHelper
    {
        private readonly Utility.Application _application;
        private readonly string _domainName;

        public PowerShellHelper(Utility.Application application, string domainName)
        {
            _application = application;
            _domainName = domainName;
        }

        public void RunPowerShellScript(string scriptPath, string objectId, string objectType, bool includeCredentials)
        {
            // Every value is quoted, so a distinguished name with commas or spaces stays one
            // argument.
            var arguments = "-NoProfile -NonInteractive -File " + Quote(scriptPath) + " -ObjectId " + Quote(objectId) + " -ObjectType " + Quote(objectType);
            if (includeCredentials)
            {
                var registryHelper = new RegistryHelper(_application, _domainName, true);
                arguments += " -UserName " + Quote(registryHelper.AdUser) + " -Password " + Quote(registryHelper.AdPassword);
            }

            var startInfo = new ProcessStartInfo("pwsh", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Standard output is read and discarded; standard error is kept for the exception
                // message.
                process.StandardOutput.ReadToEnd();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception("The PowerShell script " + scriptPath + " failed: " + errors);
                }
            }
        }

        private static string Quote(string value)
        {
            // Inner double quotes become \" and null becomes "", e.g. a"b gives "a\"b".
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
