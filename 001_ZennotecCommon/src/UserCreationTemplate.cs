/*
 * Loads one user creation template file and turns its sections into objects for a form.
 * GetFieldList reads the field elements of the section named by fieldType into Field objects. It
 * fills fixed display settings only for the generatedFields section and a default value for the
 * other sections. GetGroupList returns the template's group names, while Template and
 * EmailNotification expose raw XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zennotec.Common
{
    public class UserCreationTemplate
    {
        private readonly XElement _root;
        public XElement Template { get { return _root; } }
        public XElement EmailNotification { get { return _root.Element("emailNotification"); } }

        public UserCreationTemplate(string filePath)
        {
            _root = XElement.Load(filePath);
        }

        public List<Field> GetFieldList(string fieldType, string objectType)
        {
            var fields = new List<Field>();

            IEnumerable<XElement> sourceFields;
            // The fields section is always taken whole; for any other section, the object type
            // decides the filtering.
            if (fieldType == "fields")
            {
                sourceFields = _root.Element(fieldType).Elements("field").Select(f => f);
            }
            else
            {
                // Skip the required fields.
                if (objectType == "user")
                {
                    sourceFields = _root.Element(fieldType).Elements("field").Select(f => f);
                }
                else
                {
                    // For any object type other than user, fields whose attribute names the
                    // account name or principal name are dropped. Every field here must have an
                    // attribute attribute, or the filter throws.
                    sourceFields =
                        _root.Element(fieldType)
                              .Elements("field")
                              .Where(f => !Utility.IsEqual(f.Attribute("attribute").Value, "samaccountname"))
                              .Where(f => !Utility.IsEqual(f.Attribute("attribute").Value, "userPrincipalName"));
                }
            }

            foreach (var sourceField in sourceFields)
            {
                // The required attribute is mandatory, because casting a missing XAttribute to
                // bool throws ArgumentNullException. Every field starts editable.
                var field = new Field
                {
                    Id = sourceField.Attribute("id").Value.ToLower(),
                    Required = (bool)sourceField.Attribute("required"),
                    Editable = true
                };
                
                // Generated fields get fixed settings: single-line text, 100 characters, no mask
                // or validation, and an empty default. Label, attribute and format come from the
                // file, and lowerCase is false when absent.
                if (fieldType == "generatedFields")
                {
                    field.Label = sourceField.Attribute("label").Value;
                    field.Attribute = sourceField.Attribute("attribute").Value;
                    field.ExternalType = "text";
                    field.Format = sourceField.Attribute("format").Value;
                    field.LowerCase = sourceField.Attribute("lowerCase") != null && (bool) sourceField.Attribute("lowerCase");
                    field.MaxLength = 100;
                    field.MultiLine = false;
                    field.DoubleWide = false;
                    field.SetAssistantPhone = false;
                    field.SetPhoneValidation = false;
                    field.Mask = "";
                    field.Example = "";
                    field.RegexValidation = "";
                    field.FormatExample = "";
                    field.DefaultValue = "";
                }
                else
                {
                    // Actually check for Attribute in case I entered the wrong value.
                    if (sourceField.Attribute("value") != null)
                    {
                        field.DefaultValue = sourceField.Attribute("value").Value;
                    }
                    else
                    {
                        field.DefaultValue = "";
                    }
                }


                // Fields keep the order of their elements in the file.
                fields.Add(field);
            }


            return fields;
        }

        public List<string> GetGroupList()
        {
            var groupList = new List<string>();
            // Groups are read from every groups element under the root. Names that are blank after
            // trimming are skipped, and the rest are returned trimmed, so " Sales " becomes
            // "Sales".
            var groups = _root.Elements("groups").Elements("group").Where(g => g.Attribute("name").Value.Trim().Length > 0);

            foreach (var group in groups)
            {
                groupList.Add(group.Attribute("name").Value.Trim());
            }


            return groupList;
        }
    }
}
