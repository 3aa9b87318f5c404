/*
 * Turns ADHelper search results into lists and DataTables for lookups, search boxes and a user
 * grid. Each method runs one search and wraps every SearchResult in an ADPerson. Values are copied
 * out inside a using block, before the collection is disposed. Each constructor sets at most one
 * option, either a size or global catalog use, and leaves the rest at their defaults. The grid
 * methods build columns from the Field list and mark each row as user or contact and as enabled or
 * disabled. They also attach an optional photo and resolve lookup fields to display names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;

namespace Zennotec.Common
{
    public class ADUserList
    {
        private readonly Utility.Application _application;
        private readonly string _domainName = string.Empty;
        /// <summary>
        /// False unless the second constructor is used; only the maxResults grid overload reads it.
        /// </summary>
        private readonly bool _useGlobalCatalog;
        /// <summary>
        /// Zero unless the third constructor is used; it is passed as the size to the lookup and
        /// search-box searches.
        /// </summary>
        private readonly int _size;

        public ADUserList(Utility.Application application, string domainName)
        {
            _application = application;
            _domainName = domainName;
        }

        public ADUserList(Utility.Application application, string domainName, bool useGlobalCatalog)
        {
            _application = application;
            _domainName = domainName;
            _useGlobalCatalog = useGlobalCatalog;
        }
        public ADUserList(Utility.Application application, string domainName, int size)
        {
            _application = application;
            _domainName = domainName;
            _size = size;
        }

        /// <summary>
        /// The useGlobalCatalog argument, not the field, picks the search target here. Results are
        /// sorted by DisplayName, and a null result collection gives an empty list.
        /// </summary>
        public List<ADPerson> GetLookupFieldDataSource(string filter, bool useGlobalCatalog)
        {
            List<ADPerson> list = new List<ADPerson>();

            ADHelper adHelper = new ADHelper(_application, _domainName);
            using (SearchResultCollection searchResults = adHelper.GetResultList(filter, _size, useGlobalCatalog))
            {
                if (searchResults != null)
                {
                    foreach (SearchResult result in searchResults)
                    {
                        list.Add(new ADPerson(_application, _domainName, result));
                    }
                }

                return list.OrderBy(person => person.DisplayName).ToList();
            }
        }

        /// <summary>
        /// Rows pair a display name with a distinguished name. Sorting the default view and calling
        /// ToTable with distinct set to true returns rows ordered by name, with exact duplicate
        /// pairs removed.
        /// </summary>
        public DataTable GetSearchBoxDataSource(string filter, bool useGlobalCatalog)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("primaryField", typeof(string)));
            dt.Columns.Add(new DataColumn("distinguishedname", typeof(string)));

            ADHelper adHelper = new ADHelper(_application, _domainName);
            using (SearchResultCollection searchResults = adHelper.GetResultList(filter, _size, useGlobalCatalog))
            {
                if (searchResults != null)
                {
                    foreach (SearchResult result in searchResults)
                    {
                        ADPerson adPerson = new ADPerson(_application, _domainName, result);
                        DataRow dr = dt.NewRow();
                        dr["distinguishedname"] = adPerson.DistinguishedName;
                        dr["primaryField"] = adPerson.DisplayName;
                        dt.Rows.Add(dr);
                    }
                }

                dt.DefaultView.Sort = "primaryField ASC";
                return dt.DefaultView.ToTable(true, "primaryField", "distinguishedname");
            }
        }

        /// <summary>
        /// Collects one attribute, named by field, from searches under baseOu. The distinct copy
        /// keeps one row per value, so three people whose department is Sales give a single Sales
        /// row.
        /// </summary>
        public DataTable GetSearchBoxDataSource(string filter, string field, string baseOu)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("primaryField", typeof(string)));

            ADHelper adHelper = new ADHelper(_application, _domainName);
            using (SearchResultCollection searchResults = adHelper.GetResultList(baseOu, filter, field, _size ))
            {
                if (searchResults != null)
                {
                    foreach (SearchResult result in searchResults)
                    {
                        ADPerson adPerson = new ADPerson(_application, _domainName, result);
                        DataRow dr = dt.NewRow();
                        dr["primaryField"] = adPerson.GetProperty(field);
                        dt.Rows.Add(dr);
                    }
                }

                dt.DefaultView.Sort = "primaryField ASC";
                return dt.DefaultView.ToTable(true, "primaryField");
            }
        }

        /// <summary>
        /// Adds one column per field attribute, plus an attribute_distinguishedName column for each
        /// lookup field, then fixed columns for id, type, status, icon and photo. The search gets 0
        /// as maxResults and false for the global catalog. Lookup values are resolved with
        /// lookupFieldUseGlobalCatalog.
        /// </summary>
        public DataTable GetUsersForGrid(List<Field> fieldList, Photo photoField, string filter, string baseOu, bool lookupFieldUseGlobalCatalog)
        {
            DataTable dt = new DataTable();

            foreach (Field field in fieldList)
            {
                if (field.InternalType == Field.Type.LookupField)
                {
                    dt.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
                    dt.Columns.Add(new DataColumn(field.Attribute + "_distinguishedName", typeof(string)));
                }
                else
                {
                    dt.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
                }
            }

            dt.Columns.Add(new DataColumn("userId", typeof(string)));
            dt.Columns.Add(new DataColumn("objectType", typeof(string)));
            dt.Columns.Add(new DataColumn("accountStatus", typeof(string)));
            dt.Columns.Add(new DataColumn("objectTypeImage", typeof(string)));
            dt.Columns.Add(new DataColumn("photo", typeof(Byte[])));

            ADHelper adHelper = new ADHelper(_application, _domainName);
            using (SearchResultCollection searchResults = adHelper.GetResultList(baseOu, filter, fieldList, photoField, 0, false))
            {
                if (searchResults != null)
                {
                    foreach (SearchResult result in searchResults)
                    {
                        ADPerson adPerson = new ADPerson(_application, _domainName, result);

                        DataRow dataRow = dt.NewRow();
                        // An empty sAMAccountName is taken to mean a contact, which gets the
                        // contact icon.
                        if (adPerson.SamAccountName.Length > 0)
                        {
                            dataRow["objectType"] = "user";
                            dataRow["objectTypeImage"] = "Images/user.png";
                        }
                        else
                        {
                            dataRow["objectType"] = "contact";
                            dataRow["objectTypeImage"] = "Images/contact.gif";
                        }

                        // When userAccountControl is absent, accountStatus is left as DBNull.
                        object uac = adPerson.GetPropertyObj("userAccountControl");

                        if (uac != null)
                        {
                            // Bit 0x2 marks a disabled account. 514, which is 512 + 2, gives
                            // "disabled" and the disabled icon, replacing the user icon, while 512
                            // gives "enabled".
                            if (Convert.ToBoolean((int)uac & 2))
                            {
                                dataRow["accountStatus"] = "disabled";
                                dataRow["objectTypeImage"] = "Images/disabled_user.png";
                            }
                            else
                            {
                                dataRow["accountStatus"] = "enabled";
                            }
                        }

                        dataRow["userId"] = adPerson.DistinguishedName;
                        // The photo defaults to DBNull, so a row without a photo attribute still
                        // holds a valid value for the byte array column.
                        dataRow["photo"] = DBNull.Value;


                        if (photoField != null)
                        {
                            var photo = (byte[])adPerson.GetPropertyObj(photoField.Attribute);
                            if (photo != null)
                            {
                                dataRow["photo"] = photo;
                            }
                        }

                        string tempDn = "";
                        foreach (Field field in fieldList)
                        {
                            if (field.InternalType == Field.Type.LookupField)
                            {
                                // The attribute holds a DN. The grid shows that entry's
                                // displayName and keeps the DN URL-escaped, so "CN=Ann
                                // Lee,OU=Staff" becomes "CN%3DAnn%20Lee%2COU%3DStaff".
                                tempDn = adPerson.GetProperty(field.Attribute);
                                dataRow[field.Attribute] = adPerson.GetLookupFieldProperty(tempDn, lookupFieldUseGlobalCatalog, "displayName");
                                dataRow[field.Attribute + "_distinguishedName"] = Uri.EscapeDataString(tempDn);
                            }
                            else
                            {
                                dataRow[field.Attribute] = adPerson.GetProperty(field.Attribute);
                            }
                        }

                        dt.Rows.Add(dataRow);
                    }
                }

                return dt;
            }
        }

        /// <summary>
        /// Works like the other grid overload, with two differences. maxResults and the
        /// constructor's global catalog setting drive both the search and the lookups, and
        /// Hyperlink fields get an extra attribute_hyperlink column.
        /// </summary>
        public DataTable GetUsersForGrid(List<Field> fieldList, Photo photoField, string filter, string baseOu, int maxResults)
        {
            DataTable dt = new DataTable();

            foreach (Field field in fieldList)
            {
                if (field.InternalType == Field.Type.LookupField)
                {
                    dt.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
                    dt.Columns.Add(new DataColumn(field.Attribute + "_distinguishedName", typeof(string)));
                }
                else if (field.InternalType == Field.Type.Hyperlink)
                {
                    dt.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
                    dt.Columns.Add(new DataColumn(field.Attribute + "_hyperlink", typeof(string)));
                }
                else
                {
                    dt.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
                }
            }

            dt.Columns.Add(new DataColumn("userId", typeof(string)));
            dt.Columns.Add(new DataColumn("objectType", typeof(string)));
            dt.Columns.Add(new DataColumn("accountStatus", typeof(string)));
            dt.Columns.Add(new DataColumn("objectTypeImage", typeof(string)));
            dt.Columns.Add(new DataColumn("photo", typeof(Byte[])));

            ADHelper adHelper = new ADHelper(_application, _domainName);
            using (SearchResultCollection searchResults = adHelper.GetResultList(baseOu, filter, fieldList, photoField, maxResults, _useGlobalCatalog))
            {
                if (searchResults != null)
                {
                    foreach (SearchResult result in searchResults)
                    {
                        ADPerson adPerson = new ADPerson(_application, _domainName, result);

                        DataRow dataRow = dt.NewRow();

                        if (adPerson.SamAccountName.Length > 0)
                        {
                            dataRow["objectType"] = "user";
                            dataRow["objectTypeImage"] = "Images/user.png";
                        }
                        else
                        {
                            dataRow["objectType"] = "contact";
                            dataRow["objectTypeImage"] = "Images/contact.gif";
                        }

                        object uac = adPerson.GetPropertyObj("userAccountControl");

                        if (uac != null)
                        {
                            if (Convert.ToBoolean((int)uac & 2))
                            {
                                dataRow["accountStatus"] = "disabled";
                                dataRow["objectTypeImage"] = "Images/disabled_user.png";
                            }
                            else
                            {
                                dataRow["accountStatus"] = "enabled";
                            }
                        }

                        dataRow["userId"] = adPerson.DistinguishedName;
                        dataRow["photo"] = DBNull.Value;

                        if (photoField != null)
                        {
                            var photo = (byte[])adPerson.GetPropertyObj(photoField.Attribute);
                            if (photo != null)
                            {
                                dataRow["photo"] = photo;
                            }
                        }

                        string tempDn = "";
                        string tempValue;
                        foreach (Field field in fieldList)
                        {
                            if (field.InternalType == Field.Type.LookupField)
                            {
                                tempDn = adPerson.GetProperty(field.Attribute);
                                dataRow[field.Attribute] = adPerson.GetLookupFieldProperty(tempDn, _useGlobalCatalog, "displayName");
                                dataRow[field.Attribute + "_distinguishedName"] = Uri.EscapeDataString(tempDn);
                            }
                            else if (field.InternalType == Field.Type.Hyperlink)
                            {
                                tempValue = adPerson.GetProperty(field.Attribute);
                                dataRow[field.Attribute] = tempValue;
                                // The link value drops every space, so "+1 555 0100" becomes
                                // "+15550100", while the displayed text keeps its spaces.
                                dataRow[field.Attribute + "_hyperlink"] = tempValue.Replace(" ", string.Empty);
                            }
                            else
                            {
                                dataRow[field.Attribute] = adPerson.GetProperty(field.Attribute);
                            }
                        }

                        dt.Rows.Add(dataRow);
                    }
                }

                return dt;
            }
        }
    }
}
