/*
 * Exposes directory contact objects as an AccountManagement principal. The class attributes bind
 * it to objectClass contact with CN-based names, and each property reads or writes one raw
 * attribute through the extension methods.
 */
using System.DirectoryServices.AccountManagement;

namespace Zennotec.Common
{
    [DirectoryObjectClass("contact")]
    [DirectoryRdnPrefix("CN")]
    public class ContactPrincipal : InheritablePrincipal<ContactPrincipal>
    {
        public ContactPrincipal(PrincipalContext context) : base(context) { }

        [DirectoryProperty("givenName")]
        public string GivenName
        {
            get => GetProperty("givenName");
        }

        [DirectoryProperty("sn")]
        public string Surname
        {
            get => GetProperty("sn");
        }

        [DirectoryProperty("mail")]
        public string EmailAddress
        {
            get => GetProperty("mail");
            set => ExtensionSet("mail", value);
        }

        [DirectoryProperty("manager")]
        public string Manager
        {
            get => GetProperty("manager");
            set => ExtensionSet("manager", value);
        }

        /// <summary>
        /// Returns the first stored value as text, or an empty string when the attribute has no
        /// value.
        /// </summary>
        public string GetProperty(string propertyName)
        {
            string propertyValue = "";
            object[] values = ExtensionGet(propertyName);
            if (values.Length > 0)
            {
                propertyValue = values[0].ToString();
            }
            return propertyValue;
        }
    }
}
