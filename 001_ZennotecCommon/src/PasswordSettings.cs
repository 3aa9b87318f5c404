using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using System.Text;
using System.Linq;

namespace Zennotec.Common
{
    /// <summary>
    /// Wraps one password settings XML file that the constructor loads once. Every property reads
    /// from that in-memory tree, so later edits to the file are not seen. Properties that return
    /// Element directly give null when their element is absent.
    /// </summary>
    public class PasswordSettings
    {
        private readonly XElement _passwordSettings;

        /// <summary>
        /// Gets the password policies XML data.
        /// </summary>
        public XElement PasswordPolicies
        {
            get
            {
                return _passwordSettings.Element("passwordPolicies");
            }
        }

        /// <summary>
        /// Gets the password strength indicator XML data.
        /// </summary>
        public XElement PasswordStrengthIndicator
        {
            get
            {
                return _passwordSettings.Element("passwordStrengthIndicator");
            }
        }

        /// <summary>
        /// Gets the blocked strings XML data.
        /// </summary>
        public XElement BlockedStrings
        {
            get
            {
                return _passwordSettings.Element("blockedStrings");
            }
        }

        /// <summary>
        /// Gets the identity verification XML data.
        /// </summary>
        public XElement IdentityVerification
        {
            get
            {
                return _passwordSettings.Element("identityVerification");
            }
        }

        /// <summary>
        /// Gets the security questions XML data.
        /// </summary>
        public XElement SecurityQuestions
        {
            get
            {
                // Requires the identityVerification section. When it is absent,
                // IdentityVerification is null and this getter throws NullReferenceException.
                return IdentityVerification.Element("securityQuestions");
            }
        }

        /// <summary>
        /// Gets the security questions and answers LDAP attribute.
        /// </summary>
        public string SecurityQuestionsAttribute
        {
            // The attribute name depends on the layout: "attribute" under
            // identityVerification/securityQuestions, or "questionsAndAnswersAttribute" on a
            // top-level securityQuestions element.
            get
            {
                // Identity verification section takes precedence
                if (IdentityVerification != null)
                {
                    return SecurityQuestions.Attribute("attribute").Value;
                }
                else
                {
                    // Fallback to older version
                    return _passwordSettings.Element("securityQuestions").Attribute("questionsAndAnswersAttribute").Value;
                }
            }
        }

        /// <summary>
        /// Gets the authenticator app XML data.
        /// </summary>
        public XElement AuthenticatorApp
        {
            get
            {
                // Same precondition as SecurityQuestions: identityVerification must exist.
                return IdentityVerification.Element("authenticatorApp");
            }
        }

        /// <summary>
        /// Creates a instance of the PasswordSettings class.
        /// </summary>
        /// <param name="filePath">The path to the password XML settings file.</param>
        public PasswordSettings(string filePath)
        {
            // XElement.Load throws on a missing file or malformed XML, so construction fails
            // rather than giving a partly usable object.
            _passwordSettings = XElement.Load(filePath);
        }

