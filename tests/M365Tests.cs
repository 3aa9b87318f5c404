/*
 * Tests GraphHelper.UpdatePhotoAsync both directly and through Directory Update's photo save,
 * using a tenant, client, secret and photo folder read from a JSON settings file. The direct tests
 * pass a generated picture, then check either the file written to the photo folder or the text of
 * the thrown exception. The end-to-end test rewrites the apps' connection values by running
 * RegistryHelper in a separate csharp process. It then saves a cropped photo through the web form
 * three times. Its finally block restores the valid secret and clears the user's thumbnailPhoto.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // GraphHelper's photo push against the Microsoft 365 stand-in (stubs/M365, started by
    // scripts/m365.sh before the tests): its one app registration and photo folder come from
    // stubs/M365/settings.json.
    public class M365Tests
    {
        /// <summary>
        /// Read once, when the class is first used; every Setting call searches this same text.
        /// </summary>
        private static readonly string Settings = File.ReadAllText(Path.Combine(Http.Root, "stubs/M365/settings.json"));

        /// <summary>
        /// Uses a regex rather than a JSON parser: it takes the first "name": "value" pair whose
        /// value contains no quote. A missing name gives an empty string, because an unmatched
        /// group's Value is empty.
        /// </summary>
        private static string Setting(string name) =>
            Regex.Match(Settings, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;

        private static byte[] Photo()
        {
            var bytes = new byte[64];
            // The bytes are random on each call, so a file left by an earlier run cannot pass the
            // equality check in the known-user test.
            new Random().NextBytes(bytes);
            bytes[0] = 0xFF; bytes[1] = 0xD8; bytes[2] = 0xFF;
            return bytes;
        }

        [Fact]
        public async Task UpdatePhoto_KnownUser_StandInHoldsTheBytes()
        {
            var photo = Photo();
            await GraphHelper.UpdatePhotoAsync(Setting("tenantId"), Setting("clientId"), Setting("clientSecret"), "jdoe@example.test", photo);
            // The upload is checked through the file written under the photo folder, which is
            // named by the user principal name plus .jpg.
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(Setting("photoFolder"), "jdoe@example.test.jpg")));
        }

        [Fact]
        public async Task UpdatePhoto_WrongSecret_GivesTheClientSecretMessage()
        {
            var ex = await Assert.ThrowsAsync<Exception>(() =>
                GraphHelper.UpdatePhotoAsync(Setting("tenantId"), Setting("clientId"), "not-the-secret", "jdoe@example.test", Photo()));
            // Both parts must appear: the app's own prefix and the error text for the rejected
            // secret.
            Assert.Contains("unable to upload a photo", ex.Message);
            Assert.Contains("The client secret is invalid.", ex.Message);
        }

        [Fact]
        public async Task UpdatePhoto_UnknownUser_GivesTheLocateUserMessage()
        {
            var ex = await Assert.ThrowsAsync<Exception>(() =>
                GraphHelper.UpdatePhotoAsync(Setting("tenantId"), Setting("clientId"), Setting("clientSecret"), "nobody@example.test", Photo()));
            Assert.Contains("unable to locate a user account nobody@example.test", ex.Message);
        }

        // The apps' registry (Mono's machine store that the start's configure step writes), not the
        // test's own: changed through Common's RegistryHelper in a csharp process.
        private static void AppRegistry(string code)
        {
            // GetTempFileName creates an empty file of its own; the script is written to a
            // separate path with .csx appended.
            var script = Path.GetTempFileName() + ".csx";
            File.WriteAllText(script, code);
            var start = new ProcessStartInfo("csharp", "-r:" + Path.Combine(Http.Root, "001_ZennotecCommon/bin/Debug/net48/Zennotec.Common.dll") + " " + script) { UseShellExecute = false };
            // Without this removal the child would inherit the test process's registry path and
            // change that store instead of the apps'.
            start.EnvironmentVariables.Remove("MONO_REGISTRY_PATH");
            using (var process = Process.Start(start))
            {
                // Waiting ensures the registry change is in place before the caller saves a photo;
                // the exit code is not checked.
                process.WaitForExit();
            }
        }

        private static void Connect(string secret)
        {
            // Writes all three connection values; across the calls here, only the secret varies.
            AppRegistry("new Zennotec.Common.RegistryHelper().SetM365ConnectionValues(\"" + Setting("tenantId") + "\", \"" + Setting("clientId") + "\", \"" + secret + "\");");
        }

        // Signs in to Directory Update, uploads a picture (the seeded one, with a resolution that
        // libgdiplus can read) cropped at x, so that it differs from the stored one, and saves.
        private static Http SavePhoto(string user, int x)
        {
            var picture = (byte[])new ADPerson(Utility.Application.DirectoryUpdate, "example.test", "jdoe", IdentityType.SamAccountName).GetPropertyObj("thumbnailPhoto");
            picture[13] = 1; picture[14] = 0; picture[15] = 72; picture[16] = 0; picture[17] = 72;
            var http = Http.LogIn(8005, user);
            const string userInfo = "ctl00$userInfoHolder$";
            // Each call crops a 40 by 40 square at the given x with y fixed at 4, so each save in
            // one test run sends a different picture.
            http.Upload(userInfo + "photoUpload", "me.jpg", picture, userInfo + "X=" + x, userInfo + "Y=4", userInfo + "W=40", userInfo + "H=40", userInfo + "btnSetPhoto=Set photo");
            // Posting the update button as __EVENTTARGET performs the save, which in turn pushes
            // the photo.
            http.Post("__EVENTTARGET=" + userInfo + "btnUpdate");
            return http;
        }

        [Fact]
        public void DirectoryUpdate_PhotoSave_PushesTheM365Copy_OrShowsTheConnectionError()
        {
            Http.Configure(Utility.Application.DirectoryUpdate);
            var pushed = Path.Combine(Setting("photoFolder"), "dgreen@example.test.jpg");
            // Deleted first, so the comparison below can only pass on a file written by this save.
            File.Delete(pushed);
            Connect(Setting("clientSecret"));
            try
            {
                SavePhoto("dgreen", 2);
                // The expected bytes are the app's stored M365 copy of dgreen's photo, not the
                // uploaded picture.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Http.Root, "005_ZennotecDirectoryUpdate/src/Photos/M365/dgreen.jpg")), File.ReadAllBytes(pushed));

                Connect("not-the-secret");
                Assert.Contains("The client secret is invalid.", SavePhoto("dgreen", 4).Html);

                // Deletes the whole connection key, so the next save takes the missing-connection
                // path.
                AppRegistry("Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@\"SOFTWARE\\Zennotec\\M365Connection\");");
                Assert.Contains(new ErrorMessages().GetMissingM365ConnectionErrorMessage(), SavePhoto("dgreen", 6).Html);
            }
            finally
            {
                // Runs even when an assertion fails, so later runs start with a valid secret and
                // an empty thumbnailPhoto for dgreen.
                Connect(Setting("clientSecret"));
                new ADPerson(Utility.Application.DirectoryUpdate, "example.test", "dgreen", IdentityType.SamAccountName).SetProperty("thumbnailPhoto", "");
            }
        }
    }
}
