using System.ComponentModel;

namespace ActiveDirectoryExtractorLibrary
{
    /// <summary>
    /// A short enum containing a description that brings the two phone types MOBILE and PHONE
    /// to the LDAP properties used for these info
    /// </summary>
    public enum PhoneType
    {
        [Description("telephoneNumber")]
        Telephone,

        [Description("mobile")]
        Mobile
    }
}
