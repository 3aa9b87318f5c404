/*
 * Integration tests that drive the Common directory classes against a live domain, checking
 * logons, lockout, groups, searches, passwords and person properties. A static constructor
 * configures Http for the DirectoryManager application once, and each test builds its helpers from
 * the same application and domain constants. Tests that change the directory (passwords,
 * memberships, lockout, properties) put the seeded values back at their end, so later tests and
 * runs start from the same data.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Common's directory classes against the Samba DC that scripts/directory.sh runs, seeded by
    // scripts/seed.ldif. The test registry holds the same configuration the start writes.
    public class DirectoryTests
    {
        /// <summary>
        /// Every helper reads this application's configuration, except in the unreachable
        /// controller case, which deliberately switches to ExchangeAdmin.
        /// </summary>
        private const Utility.Application App = Utility.Application.DirectoryManager;
        private const string Domain = "example.test";
        /// <summary>
        /// Joined after a CN prefix to build user distinguished names, e.g. "CN=John Doe," + People
        /// gives "CN=John Doe,OU=People,DC=example,DC=test".
        /// </summary>
        private const string People = "OU=People,DC=example,DC=test";

        /// <summary>
        /// A static constructor runs once before the class is first used, so Http is configured
        /// before any test builds a helper.
        /// </summary>
        static DirectoryTests()
        {
            Http.Configure(App);
        }

        /// <summary>
        /// Label simply repeats the id; type defaults to "Text", and tests pass "Photo" or
        /// "LookupField" for binary and reference attributes.
        /// </summary>
        private static Field NewField(string id, string attribute, string type = "Text")
        {
            return new Field { Id = id, Attribute = attribute, Label = id, ExternalType = type };
        }

        [Fact]
        public void IsAuthenticated_RightWrongAndLockedOut_ThenUnlock()
        {
            var helper = new ADHelper(App, Domain);
            Assert.True(helper.IsAuthenticated("EXAMPLE\\jdoe", "Passw0rd!", out var error));
            Assert.Equal(Utility.LogonError.NoError, error);
            Assert.False(helper.IsAuthenticated("jdoe@example.test", "wrong", out error));
            Assert.Equal(Utility.LogonError.InvalidCredentials, error);

            // Three wrong passwords in a row; afterwards even the correct password is refused with
            // UserAccountLocked.
            for (int i = 0; i < 3; i++)
            {
                helper.IsAuthenticated("EXAMPLE\\locked1", "wrong", out error);
            }
            Assert.False(helper.IsAuthenticated("EXAMPLE\\locked1", "Passw0rd!", out error));
            Assert.Equal(Utility.LogonError.UserAccountLocked, error);

            // The unlock also returns locked1 to its seeded state, so the lockout steps work again
            // on the next run.
            var user = new ADUser(App, Domain, "locked1", IdentityType.SamAccountName);
            Assert.True(user.IsAccountLockedOut(out var unlockTime));
            Assert.NotNull(unlockTime);
            user.UnlockAccount();
            Assert.True(helper.IsAuthenticated("EXAMPLE\\locked1", "Passw0rd!", out error));

            // a domain controller that can't be reached gives a logon error, not an exception
            new RegistryHelper(Utility.Application.ExchangeAdmin, Domain).SetRegistryValues("nodc", "EXAMPLE", "EXAMPLE\\svc-directory", "Svc-Passw0rd!", false, "", "", "", "");
            // This helper reads the ExchangeAdmin configuration just written with the server
            // "nodc", so the logon fails as InvalidCredentials instead of throwing.
            Assert.False(new ADHelper(Utility.Application.ExchangeAdmin, Domain).IsAuthenticated("EXAMPLE\\jdoe", "Passw0rd!", out error));
            Assert.Equal(Utility.LogonError.InvalidCredentials, error);
        }

        [Fact]
        public void Groups_MemberOfManagedByAndMembers()
        {
            var helper = new ADHelper(App, Domain);
            // Matches on a substring because each entry need not be the bare group name.
            Assert.Contains(helper.GetMemberOf("jdoe", IdentityType.SamAccountName), g => g.Contains("Sales Team"));

            // The user is given by distinguished name; exactly one managed group is expected.
            var managed = new ADGroup(App, Domain).GetGroupsManagedByUser("CN=John Doe," + People, "");
            Assert.Equal("Sales Team", Assert.Single(managed).DisplayName);

            Assert.Contains("Sales Team", new ADUser(App, Domain, "jdoe", IdentityType.SamAccountName).MemberOf);
            // The two unknown-user cases differ: an unknown account name gives an empty result, an
            // unknown distinguished name gives null.
            Assert.Empty(helper.GetMemberOf("nobody", IdentityType.SamAccountName));
            Assert.Null(helper.GetMemberOf("CN=Nobody," + People));

            var salesTeam = "CN=Sales Team,OU=Groups,DC=example,DC=test";
            var members = helper.GetGroupMembers(salesTeam);
            // The exact sequence is asserted, so members must come back sorted by display name.
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "John Doe" }, members.Select(m => m.DisplayName));
            Assert.Empty(helper.GetGroupMembers("CN=No Such Group,OU=Groups,DC=example,DC=test"));

            // a name with parentheses is looked up, added and listed as any other
            var pat = "CN=Pat Lee (Sales)," + People;
            // The OU prefix keeps its trailing comma; the returned entry is what the finally block
            // deletes.
            var contact = helper.AddEntryToOu("OU=People,", "Pat Lee (Sales)", "contact");
            try
            {
                Assert.Equal("Pat Lee (Sales)", new ADPerson(App, Domain, pat, IdentityType.DistinguishedName).GetProperty("cn"));
                helper.UpdateGroupMembers(salesTeam, new List<GroupMember> { new GroupMember { DistinguishedName = pat, Action = Utility.GroupAction.Add } });
                Assert.Contains(helper.GetGroupMembers(salesTeam), m => m.DisplayName == "Pat Lee (Sales)");
            }
            finally
            {
                // Deleting the contact in finally removes it even when an assertion above fails.
                contact.Parent.Children.Remove(contact);
            }

            var carol = "CN=Carol White," + People;
            // Carol is added and then removed, leaving Sales Team with its seeded members.
            helper.UpdateGroupMembers(salesTeam, new List<GroupMember> { new GroupMember { DistinguishedName = carol, Action = Utility.GroupAction.Add } });
            Assert.Contains(helper.GetGroupMembers(salesTeam), m => m.DisplayName == "Carol White");
            helper.UpdateGroupMembers(salesTeam, new List<GroupMember> { new GroupMember { DistinguishedName = carol, Action = Utility.GroupAction.Remove } });
            Assert.DoesNotContain(helper.GetGroupMembers(salesTeam), m => m.DisplayName == "Carol White");
        }

        [Fact]
        public void AdGroup_AddsAndRemovesAUsersGroups()
        {
            var itTeam = "CN=IT Team,OU=Groups,DC=example,DC=test";
            // The group helper is bound to a user by distinguished name with the "user" object
            // type, and adds or removes that user's groups.
            var group = new ADGroup(App, Domain, "CN=Frank Black,OU=Staff,DC=example,DC=test", IdentityType.DistinguishedName, "user");
            group.AddGroups(new Dictionary<string, string> { { itTeam, "IT Team" } });
            Assert.Contains(new ADUser(App, Domain, "fblack", IdentityType.SamAccountName).GetGroups("fblack"), g => g.Contains("IT Team"));
            // An empty second dictionary is passed, so only the IT Team entry is removed.
            group.RemoveGroups(new Dictionary<string, string> { { itTeam, "IT Team" } }, new Dictionary<string, string>());
            Assert.DoesNotContain(new ADUser(App, Domain, "fblack", IdentityType.SamAccountName).GetGroups("fblack"), g => g.Contains("IT Team"));
        }

        [Fact]
        public void Searches_SortedResultsFieldsAndOus()
        {
            var helper = new ADHelper(App, Domain);
            var fields = new List<Field> { NewField("sn", "sn"), NewField("givenname", "givenName") };
            var names = new List<string>();
            // The filter is a run of clauses with no outer wrapper; the field list names the
            // attributes each result carries.
            foreach (System.DirectoryServices.SearchResult result in helper.GetResultList("", "(objectCategory=Person)(objectClass=user)(department=Sales)", fields, null, 0))
            {
                names.Add(result.Properties["sn"][0].ToString());
            }
            Assert.Contains("White", names);
            // Comparing the list with its own case-insensitive ordering checks that results arrive
            // sorted by surname.
            Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);

            // Checks by the field id "username", which must resolve to the account name attribute.
            Assert.True(helper.DoesFieldExist("", "username", "jdoe"));
            Assert.False(helper.DoesFieldExist("", "username", "nobody"));
            // The OU is passed through GetFormattedOu before the existence check.
            Assert.True(helper.DoesOuExist(Utility.GetFormattedOu("OU=People")));
            Assert.False(helper.DoesOuExist(Utility.GetFormattedOu("OU=Nowhere")));
        }

        [Fact]
        public void User_FoundBySamAndUpn_SetPasswordThenBind_ExpiryFromPolicy()
        {
            // Looked up by UPN; the next line shows account-name lookup reaches the same kind of
            // data.
            var user = new ADUser(App, Domain, "dgreen@example.test", IdentityType.UserPrincipalName);
            Assert.Equal("David Green", user.FullName);
            Assert.Contains(new ADUser(App, Domain, "jdoe", IdentityType.SamAccountName).GetGroups("jdoe"), g => g.Contains("Sales Team"));

            user.SetPassword("N3w-Passw0rd!", false);
            var helper = new ADHelper(App, Domain);
            Assert.True(helper.IsAuthenticated("EXAMPLE\\dgreen", "N3w-Passw0rd!", out _));
            // With 42 days left, a 50-day window reports true (42 ≤ 50) while the 10-day window
            // below reports false.
            Assert.True(user.IsPasswordExpirationWithinPeriod(50, out var daysLeft));
            Assert.Equal(42, daysLeft);
            Assert.False(user.IsPasswordExpired());
            Assert.False(user.IsPasswordExpirationWithinPeriod(10, out _));

            // The three-argument overload is also used in the history test below, where it must
            // accept a new password each time.
            user.SetPassword("An0ther-Passw0rd!", true, false);
            Assert.True(helper.IsAuthenticated("EXAMPLE\\dgreen", "An0ther-Passw0rd!", out _));
            // Resetting to the seeded password keeps the other dgreen tests binding.
            user.SetPassword("Passw0rd!", false);
        }

        [Fact]
        public void SetPassword_EnforcingHistoryFiftyTimesUnderLoad_ProcessSurvivesEachBinds()
        {
            // other threads allocate meanwhile, as a web server's do, so that collections run while
            // a reset closes its connection
            var user = new ADUser(App, Domain, "dgreen", IdentityType.SamAccountName);
            var helper = new ADHelper(App, Domain);
            var done = false;
            // Four threads keep allocating 100,000-byte arrays so garbage collections happen while
            // resets run.
            var load = Enumerable.Range(0, 4).Select(_ => new System.Threading.Thread(() =>
            {
                var kept = new List<byte[]>();
                // Volatile.Read makes each thread see the done flag set in finally and leave its
                // loop.
                while (!System.Threading.Volatile.Read(ref done))
                {
                    kept.Add(new byte[100000]);
                    // Clearing after 101 arrays bounds each thread to roughly 10 MB yet keeps
                    // producing garbage.
                    if (kept.Count > 100) kept.Clear();
                }
            })).ToList();
            load.ForEach(t => t.Start());
            try
            {
                // Fifty distinct passwords in turn, each of which must bind straight after its
                // reset.
                for (int i = 0; i < 50; i++)
                {
                    user.SetPassword("Hist0ry-Passw0rd-" + i, true, false);
                    Assert.True(helper.IsAuthenticated("EXAMPLE\\dgreen", "Hist0ry-Passw0rd-" + i, out _));
                }
            }
            finally
            {
                done = true;
                // Joining waits for the load threads to stop before the password is reset.
                load.ForEach(t => t.Join());
            }
            user.SetPassword("Passw0rd!", false);
        }

        [Fact]
        public void Person_PropertiesRoundTrip_WithPhotoAndManager()
        {
            // Any bytes will do for the photo; the first 64 of the seed file are compared byte for
            // byte after the round trip.
            var photo = File.ReadAllBytes(Path.Combine(Http.Root, "scripts", "seed.ldif")).Take(64).ToArray();
            var fields = new List<Field> { NewField("title", "title"), NewField("photo", "thumbnailPhoto", "Photo"), NewField("manager", "manager", "LookupField") };
            fields[0].Value = "Lead";
            fields[1].Value = photo;
            fields[2].Value = "CN=Emma Brown,OU=Staff,DC=example,DC=test";
            new ADPerson(App, Domain, "bjones", IdentityType.SamAccountName).SetProperties(fields);

            var read = new List<Field> { NewField("title", "title"), NewField("photo", "thumbnailPhoto", "Photo"), NewField("manager", "manager", "LookupField") };
            new ADPerson(App, Domain, "bjones", IdentityType.SamAccountName).GetProperties(read, false);
            Assert.Equal("Lead", read[0].Value);
            Assert.Equal(photo, (byte[])read[1].Value);
            // The manager is written as a distinguished name but read back as display text.
            Assert.Equal("Emma Brown", read[2].Text);

            fields[0].Value = "Sales Representative";
            // A null value clears the photo, and the title and manager return to their seeded
            // values.
            fields[1].Value = null;
            fields[2].Value = "CN=John Doe," + People;
            new ADPerson(App, Domain, "bjones", IdentityType.SamAccountName).SetProperties(fields);
        }

        [Fact]
        public void UserList_GridRowsCarryManagersName()
        {
            var fields = new List<Field> { NewField("displayname", "displayName"), NewField("manager", "manager", "LookupField") };
            // Columns are keyed by attribute name, and the manager cell holds the manager's name
            // rather than a distinguished name.
            var table = new ADUserList(App, Domain).GetUsersForGrid(fields, null, "(objectCategory=Person)(objectClass=user)(department=Sales)", "", false);
            var alice = table.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["displayName"] == "Alice Smith");
            Assert.Equal("John Doe", alice["manager"]);
        }
    }
}
