using System.Xml.Serialization;

namespace Zennotec.Common
{
    #region Enums

    /// <summary>
    /// Well-known container enums.
    /// </summary>
    public enum WellKnownContainer
    {
        /// <summary>
        /// Users container GUID.
        /// </summary>
        [XmlEnum("a9d1ca15768811d1aded00c04fd8d5cd")]
        Users,

        /// <summary>
        /// Computers container GUID.
        /// </summary>
        [XmlEnum("aa312825768811d1aded00c04fd8d5cd")]
        Computers,

        /// <summary>
        /// System container GUID.
        /// </summary>
        [XmlEnum("ab1d30f3768811d1aded00c04fd8d5cd")]
        System,

        /// <summary>
        /// Domain Controllers container GUID.
        /// </summary>
        [XmlEnum("a361b2ffffd211d1aa4b00c04fd7d83a")]
        DomainControllers,

        /// <summary>
        /// Infrastructure container GUID.
        /// </summary>
        [XmlEnum("2fbac1870ade11d297c400c04fd8d5cd")]
        Infrastructure,

        /// <summary>
        /// Deleted Objects container GUID.
        /// </summary>
        [XmlEnum("18e2ea80684f11d2b9aa00c04f79f805")]
        DeletedObjects,

        /// <summary>
        /// Lost And Found container GUID.
        /// </summary>
        [XmlEnum("ab8153b7768811d1aded00c04fd8d5cd")]
        LostAndFound
    }

    /// <summary>
    /// Password policy flags.
    /// </summary>
    [System.Flags]
    public enum PasswordPolicy
    {
        /// <summary>
        /// Names and values follow the Windows domain password-properties bits. Flags allows
        /// combining them, e.g. 1 | 32 = 33 for complex passwords with password changes refused.
        /// </summary>
        DOMAIN_PASSWORD_COMPLEX = 1,
        DOMAIN_PASSWORD_NO_ANON_CHANGE = 2,
        DOMAIN_PASSWORD_NO_CLEAR_CHANGE = 4,
        DOMAIN_LOCKOUT_ADMINS = 8,
        DOMAIN_PASSWORD_STORE_CLEARTEXT = 16,
        DOMAIN_REFUSE_PASSWORD_CHANGE = 32
    }

    /// <summary>
    /// DS get domain controller (DC) flags.
    /// </summary>
    [System.Flags]
    internal enum DsGetDcFlags : uint
    {
        /// <summary>
        /// If DC cache is enabled, determine if the DC is available and writable. If not, discover an available DC.
        /// </summary>
        DS_FORCE_REDISCOVERY = 0x00000001,

        /// <summary>
        /// Require a DS-enabled DC.
        /// </summary>
        DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,

        /// <summary>
        /// Prefer a DS-enabled DC.
        /// </summary>
        DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,

        /// <summary>
        /// Require a global catalog (GC) DC.
        /// </summary>
        DS_GC_SERVER_REQUIRED = 0x00000040,

        /// <summary>
        /// Require a primary domain controller (PDC).
        /// </summary>
        DS_PDC_REQUIRED = 0x00000080,

        /// <summary>
        /// Get a DC in the background, only if the cached DC is not in the well-known site from which the application runs.
        /// </summary>
        DS_BACKGROUND_ONLY = 0x00000100,

        /// <summary>
        /// Force an IP address return (but can also return a domain name).
        /// </summary>
        DS_IP_REQUIRED = 0x00000200,

        /// <summary>
        /// Require a Kerberos key distribution center (KDC).
        /// </summary>
        DS_KDC_REQUIRED = 0x00000400,

        /// <summary>
        /// Require a DC with timeserv running locally.
        /// </summary>
        DS_TIMESERV_REQUIRED = 0x00000800,

        /// <summary>
        /// Require a writeable DC; if the DC does not support writeable access, return an error.
        /// </summary>
        DS_WRITABLE_REQUIRED = 0x00001000,

        /// <summary>
        /// If there is no DC with timeserv running locally, return one that is either running timeserv remotely or is a non-PDC.
        /// </summary>
        DS_GOOD_TIMESERV_PREFERRED = 0x00002000,

        /// <summary>
        /// Return a cached DC by eliminating self DC from the search. If not available, discover another DC.
        /// </summary>
        DS_AVOID_SELF = 0x00004000,

        /// <summary>
        /// Use only LDAP ping so that no active directory service logon (ADS_AUTHENTICATION) can take place.
        /// </summary>
        DS_ONLY_LDAP_NEEDED = 0x00008000,

        /// <summary>
        /// The domain name parameter is a flat name. This flag is currently produced only by a call to DsEnumerateDomainTrusts with the DS_DOMAIN_IN_FOREST, DS_DOMAIN_DIRECT_OUTBOUND, or DS_DOMAIN_IN_FOREST flag set on forests that support flat names. If DsGetDcName is called with a flat name and this is not set, DsGetDcName will attempt to use the name as a DNS name.
        /// </summary>
        DS_IS_FLAT_NAME = 0x00010000,