        /// <summary>
        /// Gets the password policies.
        /// </summary>
        /// <param name="regexValidation">The regular expression to validate the password.</param>
        /// <param name="passwordLength">The minimum number of characters designated by policy.</param>
        /// <param name="lowerCaseCharacters">The number of lower case letters designated by policy.</param>
        /// <param name="upperCaseCharacters">The number of upper case letters designated by policy.</param>
        /// <param name="numericCharacters">The number of numeric characters designated by policy.</param>
        /// <param name="specialCharacters">The number of special characters designated by policy.</param>
        /// <returns>An html unordered list of password policies.</returns>
        public string GetPasswordPolicies(out string regexValidation, out int passwordLength, out int lowerCaseCharacters,
            out int upperCaseCharacters, out int numericCharacters, out int specialCharacters)
        {
            // All seven policy elements and their value attributes must exist, or the reads below
            // throw NullReferenceException. Element names are matched exactly, including case.
            XElement length = PasswordPolicies.Element("minimumPasswordLength");
            XElement lowerCase = PasswordPolicies.Element("minimumLowercaseLetters");
            XElement upperCase = PasswordPolicies.Element("minimumUppercaseLetters");
            XElement numeric = PasswordPolicies.Element("minimumNumericCharactors");
            XElement special = PasswordPolicies.Element("minimumSpecialCharacters");
            XElement unique = PasswordPolicies.Element("minimumUniquePasswords");
            XElement age = PasswordPolicies.Element("minimumPasswordAge");

            passwordLength = Utility.ConvertToInt(length.Attribute("value").Value);
            lowerCaseCharacters = Utility.ConvertToInt(lowerCase.Attribute("value").Value);
            upperCaseCharacters = Utility.ConvertToInt(upperCase.Attribute("value").Value);
            numericCharacters = Utility.ConvertToInt(numeric.Attribute("value").Value);
            specialCharacters = Utility.ConvertToInt(special.Attribute("value").Value);

            // The list order is fixed: length, lower, upper, numeric, special, unique, age, then
            // each additionalPolicy in document order. A rule is listed only when its value is
            // above zero. additionalPolicy entries are always listed and take no part in the
            // regex.
            List<string> passwordPolicyList = new List<string>();

            if (passwordLength > 0)
            {
                passwordPolicyList.Add(length.Attribute("text").Value);
            }

            if (lowerCaseCharacters > 0)
            {
                passwordPolicyList.Add(lowerCase.Attribute("text").Value);
            }

            if (upperCaseCharacters > 0)
            {
                passwordPolicyList.Add(upperCase.Attribute("text").Value);
            }

            if (numericCharacters > 0)
            {
                passwordPolicyList.Add(numeric.Attribute("text").Value);
            }

            if (specialCharacters > 0)
            {
                passwordPolicyList.Add(special.Attribute("text").Value);
            }

            // The unique-password count and minimum age are only listed. They are not returned and
            // are not part of the pattern.
            if (Utility.ConvertToInt(unique.Attribute("value").Value) > 0)
                passwordPolicyList.Add(unique.Attribute("text").Value);

            if (Utility.ConvertToInt(age.Attribute("value").Value) > 0)
                passwordPolicyList.Add(age.Attribute("text").Value);

            var additionalPolicies = from additionalPolicy in PasswordPolicies.Elements("additionalPolicy")
                                     select additionalPolicy;
            foreach (XElement policy in additionalPolicies)
            {
                passwordPolicyList.Add(policy.Attribute("text").Value);
            }

            StringBuilder regexBuilder = new StringBuilder();
            // Each lookahead checks a count without consuming input, so every group tests the
            // whole password. A count of zero gives {0,}, which always matches, so a zero setting
            // drops out. With length 8 and one lowercase letter this gives
            // "^(?=.{8,})(?=(.*[a-z].*){1,})".
            string lengthGroup = "^(?=.{" + passwordLength.ToString() + ",})";
            string lowerGroup = "(?=(.*[a-z].*){" + lowerCaseCharacters.ToString() + ",})";
            string upperGroup = "(?=(.*[A-Z].*){" + upperCaseCharacters.ToString() + ",})";
            string numericGroup = "(?=(.*[0-9].*){" + numericCharacters.ToString() + ",})";
            // \W matches any character that is not a letter, digit or underscore. So "_" is not
            // special, and in .NET non-ASCII letters are not special either. [a-z] and [A-Z] are
            // ASCII only, so accented letters count toward neither case.
            string specialGroup = "(?=(.*\\W.*){" + specialCharacters.ToString() + ",})";

            // The explicit bool conversion throws if the attribute is missing. Otherwise it parses
            // the text as an XML boolean such as "true", "false", "1" or "0".
            if ((bool)PasswordPolicies.Attribute("useMicrosoftComplexity"))
            {
                // Must have three of the above four requirements.
                regexBuilder.Append(lengthGroup);
                // Length is required in every branch. The group offers four alternatives, each
                // requiring a different three of lower, upper, numeric and special. With length 8
                // and all counts 1, "Abcdefg1" passes through the lower, upper and numeric branch.
                regexBuilder.Append("(");
                regexBuilder.Append(lowerGroup);
                regexBuilder.Append(upperGroup);
                regexBuilder.Append(numericGroup);

                regexBuilder.Append("|");
                regexBuilder.Append(lowerGroup);
                regexBuilder.Append(upperGroup);
                regexBuilder.Append(specialGroup);

                regexBuilder.Append("|");
                regexBuilder.Append(lowerGroup);
                regexBuilder.Append(numericGroup);
                regexBuilder.Append(specialGroup);

                regexBuilder.Append("|");
                regexBuilder.Append(upperGroup);
                regexBuilder.Append(numericGroup);
                regexBuilder.Append(specialGroup);

                // The trailing ".*$" makes the match run to the end of the input, because the
                // lookaheads consume nothing.
                regexBuilder.Append(").*$");
            }
            else
            {
                // Otherwise all four requirements must be met.
                regexBuilder.Append(lengthGroup);
                regexBuilder.Append(lowerGroup);
                regexBuilder.Append(upperGroup);
                regexBuilder.Append(numericGroup);
                regexBuilder.Append(specialGroup);
                regexBuilder.Append(".*$");
            }

            // Matching must be case-sensitive for the letter classes to count separately. With
            // IgnoreCase, [a-z] would also match capitals.
            regexValidation = regexBuilder.ToString();

            // Return an unordered list of items.
            return Utility.GetHtmlList(passwordPolicyList);
        }

