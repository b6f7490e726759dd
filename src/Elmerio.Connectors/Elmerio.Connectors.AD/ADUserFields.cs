/*
 * Constant LDAP attribute names for AD user entries, so that code refers to them by one spelling.
 * Because they are const, their values are compiled into every caller, and changing one needs
 * callers to be rebuilt. LDAPValueTypeOperations compares field names with ObjectSidField to read
 * objectSid as bytes. Program prints dn, sAMAccountName, objectGUID, objectSid, createTimeStamp
 * and pwdLastSet by literal strings that equal these constants.
 */
namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// The LDAP names of the AD user attributes.
    /// </summary>
    public static class ADUserFields
    {
        public const string CField = "c";

        public const string CanonicalNameField = "canonicalName";

        public const string CnField = "cn";

        public const string CoField = "co";

        public const string CompanyField = "company";

        public const string CountryCodeField = "countryCode";

        /// <summary>
        /// A GeneralizedTime value ending in Z; when its field is typed Date or DateTime,
        /// ConvertTime parses it through the ParseExact branch.
        /// </summary>
        public const string CreateTimeStampField = "createTimeStamp";

        public const string DepartmentField = "department";

        public const string DescriptionField = "description";

        public const string DisplayNameField = "displayName";

        public const string DNField = "dn";

        public const string FacsimileTelephoneNumberField = "facsimileTelephoneNumber";

        public const string GivenNameField = "givenName";

        public const string HomeDirectoryField = "homeDirectory";

        public const string HomePhoneField = "homePhone";

        public const string InfoField = "info";

        public const string InitialsField = "initials";

        public const string IpPhoneField = "ipPhone";

        public const string LField = "l";

        public const string MailField = "mail";

        public const string ManagerField = "manager";

        public const string MobileField = "mobile";

        public const string ModifyTimeStampField = "modifyTimeStamp";

        public const string MsDSPrincipalNameField = "msDS-PrincipalName";

        public const string NameField = "name";

        public const string ObjectCategoryField = "objectCategory";

        public const string ObjectClassField = "objectClass";

        /// <summary>
        /// Program makes this field the connector's key; when its field is typed Guid,
        /// AddValueToEntity reads it as bytes and turns it into a Guid.
        /// </summary>
        public const string ObjectGUIDField = "objectGUID";

        /// <summary>
        /// AddValueToEntity matches a field against this name to read its values as bytes and
        /// convert them to S-1-… text with ConvertSid.
        /// </summary>
        public const string ObjectSidField = "objectSid";

        public const string PagerField = "pager";

        public const string PhysicalDeliveryOfficeNameField = "physicalDeliveryOfficeName";

        public const string PostalCodeField = "postalCode";

        public const string PostOfficeBoxField = "postOfficeBox";

        public const string ProfilePathField = "profilePath";

        /// <summary>
        /// When its field is typed Date or DateTime, ConvertTime reads this integer as a FILETIME,
        /// and a value of 0 leaves the field unset.
        /// </summary>
        public const string PwdLastSetField = "pwdLastSet";

        public const string SAMAccountNameField = "sAMAccountName";

        public const string ScriptPathField = "scriptPath";

        public const string SnField = "sn";

        public const string StField = "st";

        public const string StreetAddressField = "streetAddress";

        public const string StructuralObjectClassField = "structuralObjectClass";

        public const string SubSchemaSubEntryField = "subSchemaSubEntry";

        public const string TelephoneNumberField = "telephoneNumber";

        public const string TitleField = "title";

        /// <summary>
        /// Its integer value is a combination of the bits named in the UserAccountControl enum.
        /// </summary>
        public const string UserAccountControlField = "userAccountControl";

        public const string UserPrincipalNameField = "userPrincipalName";

        public const string WWWHomePageField = "wWWHomePage";
    }
}
