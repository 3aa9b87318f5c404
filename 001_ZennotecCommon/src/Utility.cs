/*
 * Static helpers shared across the applications: lenient string, flag and number parsing
 * (DirectorySettings reads its attributes through these), HTML snippets, LDAP filter and DN
 * building, the licence and evaluation check, URL-safe encryption wrappers, hashing and timestamp
 * formatting. The licence check reads the key and install date through RegistryHelper and checks
 * the key through CryptoHelper. Most members are independent; the exceptions are the encrypt and
 * decrypt pair and the sortable date format, which must match on both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zennotec.Common
{
    public static class Utility
    {
        // The application names are the registry key names under SOFTWARE\Zennotec.
        public enum Application { DirectoryManager, DirectoryPassword, DirSearch, DirectoryUpdate, ExchangeAdmin }

        // Tab names are the appSettings elements that carry the tab's visible flag, and the group
        // attributes that authorize it.
        public enum Tab { all, userInformationTab, passwordManagementTab, identityVerificationTab, accountManagementTab, groupManagementTab }

        // Mode names are the AdvancedModeSettings elements and group attributes.
        public enum AdvancedMode { userCreation, userDeletion, groupManagement }

        // Names other than all are the userList/field attributes that select a field.
        public enum FieldType { all, All = all, UserList, UserListInitial, ExpandView, SearchFields, ExpandedView, SearchIndex }

        public enum LogonError { NoError, InvalidCredentials, PasswordExpired, UserMustChangePassword, UserAccountLocked }

        /// <summary>
        /// Remove is an alias with the same value as RemoveMember, so a comparison cannot tell the
        /// two apart.
        /// </summary>
        public enum GroupAction { Add, RemoveMember, Remove = RemoveMember }

        public enum VerificationOption { Authenticator, SecurityQuestion, EditSecurityQuestion }

        // Days a new install runs without a licence key, counted from its InstallDate.
        private const int EVALUATION_DAYS = 30;
        /// <summary>
        /// The InstallDate registry value must match this form exactly. Any other text counts as no
        /// evaluation.
        /// </summary>
        private const string INSTALL_DATE_FORMAT = "yyyy-MM-dd";
        /// <summary>
        /// GetSortableDateTime writes this form, and GetFullDateTime parses only this form back.
        /// </summary>
        private const string SORTABLE_DATE_FORMAT = "yyyyMMddHHmmss";

        public static bool IsTrue(string value)
        {
            // The value is trimmed, then "true" and "yes" in any case, or exactly "1", count as
            // true. null, "", "false", "on" and "2" are false.
            return value != null && (IsEqual(value.Trim(), "true") || value.Trim() == "1" || IsEqual(value.Trim(), "yes"));
        }

        public static bool IsEqual(string value1, string value2)
        {
            return string.Equals(value1, value2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsObjectEqual(object value1, object value2)
        {
            // Byte arrays, such as photos or GUIDs, compare by content because Equals would
            // compare references. Everything else uses object.Equals, so two nulls are equal, but
            // a boxed int 1 and a long 1 are not.
            if (value1 is byte[] bytes1 && value2 is byte[] bytes2)
            {
                return bytes1.SequenceEqual(bytes2);
            }
            return Equals(value1, value2);
        }

        public static int ConvertToInt(string value)
        {
            // TryParse leaves 0 whenever parsing fails. null, "", "abc" and out-of-range text give
            // 0, and " 12 " gives 12.
            int.TryParse(value, out int number);
            return number;
        }

        /// <summary>
        /// Each icon is markup with a trailing space so that text can follow. The continue icon
        /// further down has a leading space so that it can follow text.
        /// </summary>
        public static string GetErrorIcon() { return "<span class=\"icon icon-error\">&#10006;</span> "; }
        public static string GetWarningIcon() { return "<span class=\"icon icon-warning\">&#9888;</span> "; }
        public static string GetSuccessIcon() { return "<span class=\"icon icon-success\">&#10004;</span> "; }
        public static string GetInfoIcon() { return "<span class=\"icon icon-info\">&#8505;</span> "; }
        public static string GetContinueIcon() { return " <span class=\"icon icon-continue\">&#10148;</span>"; }
        public static string GetEditIcon() { return "<span class=\"icon icon-edit\">&#9998;</span> "; }

        public static string GetFormattedDomainName(string domainName)
        {
            // "example.test" gives "DC=example,DC=test". Empty parts from doubled or trailing dots
            // are dropped.
            return string.Join(",", domainName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(part => "DC=" + part));
        }

        // "OU=Sales,OU=People" or "Sales" become a DN prefix ending in a comma, ready to stand
        // before the domain's DC= parts; "" stays "".
        public static string GetFormattedOu(string ou)
        {
            // Trailing commas are cut before one is added, so "Sales," also gives "OU=Sales,".
            // null is treated as "".
            ou = (ou ?? "").Trim().TrimEnd(',');
            if (ou.Length == 0)
            {
                return "";
            }
            return (ou.Contains("=") ? ou : "OU=" + ou) + ",";
        }

        public static string GetVersion(Assembly assembly, bool fullVersion)
        {
            var version = assembly.GetName().Version;
            // The short form is major.minor only, for example "4.2".
            return fullVersion ? version.ToString() : version.ToString(2);
        }

        public static bool IsOddNumber(int number)
        {
            return number % 2 != 0;
        }

        public static List<string> GetRandomList(List<string> list)
        {
            // The list is shuffled by sorting on random keys. A new list is returned and the input
            // is left untouched.
            var random = new Random();
            return list.OrderBy(item => random.Next()).ToList();
        }

        public static string GetInitialFilter(bool showContacts, bool showDisabledUsers, bool showOnlyExchangeEnabledUsers, string accountFilterAttribute, string accountFilterValue, string customLdapFilter)
        {
            // The search boxes' object-type choice rewrites these user and contact clauses as text.
            var filter = new StringBuilder(showContacts ? "(|(&(objectCategory=Person)(objectClass=user))(&(objectCategory=Person)(objectClass=contact)))" : "(&(objectCategory=Person)(objectClass=user))");
            if (!showDisabledUsers)
            {
                // This bitwise-AND matching rule tests bit 2 of userAccountControl, the
                // disabled-account flag, so disabled accounts are excluded.
                filter.Append("(!(userAccountControl:1.2.840.113556.1.4.803:=2))");
            }
            if (showOnlyExchangeEnabledUsers)
            {
                // Keeps only entries that have an Exchange alias and are not hidden from address
                // lists.
                filter.Append("(mailNickName=*)(!(msExchHideFromAddressLists=TRUE))");
            }
            if (!string.IsNullOrEmpty(accountFilterAttribute) && !string.IsNullOrEmpty(accountFilterValue))
            {
                // Entries whose attribute equals the value are excluded. The value is inserted as
                // given, and nothing is added unless both the attribute and the value are set.
                filter.Append("(!(" + accountFilterAttribute + "=" + accountFilterValue + "))");
            }
            if (!string.IsNullOrEmpty(customLdapFilter))
            {
                // Appended as given, so it must be one or more complete parenthesized items.
                filter.Append(customLdapFilter);
            }
            return filter.ToString();
        }

        public static void DeletePhoto(object photoPath)
        {
            // Any value that is not a non-empty string does nothing.
            if (photoPath is string path && path.Length > 0)
            {
                DeleteFile(path);
            }
        }

        public static void DeleteFile(string path)
        {
            // A missing file is skipped. Errors from File.Delete itself, such as a locked file or
            // denied access, reach the caller.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Licence check for an application on a domain. licensed: a licence key is present;
        /// daysLeft: evaluation days left; fullEdition: the key is valid. Returns whether the
        /// application may run: with a key, when the key is valid; without, while the evaluation
        /// lasts.
        /// </summary>
        public static bool IsValidVersion(Application application, string domainName, out bool licensed, out int daysLeft, out bool fullEdition)
        {
            var registryHelper = new RegistryHelper(application, domainName, false);
            var key = registryHelper.LicenseKey;
            // An empty key means no licence, and the evaluation decides instead. With a key, the
            // evaluation is never consulted and daysLeft stays 0. Example: an invalid key gives
            // licensed true, fullEdition false and a return of false.
            licensed = key.Length > 0;
            fullEdition = false;
            daysLeft = 0;
            if (licensed)
            {
                fullEdition = IsValidLicenseKey(application, domainName, key);
                return fullEdition;
            }
            return IsValidEvaluation(application, domainName, out daysLeft);
        }

        // A key is the domain name encrypted with the application's name (CryptoHelper).
        public static bool IsValidLicenseKey(Application application, string domainName, string key)
        {
            try
            {
                // The key must decrypt, with the application's name, to the domain name, ignoring
                // case. Text that cannot be decrypted ends in the catch below as false.
                return IsEqual(CryptoHelper.Decrypt(key, application.ToString()), domainName);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidEvaluation(Application application, string domainName, out int daysLeft)
        {
            daysLeft = 0;
            var installDate = new RegistryHelper(application, domainName, false).InstallDate;
            if (DateTime.TryParseExact(installDate, INSTALL_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                // Example: an install date 10 days back gives 20 days left. On the install day
                // there are 30, and after 30 days or more the result is 0 or less, which returns
                // false. A missing or unparsable date leaves 0, which also returns false.
                daysLeft = EVALUATION_DAYS - (DateTime.Today - date.Date).Days;
            }
            return daysLeft > 0;
        }

        // Configured timeouts are in minutes; timers want milliseconds.
        public static int GetTimeout(string value)
        {
            // Example: "5" gives 300000 milliseconds. Text that is not a number gives 0.
            return ConvertToInt(value) * 60 * 1000;
        }

        public static string GetHtmlList(List<string> items)
        {
            var html = new StringBuilder("<ul>");
            foreach (var item in items)
            {
                // Items are inserted without HTML encoding, so they may carry markup such as the
                // icons above.
                html.Append("<li>" + item + "</li>");
            }
            return html.Append("</ul>").ToString();
        }

        // Base64 made safe for query strings and attributes.
        public static string GetEncryptedString(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            // '+', '/' and '=' become '-', '_' and '.'. GetDecryptedString reverses exactly this
            // mapping, so both must use the same key.
            return CryptoHelper.Encrypt(value, key).Replace('+', '-').Replace('/', '_').Replace('=', '.');
        }

        public static string GetDecryptedString(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return CryptoHelper.Decrypt(value.Replace('-', '+').Replace('_', '/').Replace('.', '='), key);
        }

        // keyed: HMAC-SHA256 with the key; otherwise SHA-256 of the value and key. Hex text, so
        // it stands in "question=answer;..." lists.
        public static string GetHashedValue(string value, string key, bool keyed)
        {
            byte[] hash;
            if (keyed)
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                {
                    hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
                }
            }
            else
            {
                using (var sha = SHA256.Create())
                {
                    // The unkeyed form hashes the value followed directly by the key, as one UTF-8
                    // string.
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value + key));
                }
            }
            // BitConverter writes upper-case pairs joined by dashes. Removing the dashes leaves 64
            // hex characters for the 32-byte hash.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        public static bool IsUPN(string userName)
        {
            return userName.Contains("@");
        }

        public static bool IsDomainLogin(string userName)
        {
            return userName.Contains("\\");
        }

        public static bool IsMatchRegex(string value, string pattern)
        {
            // The pattern is not anchored unless it anchors itself, so "\d+" matches "a1b".
            return Regex.IsMatch(value, pattern);
        }

        public static bool IsPhotoAttributeValid(string attribute)
        {
            // Only these two attribute names are accepted, in any case.
            return IsEqual(attribute, "thumbnailPhoto") || IsEqual(attribute, "jpegPhoto");
        }

        // The stand-in for Telerik.Web.UI takes no key.
        public static string GetTelerikWebUIKey()
        {
            return "";
        }

        public static string GetSortableDateTime()
        {
            // Uses local time, not UTC.
            return DateTime.Now.ToString(SORTABLE_DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        public static string GetFullDateTime(string date)
        {
            // Text that does not match the sortable form comes back unchanged. A match is shown in
            // the current culture's full date and time pattern.
            if (DateTime.TryParseExact(date, SORTABLE_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
            {
                return dateTime.ToString("F");
            }
            return date;
        }

        public static string GetLocalTime(DateTime date)
        {
            // A value with Kind Utc or Unspecified is treated as UTC and converted; a Local value
            // stays as it is.
            return date.ToLocalTime().ToString("F");
        }
    }
}
