/*
 * Loads an address-settings XML file once in the constructor and answers every later query from
 * that in-memory element. The root's attributes set the enabled flag, the parent field name and
 * whether fields are cleared when nothing matches. Each addressSetting child holds a value and
 * child elements carrying id and value attributes. Reading a missing attribute throws a
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Zennotec.Common
{
    public class AddressSettings
    {
        private readonly XElement _addrSettings;

        public bool Enabled {
            get { return Utility.IsTrue(_addrSettings.Attribute("enabled").Value); } }

        public string ParentField {
            get { return _addrSettings.Attribute("parentField").Value.ToLower(); } }

        public bool ClearOnNoMatch {
            get { return Utility.IsTrue(_addrSettings.Attribute("clearOnNoMatch").Value); }
        }

        public AddressSettings(string filePath)
        {
            _addrSettings = XElement.Load(filePath);
        }

        public List<string> GetChildFields()
        {
            var childFields = new List<string>();
            // Ids come only from the first addressSetting, and from all of its child elements
            // rather than just field elements. First throws if there is no addressSetting.
            var addressSetting = _addrSettings.Elements("addressSetting").First().Elements();

            foreach (var field in addressSetting)
            {
                childFields.Add(field.Attribute("id").Value.ToLower());
            }

            return childFields;
        }

        public DataTable GetDataSource()
        {
            var dt = new DataTable();

            dt.Columns.Add(new DataColumn("text", typeof (string)));
            dt.Columns.Add(new DataColumn("value", typeof (string)));

            // Add the default value for the parent field.
            // The leading empty row gives the parent field a blank default choice.
            var dr = dt.NewRow();
            dr["text"] = "";
            dr["value"] = "";
            dt.Rows.Add(dr);


            foreach (var setting in _addrSettings.Elements("addressSetting"))
            {
                var val = setting.Attribute("value").Value;

                // Settings with an empty value are skipped, so the leading blank row stays the
                // only empty choice.
                if (val.Length > 0)
                {
                    dr = dt.NewRow();
                    dr["text"] = val;
                    dr["value"] = val;
                    dt.Rows.Add(dr);
                }
            }

            // We'd like to sort this data table in the UI.
            dt.DefaultView.Sort = "text ASC";
            

            return dt;
        }

        public bool FindMatchValue(string value, out Dictionary<string, string> childFields)
        {
            var found = false;
            childFields = null;

            // An empty value returns false with childFields null; a null value throws here.
            if (value.Length > 0)
            {
                var matchingSettings =
                    _addrSettings.Elements("addressSetting")
                        .Where(addressSetting => Utility.IsEqual(addressSetting.Attribute("value").Value, value));

                // The count spans the child elements of every matching setting, so a match with no
                // children is reported as not found.
                if (matchingSettings.Elements().Count() > 0)
                {
                    found = true;
                    childFields = new Dictionary<string, string>();

                    foreach (var field in matchingSettings.Elements("field"))
                    {
                        // Ids are lowercased before adding, so two fields whose ids differ only by
                        // case throw an ArgumentException. This includes fields spread across
                        // several matching settings.
                        childFields.Add(field.Attribute("id").Value.ToLower(), field.Attribute("value").Value.Trim());
                    }
                }
            }

            return found;
        }
    }
}
