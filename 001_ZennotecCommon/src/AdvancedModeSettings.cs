/*
 * Loads an advanced-mode XML configuration and exposes its sections as raw XElements for callers
 * to read. Access checks run from IsAuthorizedUser through GetAuthorizedUserGroups. That method
 * uses the name of the requested mode in two ways: as a child element holding a visible switch,
 * and as a per-group attribute marking which groups may use that mode. GetTemplateList turns the
 * user creation templates into a name and file table.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Zennotec.Common
{
    public class AdvancedModeSettings
    {
        private readonly XElement _advModeSettings;
        
        /// <summary>
        /// The explicit bool cast parses XML boolean text such as true, false, 1 or 0, and it
        /// throws if the enabled attribute is missing.
        /// </summary>
        public bool Enabled { get { return (bool)_advModeSettings.Attribute("enabled"); } }

        public XElement AuthorizedUserGroups { get { return _advModeSettings.Element("authorizedUserGroups"); } }

        public XElement UserCreation { get { return _advModeSettings.Element("userCreation"); } }

        public XElement UserDeletion { get { return _advModeSettings.Element("userDeletion"); } }

        /// <summary>
        /// This depends on userDeletion existing; without that element this getter throws
        /// NullReferenceException.
        /// </summary>
        public XElement SoftDeletion { get { return UserDeletion.Element("softDeletion"); } }

        public XElement GroupManagement { get { return _advModeSettings.Element("groupManagement"); } }

        public AdvancedModeSettings(string filePath)
        {
            _advModeSettings = XElement.Load(filePath);
        }

        public DataTable GetTemplateList()
        {
            var dt = new DataTable();

            dt.Columns.Add(new DataColumn("name", typeof(string)));
            dt.Columns.Add(new DataColumn("file", typeof(string)));

            DataRow dr;
            // Each template under userCreation/templates becomes one row, and both its name and
            // file attributes must be present.
            var templates = UserCreation.Element("templates").Elements("template");
            foreach (var template in templates)
            {
                dr = dt.NewRow();
                dr["name"] = template.Attribute("name").Value;
                dr["file"] = template.Attribute("file").Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        public bool IsAuthorizedUser(List<string> userGroups, Utility.AdvancedMode mode)
        {
            var isAuthorizedUser = false;
            var authorizedGroups = GetAuthorizedUserGroups(mode);

            // An empty authorized list, which includes a mode whose visible switch is off, denies
            // everyone.
            if (authorizedGroups.Count > 0)
            {
                // Listing DOMAIN USERS grants the mode to every caller without looking at
                // userGroups. Otherwise the caller's groups are uppercased to match the stored
                // names, so a user group Admins matches a configured " admins ".
                if(authorizedGroups.Contains("DOMAIN USERS"))
                {
                    isAuthorizedUser = true;
                }
                else
                {
                    foreach (var userGroup in userGroups)
                    {
                        if (authorizedGroups.Contains(userGroup.ToUpper()))
                        {
                            isAuthorizedUser = true;
                            break;
                        }
                    }
                }
            }

            return isAuthorizedUser;
        }

        private List<string> GetAuthorizedUserGroups(Utility.AdvancedMode mode)
        {
            string modeName = mode.ToString();
            var authorizedGroups = new List<string>();

            // The mode's element must exist with a visible attribute, or this throws
            // NullReferenceException; when visible is not true, no groups are returned.
            if (Utility.IsTrue(_advModeSettings.Element(modeName).Attribute("visible").Value))
            {
                var groupList = AuthorizedUserGroups.Elements("group")
                    .Where(groupElement => groupElement.Attribute(modeName) != null && Utility.IsTrue(groupElement.Attribute(modeName).Value));

                foreach (var groupElement in groupList)
                {
                    // Names are trimmed, uppercased and kept once each, so " Admins " and "ADMINS"
                    // collapse into one entry.
                    var groupName = groupElement.Attribute("name").Value.Trim().ToUpper();

                    if (!authorizedGroups.Contains(groupName))
                    {
                        authorizedGroups.Add(groupName);
                    }
                }
            }

            return authorizedGroups;
        }

        private string GetAttributeValue(XAttribute attribute)
        {
            // Returns an empty string instead of null when the attribute is absent.
            var attributeValue = "";

            if (attribute != null)
            {
                attributeValue = attribute.Value;
            }

            return attributeValue;
        }
    }
}
