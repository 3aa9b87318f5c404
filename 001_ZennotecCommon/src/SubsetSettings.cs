using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Xml.Linq;
using System.Linq;

namespace Zennotec.Common
{
    /// <summary>
    /// Loads and manages the subset XML file.
    /// </summary>
    public class SubsetSettings
    {
        /// <summary>
        /// Root of the subset XML. Each subsetSetting child pairs a parentField with a childField
        /// and lists parent elements, each holding child elements.
        /// </summary>
        private readonly XElement _subsetSettings;

        /// <summary>
        /// Gets whether the subset settings are enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // A missing enabled attribute throws NullReferenceException. The text is
                // interpreted by Utility.IsTrue.
                string enabled = _subsetSettings.Attribute("enabled").Value;
                return Utility.IsTrue(enabled);
            }
        }

        /// <summary>
        /// Creates an instance of the SubsetSettings class.
        /// </summary>
        /// <param name="filePath">The subset XML file path.</param>
        public SubsetSettings(string filePath)
        {
            _subsetSettings = XElement.Load(filePath);
        }

        /// <summary>
        /// Gets a list of parent-child subset references.
        /// </summary>
        /// <returns>The parent-child name value collection.</returns>
        public NameValueCollection GetSubsetList()
        {
            NameValueCollection subsets = new NameValueCollection();

            var subsetSettings = (from subsetSetting in _subsetSettings.Elements("subsetSetting")
                                  select subsetSetting).ToList();
            string parentField;
            string childField;

            foreach (XElement subsetSetting in subsetSettings)
            {
                // Field names are lower-cased for both keys and values. NameValueCollection.Add
                // appends rather than replaces, so a parent with several children keeps them all.
                // Get then returns them joined by commas, e.g. "region" gives "city,zone".
                parentField = subsetSetting.Attribute("parentField").Value.ToLower();
                childField = subsetSetting.Attribute("childField").Value.ToLower();
                subsets.Add(parentField, childField);
            }

            return subsets;
        }

        /// <summary>
        /// Gets the data source for a parent field.
        /// </summary>
        /// <param name="parentField">The parent field name.</param>
        /// <returns>A list of id and name pair values.</returns>
        public DataTable GetParentDataSource(string parentField)
        {
            var subsetSettingParents = from subsetSetting in _subsetSettings.Elements("subsetSetting")
                                       where Utility.IsEqual(subsetSetting.Attribute("parentField").Value, parentField)
                                       select subsetSetting;

            // First throws InvalidOperationException when no subsetSetting has this parentField.
            // When several share it, only the first one's parent elements are used.
            return GetDataSource(subsetSettingParents.First().Elements("parent"));
        }

        /// <summary>
        /// Finds a match from a list of subset settings.
        /// </summary>
        /// <param name="parentField">The parent field name.</param>
        /// <param name="childField">The child field name.</param>
        /// <param name="parentValue">The parent value to match.</param>
        /// <param name="childDataSource">The child data source matching the parent value.</param>
        /// <returns>True if the parent value is found; otherwise, false.</returns>
        public bool FindMatchSubset(string parentField, string childField, string parentValue, out DataTable childDataSource)
        {
            bool matchFound = false;
            childDataSource = null;

            var parents = from subsetSetting in _subsetSettings.Elements("subsetSetting")
                          where Utility.IsEqual(subsetSetting.Attribute("parentField").Value, parentField) &&
                                Utility.IsEqual(subsetSetting.Attribute("childField").Value, childField)
                          from parent in subsetSetting.Elements("parent")
                          where Utility.IsEqual(parent.Attribute("value").Value, parentValue)
                          select parent;

            // The query is deferred and runs again inside First below. Only the first matching
            // parent supplies children, and childDataSource stays null when nothing matches.
            if (parents.Count() > 0)
            {
                matchFound = true;
                childDataSource = GetDataSource(parents.First().Elements("child"));
            }

            return matchFound;
        }

        /// <summary>
        /// Gets the data source for field.
        /// </summary>
        /// <param name="fields">A list of field XML elements.</param>
        /// <returns>A list of id and name pair values.</returns>
        private DataTable GetDataSource(IEnumerable<XElement> fields)
        {
            DataTable dataSource = new DataTable();
            dataSource.Columns.Add(new DataColumn("text", typeof(string)));
            dataSource.Columns.Add(new DataColumn("value", typeof(string)));

            // The leading blank row gives the dropdown an empty first choice.
            DataRow dataRow = dataSource.NewRow();
            dataRow["text"] = "";
            dataRow["value"] = "";
            dataSource.Rows.Add(dataRow);

            foreach (XElement field in fields)
            {
                dataRow = dataSource.NewRow();
                // Both columns take the value attribute, and the element's own text is ignored.
                string value = field.Attribute("value").Value;
                dataRow["text"] = value;
                dataRow["value"] = value;
                dataSource.Rows.Add(dataRow);
            }

            return dataSource;
        }
    }
}