        /// <summary>
        /// Gets the security questions list.
        /// </summary>
        /// <returns>The dataset text/value pairs.</returns>
        public DataTable GetDataSource()
        {
            // The first row is the defaultValue prompt, followed by one row per child of
            // securityQuestions in document order. Text and value hold the same string, so the
            // selected value is the question text itself.
            DataTable dataSource = new DataTable();
            dataSource.Columns.Add(new DataColumn("text", typeof(string)));
            dataSource.Columns.Add(new DataColumn("value", typeof(string)));

            DataRow dataRow = dataSource.NewRow();

            string defaultValue = SecurityQuestions.Attribute("defaultValue").Value;
            dataRow["text"] = defaultValue;
            dataRow["value"] = defaultValue;
            dataSource.Rows.Add(dataRow);

            // Elements() takes every child regardless of its name.
            foreach (XElement question in SecurityQuestions.Elements())
            {
                dataRow = dataSource.NewRow();
                dataRow["text"] = question.Value;
                dataRow["value"] = question.Value;
                dataSource.Rows.Add(dataRow);
            }

            return dataSource;
        }

        /// <summary>
        /// Gets the respective security questions  
        /// </summary>
        /// <returns>The list of security questions.</returns>
        public List<string> GetQuestionList()
        {
            // Unlike GetDataSource, no default prompt row is added here. The final order comes
            // from Utility.GetRandomList.
            List<string> questionList = new List<string>();
            foreach (XElement question in SecurityQuestions.Elements())
            {
                questionList.Add(question.Value);
            }
            questionList = Utility.GetRandomList(questionList);

            return questionList;
        }

        /// <summary>
        /// Evaluates whether the password contains the user account name.
        /// </summary>
        /// <param name="userName">The user account name to search.</param>
        /// <param name="password">The password to evaluate.</param>
        /// <returns>True if the password contains a user account name; false if not.</returns>
        public bool ContainsUserName(string userName, string password)
        {
            bool userNameFound = false;

            // Both sides are upper-cased to make the check case-insensitive. ToUpper uses the
            // current culture, so the result can vary with it.
            password = password.ToUpper();

            // The name is checked only when blockUserName is true. A missing attribute makes the
            // bool conversion throw.
            if ((bool)BlockedStrings.Attribute("blockUserName") && password.Contains(userName.ToUpper()))
            {
                userNameFound = true;
            }

            return userNameFound;
        }

        /// <summary>
        /// Evaluates whether the password contains any of the blocked strings.
        /// </summary>
        /// <param name="password">The password to search.</param>
        /// <param name="foundBlockedString">Outputs the blocked string found.</param>
        /// <returns>True if the password contains any blocked strings; otherwise, false.</returns>
        public bool ContainsBlockedString(string password, out string foundBlockedString)
        {
            bool isFound = false;
            // Stays empty when no blocked string is found.
            foundBlockedString = "";

            // Matches the upper-casing applied in GetBlockedStringList.
            password = password.ToUpper();
            List<string> blockedStrings = GetBlockedStringList();
            // The first blocked string in document order that occurs wins, and later matches are
            // not reported. The reported string is the upper-cased form, not the text as written
            // in the XML.
            foreach (string blockedString in blockedStrings)
            {
                if (password.Contains(blockedString))
                {
                    isFound = true;
                    foundBlockedString = blockedString;
                    break;
                }
            }

            return isFound;
        }

        /// <summary>
        /// Creates a list of blocked strings that may not be used as part of the new password.
        /// </summary>
        /// <returns>The list of blocked strings.</returns>
        private List<string> GetBlockedStringList()
        {
            List<string> items = new List<string>();

            // Every child of blockedStrings is taken, and its text is upper-cased once here to
            // compare against the upper-cased password.
            var blockedStrings = from blockedString in BlockedStrings.Elements()
                               select blockedString.Value.ToUpper();

            foreach (var blockedString in blockedStrings)
            {
                items.Add(blockedString);
            }

            return items;
        }
    }
}
