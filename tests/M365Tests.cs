using System;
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
        private static readonly string Settings = File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(typeof(M365Tests).Assembly.Location), "../../../../stubs/M365/settings.json"));

        private static string Setting(string name) =>
            Regex.Match(Settings, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;

        private static byte[] Photo()
        {
            var bytes = new byte[64];
            new Random().NextBytes(bytes);
            bytes[0] = 0xFF; bytes[1] = 0xD8; bytes[2] = 0xFF;
            return bytes;
        }

        [Fact]
        public async Task UpdatePhoto_KnownUser_StandInHoldsTheBytes()
        {
            var photo = Photo();
            await GraphHelper.UpdatePhotoAsync(Setting("tenantId"), Setting("clientId"), Setting("clientSecret"), "jdoe@example.test", photo);
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(Setting("photoFolder"), "jdoe@example.test.jpg")));
        }

        [Fact]
        public async Task UpdatePhoto_WrongSecret_GivesTheClientSecretMessage()
        {
            var ex = await Assert.ThrowsAsync<Exception>(() =>
                GraphHelper.UpdatePhotoAsync(Setting("tenantId"), Setting("clientId"), "not-the-secret", "jdoe@example.test", Photo()));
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
    }
}
