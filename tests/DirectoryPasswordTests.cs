/*
 * Drives the self-service password pages end to end over HTTP sessions and checks each outcome
 * against the directory itself. A test first writes verification data straight into the user's
 * attributes, then walks the pages with Identify, Click, Answers and Reset. Each post carries the
 * postback target scraped from the page before it. Outcomes are also confirmed outside the page:
 * by binding with ADHelper, by reading the attempts attribute, and by reading the day's log file
 * and mail folder. Most tests end in a finally block that calls Restore, so the next test starts
 * with empty attributes and the shared password.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OtpNet;
using Xunit;
using Zennotec.Common;

namespace Zennotec.Tests
{
    // Directory Password (003) over HTTP as a browser uses it, against the app that scripts/start.sh
    // serves on 127.0.0.1:8003 and the Samba DC. Users: fblack, locked1, disabled1. Verification
    // data is written the way Directory Update (005) enrolls it, into the attributes that
    // 003_ZennotecDirectoryPassword/src/Settings/PasswordSettings.xml names. Every test puts the
    // user back (password, lockout, attributes).
    public class DirectoryPasswordTests
    {
        private const Utility.Application App = Utility.Application.DirectoryPassword;
        private const string Domain = "example.test";
        private const string SqKey = "SECURITY_QUESTION_KEY_PLACEHOLDER";
        private const string QuestionsAttribute = "msDS-cloudExtensionAttribute14";
        private const string AuthenticatorAttribute = "msDS-cloudExtensionAttribute15";
        /// <summary>
        /// Holds the failed-verification counter; the tests read it back as text that starts with
        /// the count and a bar, e.g. "2|".
        /// </summary>
        private const string AttemptsAttribute = "employeeType";
        /// <summary>
        /// Base32 TOTP secret written as-is into the authenticator attribute and also used by Code
        /// to compute matching codes.
        /// </summary>
        private const string Secret = "JBMRJ6EKCWZR0FQOGWITP2VPTILP1DCI";
        /// <summary>
        /// Known password for every test user, which Restore sets again after each test.
        /// </summary>
        private const string Password = "Passw0rd!";
        private const string LogFolder = "/var/lib/zennotec/logs/";
        private const string MailFolder = "/var/lib/zennotec/mail/";

        /// <summary>
        /// A static constructor runs before the first test of the class touches Http or the
        /// directory, so the configuration is in place for every test.
        /// </summary>
        static DirectoryPasswordTests()
        {
            Http.Configure(App);
        }

        private static ADUser User(string sam) => new ADUser(App, Domain, sam, IdentityType.SamAccountName);

        /// <summary>
        /// Builds "question=hash;question=hash" with one hash per answer under SqKey, encrypts the
        /// whole string with the same key, and stores it in the questions attribute.
        /// </summary>
        private static void EnrollQuestions(string sam)
        {
            var pairs = "What is your favorite color?=" + Utility.GetHashedValue("BLUE", SqKey, true)
                      + ";In what city were you born?=" + Utility.GetHashedValue("PARIS", SqKey, true);
            User(sam).SetProperty(QuestionsAttribute, Utility.GetEncryptedString(pairs, SqKey));
        }

        private static void EnrollAuthenticator(string sam) => User(sam).SetProperty(AuthenticatorAttribute, Secret);

        /// <summary>
        /// Uses OtpNet's default 30-second step; minutesAhead = 10 gives a code twenty steps in the
        /// future, which the page is expected to refuse, while 0 gives the current valid code.
        /// </summary>
        private static string Code(int minutesAhead = 0) => new Totp(Base32Encoding.ToBytes(Secret)).ComputeTotp(DateTime.UtcNow.AddMinutes(minutesAhead));

        /// <summary>
        /// Empties the three verification attributes and resets the known password, so a failed
        /// assertion still leaves the user as the other tests expect it.
        /// </summary>
        private static void Restore(string sam)
        {
            var user = User(sam);
            user.SetProperty(QuestionsAttribute, "");
            user.SetProperty(AuthenticatorAttribute, "");
            user.SetProperty(AttemptsAttribute, "");
            user.SetPassword(Password, false);
        }

        private static void LockOut(string sam)
        {
            var helper = new ADHelper(App, Domain);
            // Three wrong binds; the assertion below confirms that this many is enough to lock the
            // account under the domain's policy.
            for (int i = 0; i < 3; i++)
            {
                helper.IsAuthenticated("EXAMPLE\\" + sam, "wrong", out _);
            }
            Assert.True(User(sam).AccountLockedOut);
        }

        // Posts back with a link button's __doPostBack target.
        private static string Click(Http http, string id, params string[] fields)
        {
            // Finds the element whose id ends in the given id and captures the first argument of
            // its __doPostBack call, which appears HTML-encoded between &#39; quotes. For example,
            // id="ctl00_main_btnFinish" with
            // href="javascript:__doPostBack(&#39;ctl00$main$btnFinish&#39;,&#39;&#39;)" yields
            // "ctl00$main$btnFinish".
            var target = Regex.Match(http.Html, "id=\"[^\"]*" + id + "\"[^>]*__doPostBack\\(&#39;([^&]*)&#39;").Groups[1].Value;
            // An empty capture means the button is not on the current page, so the test fails here
            // rather than on a post to a missing target.
            Assert.NotEqual("", target);
            return http.Post(fields.Concat(new[] { "__EVENTTARGET=" + target }).ToArray());
        }

        /// <summary>
        /// Each call opens a new Http session, so identifying again starts from the first page with
        /// no earlier state.
        /// </summary>
        private static Http Identify(string userName)
        {
            var http = new Http(8003);
            http.Get("");
            Click(http, "btnUserIdentity", http.Name("txtUserName") + "=" + userName);
            return http;
        }

        /// <summary>
        /// Pairs each question label with the input that follows it and answers by the label's
        /// text. The defaults differ from the enrolled "BLUE" and "PARIS" in case and surrounding
        /// spaces, so a passing right-answer test shows that the page normalizes answers before
        /// comparing them.
        /// </summary>
        private static string[] Answers(Http http, string color = "blue", string city = " Paris ")
        {
            return Regex.Matches(http.Html, "<label id=\"[^\"]*lblQuestion\">([^<]*)</label>\\s*<input[^>]*name=\"([^\"]*)\"")
                .Cast<Match>()
                .Select(m => m.Groups[2].Value + "=" + (m.Groups[1].Value.Contains("color") ? color : city))
                .ToArray();
        }

        private static string Reset(Http http, string password, string confirm = null)
        {
            return Click(http, "btnPasswordReset", http.Name("txtPassword") + "=" + password, http.Name("txtConfirmPassword") + "=" + (confirm ?? password));
        }

        /// <summary>
        /// "Nw!" plus 8 hex characters plus "Q7" gives 13 characters with upper case, lower case, a
        /// digit and a symbol. The random middle makes each run's password different from the last.
        /// </summary>
        private static string NewPassword() => "Nw!" + Guid.NewGuid().ToString("N").Substring(0, 8) + "Q7";

        private static bool Binds(string sam, string password) => new ADHelper(App, Domain).IsAuthenticated("EXAMPLE\\" + sam, password, out _);

        /// <summary>
        /// Looks in the log file named after today's local date for a tab-separated line with the
        /// user and the action whose first field is no earlier than one second before since. It
        /// then looks among the .eml files written in that window for a mail with the matching To
        /// and Subject lines.
        /// </summary>
        private static void AssertLoggedAndMailed(DateTime since, string sam, string action, string subject)
        {
            var log = File.ReadAllLines(LogFolder + "DirectoryPassword_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains(log, line => line.Contains("EXAMPLE\\" + sam + "\t") && line.EndsWith("\t" + action)
                && DateTime.Parse(line.Split('\t')[0]) >= since.AddSeconds(-1));
            var mails = new DirectoryInfo(MailFolder).GetFiles("*.eml").Where(f => f.LastWriteTime >= since.AddSeconds(-1)).Select(f => File.ReadAllText(f.FullName));
            Assert.Contains(mails, mail => mail.Contains("To: " + sam + "@example.test") && mail.Contains("Subject: " + subject));
        }

        [Fact]
        public void OpenPage_ShowsEvaluationBrandingAndDomainList()
        {
            var html = new Http(8003).Get("");
            Assert.Contains("Evaluation Version", html);
            Assert.Contains("day(s) remaining", html);
            Assert.Contains("Directory Password", Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Value);
            Assert.Contains("src=\"Images/logo.png\"", html);
            // The domain list has exactly one entry, selected, with the NetBIOS name as its text.
            Assert.Matches("<option selected=\"selected\" value=\"example.test\">EXAMPLE</option>", html);
        }

        [Fact]
        public void Identify_BySamUpnAndDomainUser_UnknownNameGetsMessage()
        {
            try
            {
                EnrollQuestions("fblack");
                // The same account must resolve from the SAM name, the UPN and the DOMAIN\name
                // form.
                foreach (var name in new[] { "fblack", "fblack@example.test", "EXAMPLE\\fblack" })
                {
                    var html = Identify(name).Html;
                    Assert.Contains("Hello Frank Black", html);
                    Assert.Contains("What is your favorite color?", html);
                }
                foreach (var name in new[] { "nobody", "nobody@example.test" })
                {
                    Assert.Contains("The user name was not found.", Identify(name).Html);
                }
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void Identify_DisabledAccountRefused_NoVerificationToldSo()
        {
            Assert.Contains("it is disabled, expired or not allowed to change its password", Identify("disabled1").Html);
            // Passes only if no earlier test left verification data on fblack, which each test's
            // Restore ensures.
            Assert.Contains("You have not set up identity verification.", Identify("fblack").Html);
        }

        [Fact]
        public void BothSetUp_ChooseMethod()
        {
            try
            {
                EnrollQuestions("fblack");
                EnrollAuthenticator("fblack");
                var http = Identify("fblack");
                // With both methods enrolled, the authenticator radio is checked by default.
                // Posting verificationOption explicitly switches to questions, while a new session
                // posted without it gets the code prompt.
                Assert.Matches("id=\"[^\"]*rbAuthenticator\" type=\"radio\" name=\"verificationOption\" checked=\"checked\"", http.Html);
                Assert.Contains("What is your favorite color?", Click(http, "btnIdentityVerification", "verificationOption=rbSecurityQuestions"));

                http = Identify("fblack");
                Assert.Contains("Enter the 6-digit code from your authenticator app.", Click(http, "btnIdentityVerification"));
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void VerifyByAuthenticator_WrongCodeRefused_RightCodeLeadsToReset()
        {
            try
            {
                EnrollAuthenticator("fblack");
                var http = Identify("fblack");
                Assert.Contains("The verification code is not valid.", Click(http, "btnAuthenticator", http.Name("txtVerificationCode") + "=" + Code(10)));
                Assert.Contains("Enter your new password.", Click(http, "btnAuthenticator", http.Name("txtVerificationCode") + "=" + Code()));
                // A wrong code is posted first, so the empty counter after the right code shows
                // that a success clears the failed attempts.
                Assert.Equal("", User("fblack").GetProperty(AttemptsAttribute));
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void VerifyBySecurityQuestions_WrongAnswerRefused_RightAnswersLeadToReset()
        {
            try
            {
                EnrollQuestions("fblack");
                var http = Identify("fblack");
                // Only the color answer is wrong here; the city stays correct, so a single wrong
                // answer is enough to refuse.
                Assert.Contains("One or more answers are incorrect.", Click(http, "btnSecurityQuestions", Answers(http, color: "red")));
                Assert.Contains("Enter your new password.", Click(http, "btnSecurityQuestions", Answers(http)));
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void FailedAttempts_CountedInDirectory_UntilLimitBlocks()
        {
            try
            {
                EnrollAuthenticator("fblack");
                // Clears the counter so that the counts checked below start at 1.
                User("fblack").SetProperty(AttemptsAttribute, "");
                var http = Identify("fblack");
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    var html = Click(http, "btnAuthenticator", http.Name("txtVerificationCode") + "=" + Code(10));
                    Assert.StartsWith(attempt + "|", User("fblack").GetProperty(AttemptsAttribute));
                    // The page warns only on the third failure, while the directory counter grows
                    // by one on each post.
                    Assert.Equal(attempt == 3, html.Contains("You have reached the maximum number of attempts."));
                }
                // Even a valid code is refused once the limit is reached, and the counter stays at
                // 3 rather than being cleared.
                var blocked = Click(http, "btnAuthenticator", http.Name("txtVerificationCode") + "=" + Code());
                Assert.Contains("You have reached the maximum number of attempts.", blocked);
                Assert.DoesNotContain("Enter your new password.", blocked);
                Assert.StartsWith("3|", User("fblack").GetProperty(AttemptsAttribute));
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void LockedOut_UnlocksAccount_LogsMailsAndFinishes()
        {
            try
            {
                EnrollQuestions("locked1");
                LockOut("locked1");
                var since = DateTime.Now;
                var http = Identify("locked1");
                // Correct answers on a locked account lead to the unlock choice instead of the
                // reset page.
                Assert.Contains("Your account is locked out.", Click(http, "btnSecurityQuestions", Answers(http)));
                Assert.Contains("Your account has been unlocked.", Click(http, "btnAccountUnlock", "unlockOption=rbUnlockAccount"));

                Assert.False(User("locked1").AccountLockedOut);
                // Unlocking leaves the password unchanged, so the known password binds again.
                Assert.True(Binds("locked1", Password));
                AssertLoggedAndMailed(since, "locked1", "Account Unlock", "Your account has been unlocked");
                // Finish returns the same session to the first page.
                Assert.Contains("Enter your user name to begin.", Click(http, "btnFinish"));
            }
            finally
            {
                Restore("locked1");
            }
        }

        [Fact]
        public void LockedOut_ChoosesReset_BindsWithNewPassword()
        {
            try
            {
                EnrollQuestions("locked1");
                LockOut("locked1");
                var http = Identify("locked1");
                Click(http, "btnSecurityQuestions", Answers(http));
                Assert.Contains("Enter your new password.", Click(http, "btnAccountUnlock", "unlockOption=rbResetPassword"));
                var password = NewPassword();
                // Choosing reset on a locked account also leaves the account able to bind with the
                // new password.
                Assert.Contains("Your password has been reset.", Reset(http, password));
                Assert.True(Binds("locked1", password));
            }
            finally
            {
                Restore("locked1");
            }
        }

        [Fact]
        public void ResetPassword_BindsWithNewOne_LogsAndMails()
        {
            try
            {
                EnrollQuestions("fblack");
                var since = DateTime.Now;
                var http = Identify("fblack");
                Click(http, "btnSecurityQuestions", Answers(http));
                var password = NewPassword();
                Assert.Contains("Your password has been reset.", Reset(http, password));
                Assert.True(Binds("fblack", password));
                AssertLoggedAndMailed(since, "fblack", "Password Reset", "Your password has been reset");
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void ResetPassword_PolicyUserNameAndMismatchRefused()
        {
            try
            {
                EnrollQuestions("fblack");
                // Identifies by UPN, so the user-name check below must still catch the SAM name
                // inside the password, here in different case.
                var http = Identify("fblack@example.test");
                Click(http, "btnSecurityQuestions", Answers(http));
                Assert.Contains("The new password does not meet the password requirements.", Reset(http, "abc"));
                Assert.Contains("The new password may not contain your user name.", Reset(http, "Fblack-123x"));
                Assert.Contains("The passwords do not match.", Reset(http, "Abc-12345", "Abc-12346"));
                // None of the refused resets changed the password.
                Assert.True(Binds("fblack", Password));
            }
            finally
            {
                Restore("fblack");
            }
        }

        [Fact]
        public void Cancel_AndIdleTimer_ReturnToStart()
        {
            try
            {
                EnrollQuestions("fblack");
                var http = Identify("fblack");
                var html = Click(http, "btnCancelSecurityQuestions");
                Assert.Contains("Enter your user name to begin.", html);
                // The user-name box comes back with no value attribute, so the earlier entry is
                // cleared.
                Assert.Matches("<input type=\"text\" name=\"[^\"]*txtUserName\" id=\"[^\"]*\" />", html);

                http = Identify("fblack");
                // The idle timer's client state names a 300000 ms (five-minute) interval and its
                // UniqueID; posting that UniqueID as the event target stands in for the timer
                // firing.
                var timer = Regex.Match(http.Html, "\"enabled\":true,\"interval\":300000,\"uniqueID\":\"([^\"]*sessionTimer)\"");
                Assert.True(timer.Success);
                html = http.Post("__EVENTTARGET=" + timer.Groups[1].Value);
                Assert.Contains("Enter your user name to begin.", html);
                Assert.DoesNotContain("Hello Frank Black", html);
                // After the timeout the page comes back at the start with the timer no longer
                // enabled.
                Assert.DoesNotContain("\"enabled\":true", html);
            }
            finally
            {
                Restore("fblack");
            }
        }
    }
}