        /// <summary>
        /// The domain name parameter is a DNS name. This flag is produced only by a call to the DsEnumerateDomainTrusts function with DS_DOMAIN_TREE_ROOT flag set. If DNS servers are not available on the host, DsEnumerateDomainTrusts cannot set this flag.
        /// </summary>
        DS_IS_DNS_NAME = 0x00020000,

        /// <summary>
        /// Return the DNS name of the discovered DC in the DomainControllerName member of the DOMAIN_CONTROLLER_INFO structure.
        /// </summary>
        DS_RETURN_DNS_NAME = 0x40000000,

        /// <summary>
        /// Return the flat name of the discovered DC in the DomainControllerName member of the DOMAIN_CONTROLLER_INFO structure.
        /// </summary>
        DS_RETURN_FLAT_NAME = 0x80000000
    }

    /// <summary>
    /// This enum specifies the format that a user-supplied name follows or the format that
    /// a caller wants a user-supplied name translated into.
    /// </summary>
    public enum DS_NAME_FORMAT
    {
      /// <summary>
      /// These numbers are the name-format codes used with DsCrackNames, so members must not be
      /// renumbered.
      /// </summary>
      DS_UNKNOWN_NAME = 0,
      DS_FQDN_1779_NAME = 1,
      DS_NT4_ACCOUNT_NAME = 2,
      DS_DISPLAY_NAME = 3,
      DS_DOMAIN_SIMPLE_NAME = 4,
      DS_ENTERPRISE_SIMPLE_NAME = 5,
      DS_UNIQUE_ID_NAME = 6,
      DS_CANONICAL_NAME = 7,
      DS_USER_PRINCIPAL_NAME = 8,
      DS_CANONICAL_NAME_EX = 9,
      DS_SERVICE_PRINCIPAL_NAME = 10,
      DS_SID_OR_SID_HISTORY_NAME = 11,
      DS_DNS_DOMAIN_NAME = 12
    }

    /// <summary>
    /// Flags for DsCrackNames. Test the zero member by equality rather than HasFlag, because
    /// HasFlag with zero is always true.
    /// </summary>
    [System.Flags]
    public enum DS_NAME_FLAGS
    {
        DS_NAME_NO_FLAGS = 0x0,
        DS_NAME_FLAG_SYNTACTICAL_ONLY = 0x1,
        DS_NAME_FLAG_EVAL_AT_DC = 0x2,
        DS_NAME_FLAG_GCVERIFY = 0x4,
        DS_NAME_FLAG_TRUST_REFERRAL = 0x8
    }

    /// <summary>
    /// Per-name status codes from DsCrackNames. Only zero means the name was translated.
    /// </summary>
    public enum DS_NAME_ERROR
    {
        DS_NAME_NO_ERROR = 0,
        DS_NAME_ERROR_RESOLVING = 1,
        DS_NAME_ERROR_NOT_FOUND = 2,
        DS_NAME_ERROR_NOT_UNIQUE = 3,
        DS_NAME_ERROR_NO_MAPPING = 4,
        DS_NAME_ERROR_DOMAIN_ONLY = 5,
        DS_NAME_ERROR_NO_SYNTACTICAL_MAPPING = 6,
        DS_NAME_ERROR_TRUST_REFERRAL = 7
    }

    /// <summary>
    /// ADsOpenObject flags.
    /// </summary>
    enum ADS_OPTION_ENUM
    {
        /// <summary>
        /// No explicit values are given, so each number is the member's position: SERVERNAME is 0
        /// and ACCUMULATIVE_MODIFICATION is 8. Inserting or reordering members changes every later
        /// number, and they must stay aligned with the ADSI option codes.
        /// </summary>
        ADS_OPTION_SERVERNAME,
        ADS_OPTION_REFERRALS,
        ADS_OPTION_PAGE_SIZE,
        ADS_OPTION_SECURITY_MASK,
        ADS_OPTION_MUTUAL_AUTH_STATUS,
        ADS_OPTION_QUOTA,
        ADS_OPTION_PASSWORD_PORTNUMBER,
        ADS_OPTION_PASSWORD_METHOD,
        ADS_OPTION_ACCUMULATIVE_MODIFICATION
    }
    #endregion

    /// <summary>
    /// Group Type enums.
    /// </summary>
    [System.Flags]
    public enum GroupType : uint
    {
        /// <summary>
        /// Local Distribution GroupType.
        /// </summary>
        LocalDistribution = 0x00000004,

        /// <summary>
        /// Local Security GroupType.
        /// </summary>
        LocalSecurity = 0x80000000 + 0x00000004,

        /// <summary>
        /// Global Distribution GroupType.
        /// </summary>
        GlobalDistribution = 0x00000002,

        /// <summary>
        /// Global Security GroupType.
        /// </summary>
        GlobalSecurity = 0x80000000 + 0x00000002,

        /// <summary>
        /// Universal Distribution GroupType.
        /// </summary>
        UniversalDistribution = 0x00000008,

        /// <summary>
        /// Universal Security GroupType.
        /// </summary>
        UniversalSecurity = 0x80000000 + 0x00000008
    }
}
