/*
 * Loads the directory settings XML once and turns its elements into the Field, Photo and Section
 * objects, value tables and lookups the applications use. Every public method reads from the same
 * loaded root on each call, so results are built fresh and nothing is cached between calls. Field
 * references in sections and templates are resolved through GetField, which finds a definition by
 * id ignoring case. Three small readers, Text, Flag and Number, give each attribute its default:
 * missing text becomes "", a missing flag false, a missing number 0.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Zennotec.Common
{
    /// <summary>
    /// Reads ~/Settings/DirectorySettings.xml:
    /// <code>
    /// &lt;directorySettings&gt;
    ///   &lt;photo id attribute label editable height width quality defaultValue/&gt;
    ///   &lt;office365Photo enabled attribute width height quality/&gt;
    ///   &lt;fields&gt;&lt;field id attribute label type [editable required maxLength multiLine doubleWide
    ///     horizontalForm regexValidation formatExample example mask defaultValue setAssistantPhone
    ///     setPhoneValidation hyperlinkType]&gt; [&lt;value text value/&gt;...] &lt;/field&gt;...&lt;/fields&gt;
    ///   &lt;sections&gt;&lt;section id label [photo="true"]&gt; [&lt;note visible&gt;text&lt;/note&gt;]
    ///     &lt;field id/&gt;... &lt;/section&gt;...&lt;/sections&gt;
    ///   &lt;countries&gt;&lt;country text value countryCode [regex formatExample]/&gt;...&lt;/countries&gt;
    ///   &lt;countryPhoneValidation&gt;&lt;field id/&gt;...&lt;/countryPhoneValidation&gt;
    /// &lt;/directorySettings&gt;
    /// </code>
    /// Field ids are lower case. Optional attributes default to false, 0 or "".
    /// </summary>
    public class DirectorySettings
    {
        /// <summary>
        /// Root of the document read in the constructor. Every getter reads from it again, so each
        /// call returns new objects that a caller may change without affecting later calls.
        /// </summary>
        private readonly XElement _root;

        public DirectorySettings(string filePath)
        {
            // The file is read only here. A missing or malformed file makes construction throw,
            // before any getter can run.
            _root = XDocument.Load(filePath).Root;
        }

        public XElement Office365Photo
        {
            // The raw element, or null when the file has none. Callers read its enabled, attribute
            // and size attributes themselves.
            get { return _root.Element("office365Photo"); }
        }

        public List<Section> GetSectionList()
        {
            var sections = new List<Section>();
            // The file needs a sections element, because its Elements call is made without a null
            // check. Sections come back in file order.
            foreach (var section in _root.Element("sections").Elements("section"))
            {
                var note = section.Element("note");
                // The photo is attached only when photo is "true", "1" or "yes" in any case. A
                // field id with no definition under fields is dropped from the section. A missing
                // note gives an invisible note with an empty message.
                sections.Add(new Section
                {
                    Id = Text(section, "id"),
                    Label = Text(section, "label"),
                    Photo = Flag(section, "photo") ? GetPhotoField() : null,
                    Fields = section.Elements("field").Select(field => GetField(Text(field, "id"))).Where(field => field != null).ToList(),
                    Note = new Note { Visible = note != null && Flag(note, "visible"), Message = note == null ? "" : note.Value }
                });
            }
            return sections;
        }

        public Field GetField(string id)
        {
            // The lookup ignores case, so "Mail" and "mail" find the same definition. An id with
            // no definition gives null, and callers such as GetFieldList rely on that.
            var element = FindField(id);
            if (element == null)
            {
                return null;
            }
            var hyperlinkType = Text(element, "hyperlinkType");
            // ExternalType falls back to "Text" only when the type attribute is absent; type=""
            // gives "". HyperlinkType is the one text value where empty becomes null. The Id is
            // lower-cased whatever the file says.
            return new Field
            {
                Id = Text(element, "id").ToLower(),
                Attribute = Text(element, "attribute"),
                Label = Text(element, "label"),
                ExternalType = element.Attribute("type") == null ? "Text" : Text(element, "type"),
                Editable = Flag(element, "editable"),
                Required = Flag(element, "required"),
                MaxLength = Number(element, "maxLength"),
                MultiLine = Flag(element, "multiLine"),
                DoubleWide = Flag(element, "doubleWide"),
                HorizontalForm = Flag(element, "horizontalForm"),
                RegexValidation = Text(element, "regexValidation"),
                FormatExample = Text(element, "formatExample"),
                Example = Text(element, "example"),
                Mask = Text(element, "mask"),
                DefaultValue = Text(element, "defaultValue"),
                SetAssistantPhone = Flag(element, "setAssistantPhone"),
                SetPhoneValidation = Flag(element, "setPhoneValidation"),
                HyperlinkType = hyperlinkType.Length > 0 ? hyperlinkType : null
            };
        }

        public Photo GetPhotoField()
        {
            // A missing photo element gives null. Height, width and quality that are absent or not
            // numeric become 0.
            var photo = _root.Element("photo");
            if (photo == null)
            {
                return null;
            }
            return new Photo
            {
                Id = Text(photo, "id"),
                Attribute = Text(photo, "attribute"),
                Label = Text(photo, "label"),
                Editable = Flag(photo, "editable"),
                Height = Number(photo, "height"),
                Width = Number(photo, "width"),
                Quality = Number(photo, "quality"),
                DefaultValue = Text(photo, "defaultValue")
            };
        }

        /// <summary>
        /// Template fields (id, required, default value) completed with their directory
        /// definitions; fields the directory settings don't define (generated ones) stay as they
        /// are.
        /// </summary>
        public List<Field> GetFieldList(List<Field> templateFields)
        {
            // The result keeps the template's order and has one entry for each template field.
            var fields = new List<Field>();
            foreach (var templateField in templateFields)
            {
                // GetField builds a new Field, so the overrides below never change the settings
                // themselves.
                var field = GetField(templateField.Id);
                if (field == null)
                {
                    // A field the settings don't define goes in as the very template object, with
                    // no directory data added.
                    fields.Add(templateField);
                    continue;
                }
                // Required and Editable always come from the template, even when it says false.
                // The default value is taken from the template only when it is non-empty. Example:
                // a template field {Id "mail", Required true, DefaultValue ""} gives the
                // directory's mail definition with Required true and the directory's own
                // defaultValue.
                field.Required = templateField.Required;
                field.Editable = templateField.Editable;
                if (!string.IsNullOrEmpty(templateField.DefaultValue))
                {
                    field.DefaultValue = templateField.DefaultValue;
                }
                fields.Add(field);
            }
            return fields;
        }

        /// <summary>
        /// The table has the columns text and value, with one row for each value child in file
        /// order. It is empty when the field is unknown or lists no values.
        /// </summary>
        public DataTable GetValueList(string fieldId)
        {
            var table = NewValueTable();
            var field = FindField(fieldId);
            if (field != null)
            {
                foreach (var value in field.Elements("value"))
                {
                    table.Rows.Add(Text(value, "text"), Text(value, "value"));
                }
            }
            return table;
        }

        public DataTable GetCountryValueList(string fieldId)
        {
            var table = NewValueTable();
            // A third column holds each country's countryCode. Rows follow the order of the
            // countries element, which must be present.
            table.Columns.Add("countryCode");
            foreach (var country in _root.Element("countries").Elements("country"))
            {
                table.Rows.Add(Text(country, "text"), Text(country, "value"), Text(country, "countryCode"));
            }
            return table;
        }

        public Dictionary<string, string> GetValueListByAttribute(string attribute)
        {
            var list = new Dictionary<string, string>();
            // The first field whose attribute matches, ignoring case, wins.
            var field = _root.Element("fields").Elements("field").FirstOrDefault(f => Utility.IsEqual(Text(f, "attribute"), attribute));
            if (field != null)
            {
                foreach (var value in field.Elements("value"))
                {
                    // The key is value and the entry is text. A repeated value keeps its last
                    // text. Keys compare case-sensitively, because the dictionary uses the default
                    // comparer.
                    list[Text(value, "value")] = Text(value, "text");
                }
            }
            return list;
        }

        public string GetRegexValidation(string countryCode, out string formatExample)
        {
            // The country is matched on its value attribute, not on countryCode, ignoring case. An
            // unknown country gives "" for both the pattern and the example.
            var country = _root.Element("countries").Elements("country").FirstOrDefault(c => Utility.IsEqual(Text(c, "value"), countryCode));
            formatExample = country == null ? "" : Text(country, "formatExample");
            return country == null ? "" : Text(country, "regex");
        }

        public List<string> GetCountryPhoneValidationList()
        {
            var list = _root.Element("countryPhoneValidation");
            // The section is optional; without it the list is empty. Ids are lower-cased so they
            // compare equal to the Id that GetField sets.
            return list == null ? new List<string>() : list.Elements("field").Select(f => Text(f, "id").ToLower()).ToList();
        }

        private XElement FindField(string id)
        {
            return _root.Element("fields").Elements("field").FirstOrDefault(f => Utility.IsEqual(Text(f, "id"), id));
        }

        private static DataTable NewValueTable()
        {
            var table = new DataTable();
            table.Columns.Add("text");
            table.Columns.Add("value");
            return table;
        }

        private static string Text(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            // A missing attribute gives "", never null. The other readers and every default in
            // this class depend on that.
            return attribute == null ? "" : attribute.Value;
        }

        private static bool Flag(XElement element, string name)
        {
            return Utility.IsTrue(Text(element, name));
        }

        private static int Number(XElement element, string name)
        {
            // A missing or non-numeric value gives 0, for example maxLength="" or maxLength="ten".
            return Utility.ConvertToInt(Text(element, name));
        }
    }
}
