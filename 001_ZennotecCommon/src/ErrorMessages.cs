/*
 * Builds the user-facing error texts. Most are fixed sentences. A few insert the product name
 * chosen at construction, and some insert names, paths or lists passed in by the caller.
 */
using System;

namespace Zennotec.Common
{
    /// <summary>
    /// Texts of the error messages the applications show.
    /// </summary>
    public class ErrorMessages
    {
        /// <summary>
        /// The parameterless constructor leaves this generic name, so its licence messages read
        /// "The application".
        /// </summary>
        private readonly string _product = "The application";

        public ErrorMessages()
        {
        }

        /// <summary>
        /// The pattern puts a space only where a lower-case letter is followed by an upper-case
        /// one. DirectoryPassword becomes "Directory Password" and ExchangeAdmin becomes "Exchange
        /// Admin".
        /// </summary>
        public ErrorMessages(Utility.Application application)
        {
            // "DirectoryManager" reads "Directory Manager"; the key name DirSearch is Directory Search.
            _product = application == Utility.Application.DirSearch ? "Directory Search"
                : System.Text.RegularExpressions.Regex.Replace(application.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// A non-empty caller message wins over the exception. Example: (ex, "") gives ex.Message,
        /// and (null, null) gives the generic sentence.
        /// </summary>
        public string GetErrorMessage(Exception ex, string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                return message;
            }
            return ex == null ? "An unexpected error occurred." : ex.Message;
        }

        public string GetExpirationErrorMessage()
        {
            // The product name is the spaced form set at construction.
            return "The evaluation period of " + _product + " has expired. Please contact your administrator for a licence key.";
        }

        public string GetInvalidKeyErrorMessage(string domainName)
        {
            // The domain name is inserted exactly as passed.
            return "The licence key of " + _product + " is not valid for the domain " + domainName + ".";
        }

        public string GetInvalidServiceAccountErrorMessage()
        {
            // This text and the ones after it, up to the OU message, are fixed and take neither
            // arguments nor the product name.
            return "The service account's user name or password is incorrect. Please check the configuration.";
        }

        public string GetServerNotOperationalErrorMessage()
        {
            return "The directory server is not operational. Please check the domain controller in the configuration.";
        }

        public string GetServerCouldNotBeContactedErrorMessage()
        {
            return "The directory server could not be contacted. Please check the domain controller in the configuration.";
        }

        public string GetServiceAccountAccessDeniedErrorMessage()
        {
            return "Access denied: the service account has no right to make this change.";
        }

        public string GetInvalidAttributeErrorMessage()
        {
            return "A configured directory attribute or value does not exist. Please check the directory settings.";
        }

        public string GetInvalidPasswordRequestErrorMessage()
        {
            return "The password was not accepted. It does not meet the domain's password policy.";
        }

        public string GetUnavailableLdapServerErrorMessage()
        {
            return "The LDAP server is unavailable. The password could not be changed.";
        }

        public string GetInvalidPhotoAttributeErrorMessage()
        {
            return "The configured photo attribute is not valid. Use thumbnailPhoto or jpegPhoto.";
        }

        public string GetPhotoFolderAccessDeniedErrorMessage()
        {
            return "Access to the photo folder is denied. Please check the folder's permissions.";
        }

        public string GetMissingM365ConnectionErrorMessage()
        {
            return "The Microsoft 365 connection is not configured, so the photo could not be updated in Microsoft 365.";
        }

        public string GetMissingSmtpServerErrorMessage()
        {
            return "No SMTP server is configured for email notifications.";
        }

        public string GetMissingSenderAddressErrorMessage()
        {
            return "No sender address is configured for email notifications.";
        }

        public string GetInvalidOuNameErrorMessage(string ouName)
        {
            // The OU name is inserted as given, with no formatting into a DN.
            return "The organizational unit " + ouName + " does not exist.";
        }

        public string GetInvalidPasswordSettingsErrorMessage(Utility.Application application, string version)
        {
            // Unlike the licence messages, this uses the enum's raw name, so DirectoryManager
            // appears without a space.
            return "The password settings file is not valid for " + application + " version " + version + ".";
        }

        public string GetPasswordSettingsNotFoundErrorMessage(string filePath, string version)
        {
            // Both the path and the version are shown as passed.
            return "The password settings file " + filePath + " (version " + version + ") was not found.";
        }

        public string GetUserCreationTemplateNotFoundErrorMessage(string templatePath)
        {
            return "The user creation template " + templatePath + " was not found.";
        }

        public string GetInvalidUserCreationTemplateErrorMessage(string templateName, string invalidOuName, System.Collections.Generic.List<string> invalidGroups, System.Collections.Generic.List<string> missingFields)
        {
            // Each later sentence is added only when its part is non-empty. Example: ("New", "",
            // ["Sales","HR"], null) gives "The user creation template New is not valid. Unknown
            // groups: Sales, HR."
            var message = "The user creation template " + templateName + " is not valid.";
            if (!string.IsNullOrEmpty(invalidOuName))
            {
                message += " Unknown organizational unit: " + invalidOuName + ".";
            }
            if (invalidGroups != null && invalidGroups.Count > 0)
            {
                message += " Unknown groups: " + string.Join(", ", invalidGroups) + ".";
            }
            if (missingFields != null && missingFields.Count > 0)
            {
                message += " Fields missing from the directory settings: " + string.Join(", ", missingFields) + ".";
            }
            // With no invalid parts, only the first sentence remains.
            return message;
        }
    }
}
