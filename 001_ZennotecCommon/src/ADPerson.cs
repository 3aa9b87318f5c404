/*
 * Wraps one directory search result for a person and exposes its attributes as strings, raw
 * objects, one-row data tables or filled-in Field lists. Attributes that hold another entry's
 * distinguished name (manager, direct reports, lookup fields) are resolved with a fresh ADHelper
 * query per name, and failures come back as empty strings. Writes go through the result's
 * DirectoryEntry: the three-argument SetProperty only stages a value, and the caller commits.
 * Every member that reads _person throws when no result was found, so callers check ValidUser
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;


namespace Zennotec.Common
{	
	public class ADPerson
	{
		#region Private Fields

		/// <summary>
		/// Kept so that later lookups of linked entries and moves can build their own ADHelper for
		/// the same domain.
		/// </summary>
		private readonly Utility.Application _application;
		private readonly string _domainName;
		/// <summary>
		/// Set only by the distinguished-name constructor and false otherwise. It is passed on to
		/// GetManager, the parameterless GetDirectReports and the two-argument GetProperties.
		/// </summary>
		private readonly bool _useGlobalCatalog;
		/// <summary>
		/// Stays null when the lookup finds nothing or when the two-argument constructor is used.
		/// </summary>
		private readonly SearchResult _person;

		#endregion

		#region Public Field Properties

		/// <summary>
		/// True exactly when a search result was supplied or found, whatever attributes it carries.
		/// </summary>
		public bool ValidUser {
			get
			{
				bool validUser = false;

				if (_person != null)
				{
					validUser = true;
				}
				return validUser;
			}
		}

		public string DistinguishedName {
			get
			{
				return GetProperty("distinguishedName");
			}
		}

		public string SamAccountName {
			get
			{
				return GetProperty("samAccountName");
			}
		}

		public string DisplayName {
			get
			{
				return GetProperty("displayName");
			}
		}

		public string FirstName {
			get
			{
				return GetProperty("givenName");
			}
		}

		public string LastName {
			get
			{
				return GetProperty("sn");
			}
		}

		public string EmailAddress {
			get
			{
				return GetProperty("mail");
			}
		}

		public string Title {
			get
			{
				return GetProperty("title");
			}
		}

		public string Department {
			get
			{
				return GetProperty("department");
			}
		}

		public string OfficePhone {
			get {
				return GetProperty("telephoneNumber");
			}
		}

		/// <summary>
		/// Always resolves the manager through the global catalog. With no manager, GetProperty
		/// returns "", and GetLookupFieldProperty turns that into "".
		/// </summary>
		public string ManagerEmail {
			get {
				return GetLookupFieldProperty(GetProperty("manager"), true, "mail");
			}
		}

		public bool HasManager {
			get
			{
				return _person.Properties.Contains("manager");
			}
		}

		public bool HasDirectReports
		{
			get
			{
				return _person.Properties.Contains("directReports");
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves _person null, so only members that never read it are usable, such as
		/// GetLookupFieldProperty and GetManager(string).
		/// </summary>
		public ADPerson(Utility.Application application, string domainName)
		{
			_application = application;
			_domainName = domainName;
		}

		public ADPerson(Utility.Application application, string domainName, SearchResult user)
		{
			_application = application;
			_domainName = domainName;
			_person = user;
		}

		public ADPerson(Utility.Application application, string domainName, string personId, IdentityType identityType)
		{
			_application = application;
			_domainName = domainName;
			ADHelper adHelper = new ADHelper(application, domainName);
			_person = adHelper.GetSearchResult(personId, identityType);
		}

		public ADPerson(Utility.Application application, string domainName, string distinguishedName, bool useGlobalCatalog)
		{
			_application = application;
			_domainName = domainName;
			_useGlobalCatalog = useGlobalCatalog;
			ADHelper adHelper = new ADHelper(application, domainName);
			_person = adHelper.GetSearchResult(distinguishedName, useGlobalCatalog);
		}

		public ADPerson(Utility.Application application, string domainName, SecurityIdentifier sid, string propertyName)
		{
			_application = application;
			_domainName = domainName;
			ADHelper adHelper = new ADHelper(application, domainName);
			_person = adHelper.GetSearchResult(sid, propertyName);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns only the first value of a multi-valued attribute, and "" when the attribute is
		/// absent. For example, "directReports" yields just one name here.
		/// </summary>
		public string GetProperty(string propertyName)
		{
			string propertyValue = "";

			if (_person.Properties.Contains(propertyName))
			{
				propertyValue = _person.Properties[propertyName][0].ToString();
			}
			return propertyValue;
		}

		/// <summary>
		/// Like GetProperty, but keeps the first value's own type so binary attributes such as
		/// photos and SIDs survive. Returns null when the attribute is absent.
		/// </summary>
		public object GetPropertyObj(string propertyName)
		{
			object propertyObj = null;

			if (_person.Properties.Contains(propertyName))
			{
				propertyObj = _person.Properties[propertyName][0];
			}
			return propertyObj;
		}

		/// <summary>
		/// The attribute must hold a binary SID. A value that is not byte[] makes the cast throw.
		/// </summary>
		public SecurityIdentifier GetSid(string property)
		{
			SecurityIdentifier sid = null;

			object sidObj = GetPropertyObj(property);
			if (sidObj != null)
			{
				sid = new SecurityIdentifier((byte[])sidObj, 0);
			}
			return sid;
		}

		/// <summary>
		/// Fills the fields in place. A missing photo leaves Value untouched. A lookup field gets
		/// the distinguished name as Value and the target's display name as Text; Value is cleared
		/// when no name resolves, so deleted or unreadable targets are dropped. "co" stores the
		/// country code from "c" as Value and the country name as Text. "directreports" sets only
		/// Value.
		/// </summary>
		public void GetProperties(List<Field> fieldList, bool useGlobalCatalog)
		{
			foreach (Field field in fieldList)
			{
				switch (field.InternalType)
				{
					case Field.Type.Photo:
						byte[] photo = (byte[])GetPropertyObj(field.Attribute);
						if (photo != null)
						{
							field.Value = photo;
						}
						break;
					case Field.Type.LookupField:
						string distinguishedName = GetProperty(field.Attribute);
						field.Value = distinguishedName;
						field.Text = GetLookupFieldProperty(distinguishedName, useGlobalCatalog, "displayName");
						if (field.Text.Length == 0)
						{
							field.Value = "";
						}
						break;
					default:
						switch (field.Attribute)
						{
							case "co":
								field.Value = GetProperty("c");
								field.Text = GetProperty(field.Attribute);
								break;
							case "directreports":
								field.Value = GetDirectReports(useGlobalCatalog);
								break;
							default:
								field.Value = GetProperty(field.Attribute);
								field.Text = field.Value.ToString();
								break;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Builds a single-row table with one string column per field attribute, plus a byte[]
		/// "photo" column when photoField is given. An attribute listed twice makes Columns.Add
		/// throw. Lookup columns hold only the display name.
		/// </summary>
		public DataTable GetProperties(List<Field> fieldList, Photo photoField, bool lookupFieldUseGlobalCatalog)
		{
			DataTable dataTable = new DataTable();

			if (photoField != null)
			{
				dataTable.Columns.Add(new DataColumn("photo", typeof(byte[])));
			}

			DataRow dataRow = dataTable.NewRow();

			foreach (Field field in fieldList)
			{
				dataTable.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
				if (field.InternalType == Field.Type.LookupField)
				{
					string distinguishedName = GetProperty(field.Attribute);
					dataRow[field.Attribute] = GetLookupFieldProperty(distinguishedName, lookupFieldUseGlobalCatalog, "displayName");
				}
				else
				{
					switch (field.Attribute)
					{
						case "directreports":
							dataRow[field.Attribute] = GetDirectReports(lookupFieldUseGlobalCatalog);
							break;
						case "streetaddress":
							// Drops carriage returns and turns line feeds into HTML breaks: "1
							// Main\r\nSuite 2" becomes "1 Main<br />Suite 2".
							dataRow[field.Attribute] = GetProperty(field.Attribute).Replace("\r", "").Replace("\n", "<br />");
							break;
						default:
							dataRow[field.Attribute] = GetProperty(field.Attribute);
							break;
					}
				}
			}

			if (photoField != null)
			{
				byte[] photo = (byte[])GetPropertyObj(photoField.Attribute);
				if (photo != null)
				{
					dataRow["photo"] = photo;
				}
				else
				{
					// A missing photo is stored as DBNull so the row still matches the byte[]
					// column type.
					dataRow["photo"] = DBNull.Value;
				}
			}

			dataTable.Rows.Add(dataRow);

			return dataTable;
		}

		/// <summary>
		/// Differs from the overload above in two ways. It uses the constructor's catalog setting,
		/// and it writes lookup columns as "display name|distinguished name" so both parts can be
		/// split back out.
		/// </summary>
		public DataTable GetProperties(List<Field> fieldList, Photo photoField)
		{
			DataTable dataTable = new DataTable();

			if (photoField != null)
			{
				dataTable.Columns.Add(new DataColumn("photo", typeof(byte[])));
			}

			DataRow dataRow = dataTable.NewRow();

			foreach (Field field in fieldList)
			{
				dataTable.Columns.Add(new DataColumn(field.Attribute, typeof(string)));
				if (field.InternalType == Field.Type.LookupField)
				{
					string distinguishedName = GetProperty(field.Attribute);
					string displayName = GetLookupFieldProperty(distinguishedName, _useGlobalCatalog, "displayName");
					dataRow[field.Attribute] = displayName + "|" + distinguishedName;
				}
				else
				{
					switch (field.Attribute)
					{
						case "directreports":
							dataRow[field.Attribute] = GetDirectReports(_useGlobalCatalog);
							break;
						case "streetaddress":
							dataRow[field.Attribute] = GetProperty(field.Attribute).Replace("\r", "").Replace("\n", "<br />");
							break;
						default:
							dataRow[field.Attribute] = GetProperty(field.Attribute);
							break;
					}
				}
			}

			if (photoField != null)
			{
				byte[] photo = (byte[])GetPropertyObj(photoField.Attribute);
				if (photo != null)
				{
					dataRow["photo"] = photo;
				}
				else
				{
					dataRow["photo"] = DBNull.Value;
				}
			}

			dataTable.Rows.Add(dataRow);

			return dataTable;
		}

		/// <summary>
		/// Prefers displayName. It falls back to "First Last" only when both parts exist, and
		/// returns "" otherwise.
		/// </summary>
		public string GetDisplayName()
		{
			string displayName = DisplayName;
			string firstName = FirstName;
			string lastName = LastName;

			if (displayName.Length == 0)
			{
				if (firstName.Length > 0 && lastName.Length > 0)
				{
					displayName = firstName + " " + lastName;
				}
			}

			return displayName;
		}

		/// <summary>
		/// The reverse priority: "First Last" when both parts exist, otherwise displayName, which
		/// may be "".
		/// </summary>
		public string GetFullName()
		{
			string displayName = DisplayName;
			string firstName = FirstName;
			string lastName = LastName;

			if (firstName.Length > 0 && lastName.Length > 0)
			{
				displayName = firstName + " " + lastName;
			}

			return displayName;
		}

		/// <summary>
		/// Returns "" for an empty name, for a name under the deleted-objects container, for a
		/// missing attribute, and for any exception during the lookup. Because of that, one bad
		/// reference never stops a whole form from loading.
		/// </summary>
		public string GetLookupFieldProperty(string distinguishedName, bool useGlobalCatalog, string propertyName)
		{
			string property = "";

			if (distinguishedName.Length > 0)
			{
				// object will not exist if it is under the deleted object container
				if (!IsPersonDeleted(distinguishedName))
				{
					try
					{
						ADHelper adHelper = new ADHelper(_application, _domainName);
						SearchResult sr = adHelper.GetSearchResult(distinguishedName, useGlobalCatalog);
						if (sr.Properties.Contains(propertyName))
						{
							property = sr.Properties[propertyName][0].ToString();
						}
					}
					catch (Exception)
					{
						//ignore individual exceptions
					}
				}
			}

			return property;
		}

		/// <summary>
		/// Returns null when there is no manager attribute. The manager is looked up by
		/// distinguished name with this object's catalog setting.
		/// </summary>
		public ADPerson GetManager()
		{
			ADPerson manager = null;

			if (_person.Properties.Contains("manager"))
			{
				manager = new ADPerson(_application, _domainName, GetProperty("manager"), _useGlobalCatalog);
			}

			return manager;
		}

		/// <summary>
		/// managerId is passed to the distinguished-name constructor, so it must be a distinguished
		/// name.
		/// </summary>
		public ADPerson GetManager(string managerId)
		{
			return new ADPerson(_application, _domainName, managerId, _useGlobalCatalog);
		}

		/// <summary>
		/// Returns null rather than an empty list when the attribute is absent. Otherwise it
		/// returns one lookup per report.
		/// </summary>
		public List<ADPerson> GetDirectReports()
		{
			List<ADPerson> directReports = null;

			if (_person.Properties.Contains("directReports"))
			{
				directReports = new List<ADPerson>();
				ADPerson adPerson;
				foreach (object obj in _person.Properties["directReports"])
				{
					adPerson = new ADPerson(_application, _domainName, obj.ToString(), _useGlobalCatalog);
					directReports.Add(adPerson);
				}
			}

			return directReports;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// A plain, case-sensitive substring test on the distinguished name.
		/// </summary>
		private bool IsPersonDeleted(string distinguishedName)
		{
			return (distinguishedName.Contains("CN=Deleted Objects"));
		}

		/// <summary>
		/// Sorts by distinguished name, not by display name, then adds one "\r\n"-terminated line
		/// per report. A report that cannot be resolved leaves an empty line.
		/// </summary>
		private string GetDirectReports(bool useGlobalCatalog)
		{
			string directReportsString = "";

			List<string> directReportsList = new List<string>();

			if (_person.Properties.Contains("directReports"))
			{
				foreach (object directReport in _person.Properties["directReports"])
				{
					directReportsList.Add(directReport.ToString());
				}
			}

			if (directReportsList.Count > 0)
			{
				directReportsList.Sort();
				foreach (string directReport in directReportsList)
				{
					directReportsString += GetLookupFieldProperty(directReport, useGlobalCatalog, "displayName") + "\r\n";
				}
			}

			return directReportsString;
		}

		#endregion

		#region Setters

		/// <summary>
		/// Stages every field on one entry and commits once, so a failing commit leaves no field
		/// written. Any error reaches the caller as a plain Exception that carries only the
		/// original message.
		/// </summary>
		public void SetProperties(List<Field> fields)
		{
			DirectoryEntry directoryEntry;
			try
			{
				using (directoryEntry = _person.GetDirectoryEntry())
				{
					foreach (Field field in fields)
					{
						switch (field.Id)
						{
							// An assistant is stored twice: the reference in the field's
							// attribute, and the visible name in msExchAssistantName.
							case "assistant":
								SetProperty(directoryEntry, field.Attribute, field.Value);
								SetProperty(directoryEntry, "msExchAssistantName", field.Text);
								break;
							case "country":
								SetProperty(directoryEntry, "co", field.Text);
								SetProperty(directoryEntry, "c", field.Value);
								// countryCode is the numeric representation of c
								SetProperty(directoryEntry, "countryCode", field.CountryCode);
								break;
							default:
								SetProperty(directoryEntry, field.Attribute, field.Value);
								break;
						}
					}
					directoryEntry.CommitChanges();
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Opens the entry and commits right away, so each call is its own directory write.
		/// </summary>
		public void SetProperty(string propertyName, string propertyValue)
		{
			using (DirectoryEntry directoryEntry = _person.GetDirectoryEntry())
			{
				SetProperty(directoryEntry, propertyName, propertyValue);
				directoryEntry.CommitChanges();
			}
		}

		/// <summary>
		/// Assigns the value directly, without the empty-string and null handling of the staged
		/// overload.
		/// </summary>
		public void SetProperty(string propertyName, object propertyValue)
		{
			using (DirectoryEntry directoryEntry = _person.GetDirectoryEntry())
			{
				directoryEntry.Properties[propertyName].Value = propertyValue;
				directoryEntry.CommitChanges();
			}
		}

		/// <summary>
		/// On an existing attribute, null or "" clears it, a string replaces it, and any other
		/// object replaces it as is. On a missing attribute, null and "" are skipped and anything
		/// else is added. Nothing is committed here.
		/// </summary>
		public void SetProperty(DirectoryEntry entry, string propertyName, object propertyValue)
		{
			if (entry.Properties.Contains(propertyName))
			{
				if (propertyValue != null)
				{
					if (propertyValue.GetType() == typeof(string))
					{
						if (propertyValue.ToString().Length > 0)
						{
							entry.Properties[propertyName].Value = propertyValue.ToString();
						}
						else
						{
							entry.Properties[propertyName].Clear();
						}
					}
					else
					{
						entry.Properties[propertyName].Value = propertyValue;
					}
				}
				else
				{
					entry.Properties[propertyName].Clear();
				}
			}
			else
			{
				if (propertyValue != null)
				{
					if (propertyValue.GetType() == typeof(string))
					{
						if (propertyValue.ToString().Length > 0)
						{
							entry.Properties[propertyName].Add(propertyValue.ToString());
						}
					}
					else
					{
						entry.Properties[propertyName].Add(propertyValue);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Removes the entry from its parent container and commits on the parent, since that is
		/// where the child list changes.
		/// </summary>
		public void Delete()
		{
			using (DirectoryEntry directoryEntry = _person.GetDirectoryEntry())
			{
				using (DirectoryEntry directoryEntryParent = directoryEntry.Parent)
				{
					directoryEntryParent.Children.Remove(directoryEntry);
					directoryEntryParent.CommitChanges();
				}
			}
		}

		public void MoveOu(string ouName)
		{
			ADHelper adHelper = new ADHelper(_application, _domainName);
			adHelper.MovePersonToOu(_person, ouName);
		}

	}
}
