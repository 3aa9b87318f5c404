/*
 * Manages one domain user account through an AccountManagement UserPrincipal and its underlying
 * DirectoryEntry. Connection settings come from RegistryHelper: domain controller, service
 * credentials and whether to use secure LDAP. GetContext stores them in fields that later password
 * and authentication calls reuse. Property setters save immediately and ignore empty strings.
 * Password and lockout checks read domain policy through DomainPolicy. Dispose must be called
 * explicitly to release the context, principal and entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;

using System.Security.Principal;

namespace Zennotec.Common
{
	public class ADUser
	{
		#region Private Fields

		/// <summary>
		/// Built in every constructor by GetContext. IsAuthenticated uses it for credential checks.
		/// </summary>
		private readonly PrincipalContext _context;
		/// <summary>
		/// Null when FindByIdentity finds no match. Most members then throw, so ValidUser is
		/// checked first.
		/// </summary>
		private readonly UserPrincipal _user;
		private readonly DirectoryEntry _userEntry;
		private readonly Utility.Application _application;
		private readonly string _domainName;
		private readonly string _userId;
		/// <summary>
		/// Filled by GetContext and later handed to LdapPasswordModifier, which connects with the
		/// same host, port and credentials.
		/// </summary>
		private string _server;
		private string _adUser;
		private string _adPassword;
		private bool _useSecureLdap;

		#endregion

		#region Public Field Properties

		public bool ValidUser
		{
			get { return _user != null; }
		}

		public string DistinguishedName
		{
			get { return _user.DistinguishedName; }
		}

		/// <summary>
		/// Like the other string setters, an empty value is ignored rather than clearing the
		/// attribute, and a non-empty value is saved at once.
		/// </summary>
		public string SamAccountName
		{
			get { return _user.SamAccountName; }
			set
			{
				if (value.Length > 0)
				{
				    _user.SamAccountName = value;
				    _user.Save();
				}
			}
		}

		public string DisplayName
		{
			get
			{
				if (_user.DisplayName != null)
				{
					return _user.DisplayName;
				}
				else
				{
                    return String.Empty;
				}
			}
			set
			{
				if (value.Length > 0)
				{
					_user.DisplayName = value;
					_user.Save();
				}
			}
		}

		/// <summary>
		/// Prefers "Given Surname" when both exist, then the display name, then the principal's
		/// Name.
		/// </summary>
		public string FullName
		{
			get
			{
				if (_user.GivenName != null && _user.Surname != null)
				{
					return _user.GivenName + " " + _user.Surname;
				}
				if (_user.DisplayName != null)
				{
					return _user.DisplayName;
				}
				return _user.Name;
			}
		}

		public string UserPrincipalName {
			get
			{
				if (_user.UserPrincipalName != null)
				{
					return _user.UserPrincipalName;
				}
				else
				{
                    return String.Empty;
				}
			}
			set {
				if (value.Length > 0) {
				    _user.UserPrincipalName = value;
				    _user.Save();
				}
			}
		}

		public string EmailAddress {
			get {
                if (_user.EmailAddress != null)
				{
					return _user.EmailAddress;
				}
				else
				{
                    return String.Empty;
				}
			}
			set {
				if (value.Length > 0) {
					_user.EmailAddress = value;
				    _user.Save();
				}
			}
		}

		public string HomeDirectory
		{
			get {
				if (_user.HomeDirectory != null)
				{
					return _user.HomeDirectory;
				}
				else
                {
                    return String.Empty;
				}
			}
			set {
				if (value.Length > 0) {
					_user.HomeDirectory = value;
				    _user.Save();
				}
			}
		}

		public bool AccountEnabled
		{
			// Throws when Enabled has no value.
			get { return _user.Enabled.Value; }
			set { _user.Enabled = value; _user.Save(); }
		}

		public bool AccountLockedOut
		{
			get { return _user.IsAccountLockedOut(); }
		}

		/// <summary>
		/// The getter turns the stored time into local time, and the setter turns local input back
		/// into UTC, so callers always work in local time. Null clears the expiration.
		/// </summary>
		public DateTime? AccountExpirationDate
		{			
			get {
				if (_user.AccountExpirationDate != null)
                {
					return TimeZone.CurrentTimeZone.ToLocalTime((DateTime)_user.AccountExpirationDate);
                }

				return _user.AccountExpirationDate;
			}
			set {
				if (value != null)
                {
					_user.AccountExpirationDate = TimeZone.CurrentTimeZone.ToUniversalTime((DateTime)value);
                }

				else
                {
					_user.AccountExpirationDate = value;
                }

                _user.Save();
            }
		}

		/// <summary>
		/// With no expiration date the comparison with null is false, so such an account never
		/// counts as expired.
		/// </summary>
		public bool AccountExpired
		{
			get {
				if (AccountExpirationDate < DateTime.Now)
                {
					return true;
                }
                return false;
			}
		}

		public DateTime? LastLogon
		{
			get {
				if (_user.LastLogon != null)
				{
					return TimeZone.CurrentTimeZone.ToLocalTime((DateTime)_user.LastLogon);
				}

				return _user.LastLogon;
			}
		}

		public DateTime? LastPasswordSet
		{
			get {
				if (_user.LastPasswordSet != null)
				{
					return TimeZone.CurrentTimeZone.ToLocalTime((DateTime)_user.LastPasswordSet);
				}

				return _user.LastPasswordSet;
			}
		}

		public bool CannotChangePassword
		{
			get { return _user.UserCannotChangePassword; }
		}

		public SecurityIdentifier Sid {
			get { return _user.Sid; }
		}

		/// <summary>
		/// Joins group names with an HTML break after each one, including the last.
		/// </summary>
		public string MemberOf
		{
			get
			{
				ADHelper adHelper = new ADHelper(_application, _domainName);

				List<string> memberOfList = adHelper.GetMemberOf(DistinguishedName, IdentityType.DistinguishedName);

				StringBuilder sb = new StringBuilder();

				foreach (string group in memberOfList)
				{
					sb.Append(group);
					sb.Append("<br />");
				}

				return sb.ToString();
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Connects without loading a user. This is enough for IsAuthenticated, but user-specific
		/// members throw.
		/// </summary>
		public ADUser(Utility.Application application, string domainName)
		{
			_application = application;
			_domainName = domainName;
			_context = GetContext();
		}

		public ADUser(Utility.Application application, string domainName, string userId, IdentityType identityType)
		{
			_application = application;
			_domainName = domainName;
			_userId = userId;

			_context = GetContext();
			_user = UserPrincipal.FindByIdentity(_context, identityType, userId);
			if (_user != null)
			{
				// The raw entry backs GetProperty, GetDateTime and SetProperty for attributes the
				// principal does not expose.
				_userEntry = (DirectoryEntry) _user.GetUnderlyingObject();
			}
		}

		/// <summary>
		/// Also sets the server, credential and secure-LDAP fields as a side effect. For example,
		/// controller "dc1" and domain "corp.local" give "dc1.corp.local", and secure LDAP appends
		/// ":" and the configured port.
		/// </summary>
		private PrincipalContext GetContext()
		{
			RegistryHelper rh = new RegistryHelper(_application, _domainName, true);
			_server = rh.DomainController + "." + _domainName;
			_adUser = rh.AdUser;
			_adPassword = rh.AdPassword;
			_useSecureLdap = rh.UseSecureLdap;

			string formattedDomainName = Utility.GetFormattedDomainName(_domainName);

			PrincipalContext context;
			if (_useSecureLdap)
			{
				_server += ":" + rh.SecureLdapPort;
				context = new PrincipalContext(ContextType.Domain, _server, formattedDomainName, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer, _adUser, _adPassword);
			}
			else
			{
				context = new PrincipalContext(ContextType.Domain, _server, formattedDomainName, _adUser, _adPassword);
			}

			return context;
		}

		#endregion

		#region Public Methods

		public bool IsAuthenticated(string userName, string password)
		{
			// Checks someone else's credentials over the service context, with Negotiate plus SSL
			// when secure LDAP is configured.
			return _context.ValidateCredentials(userName, password, _useSecureLdap ? ContextOptions.Negotiate | ContextOptions.SecureSocketLayer : ContextOptions.Negotiate);
		}

		public List<string> GetGroups(string userName)
		{
			ADHelper adHelper = new ADHelper(_application, _domainName);

			return adHelper.GetMemberOf(userName, IdentityType.SamAccountName);
		}

		/// <summary>
		/// Reads the attribute's Value and returns "" when it is unset.
		/// </summary>
		public string GetProperty(string propertyName)
		{
			string property = "";

			object propertyValue = _userEntry.Properties[propertyName].Value;

			if (propertyValue != null)
			{
				property = propertyValue.ToString();
			}

			return property;
		}

		/// <summary>
		/// Parses the stored text with DateTime.Parse and converts it to local time, treating a
		/// value without a zone as UTC.
		/// </summary>
		public DateTime? GetDateTime(string propertyName)
		{
			DateTime? date = null;

			object propertyValue = _userEntry.Properties[propertyName].Value;

			if (propertyValue != null)
            {
				date = TimeZone.CurrentTimeZone.ToLocalTime(DateTime.Parse(propertyValue.ToString()));
            }

			return date;
		}

		/// <summary>
		/// Uses the same clear, replace and add rules as ADPerson.SetProperty, but commits on every
		/// call.
		/// </summary>
		public void SetProperty(string propertyName, object propertyValue)
		{
			if (_userEntry.Properties.Contains(propertyName))
			{
				if (propertyValue != null)
				{
					if(propertyValue.GetType() == typeof(string))
					{
						if (propertyValue.ToString().Length > 0)
						{
							_userEntry.Properties[propertyName].Value = propertyValue.ToString();
						}
						else
						{
							_userEntry.Properties[propertyName].Clear();
						}
					}
					else
					{
						_userEntry.Properties[propertyName].Value = propertyValue;
					}
				}
				else
				{
					_userEntry.Properties[propertyName].Clear();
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
							_userEntry.Properties[propertyName].Add(propertyValue.ToString());
						}
					}
					else
					{
						_userEntry.Properties[propertyName].Add(propertyValue);
					}
				}
			}

			_userEntry.CommitChanges();
		}

		/// <summary>
		/// Sets the password, unlocks the account and optionally forces a change at next logon, all
		/// saved in one Save.
		/// </summary>
		public void SetPassword(string password, bool expirePasswordNow)
		{
            _user.SetPassword(password);
			_user.UnlockAccount();
			if (expirePasswordNow)
			{
				_user.ExpirePasswordNow();
			}
			_user.Save();
		}

		/// <summary>
		/// With enforceHistory the password is set over LDAP by LdapPasswordModifier using the
		/// stored connection settings, and expirePasswordNow has no effect. Either path ends by
		/// unlocking the account.
		/// </summary>
		public void SetPassword(string password, bool enforceHistory, bool expirePasswordNow)
		{
			if (enforceHistory)
			{
				using (LdapPasswordModifier ldapPasswordModifier = new LdapPasswordModifier(_server, _adUser, _adPassword, _useSecureLdap))
                {
					ldapPasswordModifier.SetPassword(_user.DistinguishedName, password, enforceHistory);
				}
			}
			else
			{
                _user.SetPassword(password);
				if (expirePasswordNow)
                {
					_user.ExpirePasswordNow();
                }
				_user.Save();
			}
			_user.UnlockAccount();
		}

		public void ChangePassword(string oldPassword, string newPassword)
		{
			_user.ChangePassword(oldPassword, newPassword);
			_user.Save();
		}

		/// <summary>
		/// daysLeft is max password age minus whole days since the last set. For example, a 42-day
		/// policy with the password set 40 days ago gives 2, which is within a period of 7. It
		/// stays 0 and returns false when the password never expires, the policy has no maximum or
		/// no set time is recorded.
		/// </summary>
		public bool IsPasswordExpirationWithinPeriod(int period, out int daysLeft)
		{
			daysLeft = 0;
			bool isPasswordExpirationWithinPeriod = false;

			if (!_user.PasswordNeverExpires)
            {
				DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, _domainName);
				Domain domain = Domain.GetDomain(context);
				DomainPolicy domainPolicy = new DomainPolicy(domain.GetDirectoryEntry());
				TimeSpan maxPasswordAge = domainPolicy.MaxPasswordAge;

				if (maxPasswordAge != TimeSpan.MaxValue)
                {
					if (_user.LastPasswordSet != null)
                    {
						int daysSinceLastPasswordSet = DateTime.UtcNow.Subtract((DateTime)_user.LastPasswordSet).Days;
						daysLeft = maxPasswordAge.Days - daysSinceLastPasswordSet;

						// if too close to expiration or number of days left is negative, the user must change their password
						if (daysLeft <= period)
                        {
							isPasswordExpirationWithinPeriod = true;
                        }
					}
				}
			}

			return isPasswordExpirationWithinPeriod;
		}

		public bool IsPasswordExpired()
		{
			bool isPasswordExpired = false;

			if (!_user.PasswordNeverExpires)
			{
				DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, _domainName);
				Domain domain = Domain.GetDomain(context);
				DomainPolicy domainPolicy = new DomainPolicy(domain.GetDirectoryEntry());
				TimeSpan maxPasswordAge = domainPolicy.MaxPasswordAge;

				if (maxPasswordAge != TimeSpan.MaxValue)
				{
					if (_user.LastPasswordSet != null)
                    {
						// Expiry is the last set time (UTC) plus the maximum age. Reaching that
						// instant exactly already counts as expired.
						DateTime passwordExpiresDate = ((DateTime)_user.LastPasswordSet).Add(maxPasswordAge);
						if (DateTime.UtcNow.CompareTo(passwordExpiresDate) >= 0)
						{
							isPasswordExpired = true;
						}
					}
				}
			}

			return isPasswordExpired;
		}

        /// <summary>
        /// unlockTime is the lockout time plus the policy's lockout duration. It is null when the
        /// account is not locked or the duration is unlimited.
        /// </summary>
        public bool IsAccountLockedOut(out DateTime? unlockTime)
        {
            unlockTime = null;
            bool isAccountLockedOut = _user.IsAccountLockedOut();

            if (isAccountLockedOut)
            {
				DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, _domainName);
				Domain domain = Domain.GetDomain(context);
				DomainPolicy domainPolicy = new DomainPolicy(domain.GetDirectoryEntry());
				TimeSpan lockoutDuration = domainPolicy.LockoutDuration;
				
				if (lockoutDuration != TimeSpan.MaxValue)
                {
					unlockTime = _user.AccountLockoutTime.Value.Add(lockoutDuration);
				}
			}
			return isAccountLockedOut;
        }

        public void UnlockAccount()
        {
            _user.UnlockAccount();
            _user.Save();
        }

		/// <summary>
		/// The null checks cover a user that was never found, where only the context exists.
		/// </summary>
		public void Dispose()
		{
			if (_context != null)
			{
				_context.Dispose();
			}
			if (_user != null)
			{
				_user.Dispose();
			}
			if (_userEntry != null)
			{
				_userEntry.Dispose();
			}
		}

		#endregion
	}
}
