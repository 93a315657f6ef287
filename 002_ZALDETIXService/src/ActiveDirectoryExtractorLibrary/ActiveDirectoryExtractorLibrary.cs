/*
 * Looks up Active Directory users who have a SIP address together with a telephone or mobile
 * number, and returns those values as plain ActiveDirectoryUser records. Extractor holds the
 * domain and optional credentials, and its public methods all lead into
 * GetDataFromActiveDirectory. That method builds an ExtentedUserPrincipal as a query-by-example
 * filter, runs a PrincipalSearcher inside a fresh PrincipalContext, and reads the raw attributes
 * from each result's DirectoryEntry. ExtentedUserPrincipal exposes the telephoneNumber, mobile and
 * msRTCSIP-PrimaryUserAddress attributes, which UserPrincipal lacks, so that they can take part in
 * the filter. No connection is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace ActiveDirectoryExtractorLibrary
{
    /// <summary>
    /// Result record: only the number for the queried phone type is filled, and the other one stays
    /// null.
    /// </summary>
    [DebuggerDisplay("SipAddress {SipAddress}, TelephoneNumber {TelephoneNumber}, MobileNumber {MobileNumber}")]
    public class ActiveDirectoryUser
    {
        public string TelephoneNumber { get; set; }
        public string MobileNumber { get; set; }
        public string SipAddress { get; set; }
    }

    /// <summary>
    /// The AccountManagement extension mechanism needs this subclass: DirectoryObjectClass and
    /// DirectoryRdnPrefix tell it which objectClass to search and how new objects are named, and
    /// each property below maps to one LDAP attribute through ExtensionGet and ExtensionSet.
    /// </summary>
    [DirectoryObjectClass("User")]
    [DirectoryRdnPrefix("CN")]
    public class ExtentedUserPrincipal : UserPrincipal
    {
        /// <summary>
        /// This constructor is used to build the query-by-example filter in Extractor.
        /// </summary>
        public ExtentedUserPrincipal(PrincipalContext context)
            : base(context)
        { }

        public ExtentedUserPrincipal(PrincipalContext context, string samAccountName,
                                     string password, bool enabled)
            : base(context, samAccountName, password, enabled)
        { }

        [DirectoryProperty("telephoneNumber")]
        public string TelephoneNumber
        {
            get
            {
                // ExtensionGet returns every value of the attribute. FirstOrDefault gives null
                // when the attribute is absent, and the as-cast gives null for a non-string value.
                return ExtensionGet("telephoneNumber").FirstOrDefault() as string;
            }
            set
            {
                // On a query-filter principal this value becomes a search condition, so "*"
                // matches any user who has the attribute at all.
                ExtensionSet("telephoneNumber", value);
            }
        }

        [DirectoryProperty("mobile")]
        public string MobileNumber
        {
            get
            {
                return ExtensionGet("mobile").FirstOrDefault() as string;
            }
            set
            {
                ExtensionSet("mobile", value);
            }
        }

        [DirectoryProperty("msRTCSIP-PrimaryUserAddress")]
        public string SipAddress
        {
            get
            {
                return ExtensionGet("msRTCSIP-PrimaryUserAddress").FirstOrDefault() as string;
            }
            set
            {
                ExtensionSet("msRTCSIP-PrimaryUserAddress", value);
            }
        }
    }

    public class Extractor
    {
        private readonly string _domainName;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// When true, each search adds Enabled = true to the filter, so disabled accounts are
        /// skipped.
        /// </summary>
        public bool SearchOnlyForAuthentication { get; set; }

        public Extractor(string domainName, string userName, string password)
        {
            #region Domain name & credentials

            _domainName = domainName;
            _userName = userName;
            _password = password;

            // A blank user name or password drops both values, so PrincipalContext connects with
            // the running process's credentials instead of half a credential pair.
            if ((string.IsNullOrWhiteSpace(_userName)) || (String.IsNullOrWhiteSpace(_password)))
            {
                _userName = null;
                _password = null;
            }

            // With no domain configured, the DNS domain of this machine is used.
            if (string.IsNullOrWhiteSpace(_domainName))
            {
                _domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }

            #endregion

            SearchOnlyForAuthentication = true;
        }

        public ActiveDirectoryUser[] GetSipAddressByTelephone(string container = null)
        {
            return SipAddressByPhoneType(PhoneType.Telephone, container);
        }

        public ActiveDirectoryUser[] GetSipAddressByMobile(string container = null)
        {
            return SipAddressByPhoneType(PhoneType.Mobile, container);
        }

        public ActiveDirectoryUser GetSipAddressByPhoneNumber(PhoneType phoneType, string phoneNumber, string container = null)
        {
            return SipAddressByPhoneNumber(phoneType, phoneNumber, container);
        }

        private ActiveDirectoryUser[] SipAddressByPhoneType(PhoneType phoneType, string container = null)
        {
            return GetDataFromActiveDirectory(phoneType, null, container);
        }

        /// <summary>
        /// Returns the first match in search order, or null when nothing matches. If several users
        /// share the number, only one of them is returned.
        /// </summary>
        private ActiveDirectoryUser SipAddressByPhoneNumber(PhoneType phoneType, string phoneNumber, string container = null)
        {
            var users = GetDataFromActiveDirectory(phoneType, phoneNumber, container);

            if (users.Length > 0)
                return users[0];

            return null;
        }

        /// <summary>
        /// A null phoneNumber lists every user who has the chosen phone attribute, and a value
        /// limits the result to that number. Every query also requires a SIP address to be present.
        /// </summary>
        private ActiveDirectoryUser[] GetDataFromActiveDirectory(PhoneType phoneType, string phoneNumber = null, string container = null)
        {
            var result = new List<ActiveDirectoryUser>();

            // A new context is created for each call and disposed at the end, so each search opens
            // its own directory connection.
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, _domainName, container, _userName, _password))
            {
                var queryUser = new ExtentedUserPrincipal(context) { SipAddress = "*" };
                if (SearchOnlyForAuthentication)
                    queryUser.Enabled = true;

                // A phoneType that matches neither case leaves the phone attribute out of the
                // filter.
                switch (phoneType)
                {
                    case PhoneType.Telephone:
                        {
                            queryUser.TelephoneNumber = phoneNumber ?? "*";
                            break;
                        }
                    case PhoneType.Mobile:
                        {
                            queryUser.MobileNumber = phoneNumber ?? "*";
                            break;
                        }
                }

                using (var searcher = new PrincipalSearcher(queryUser))
                {
                    searcher.QueryFilter = queryUser;
                    using (var results = searcher.FindAll())
                    foreach (var found in results)
                    using (found)
                    {
                        var entry = found.GetUnderlyingObject() as DirectoryEntry;
                        if (entry == null)
                            return new ActiveDirectoryUser[] { };

                        // The attribute name comes from the PhoneType member's Description, or
                        // from its name if it has none, so each member must name the LDAP
                        // attribute it stands for.
                        var telephone = GetProperty(entry, GetEnumDescription(phoneType));
                        var sipAddress = GetProperty(entry, "msRTCSIP-PrimaryUserAddress"); //SipAddress

                        try
                        {
                            result.Add(new ActiveDirectoryUser
                            {
                                MobileNumber = object.Equals(phoneType, PhoneType.Mobile) ? telephone : null,
                                TelephoneNumber = object.Equals(phoneType, PhoneType.Telephone) ? telephone : null,
                                SipAddress = sipAddress,
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the first value of a possibly multi-valued attribute as text, or null when the
        /// entry lacks that attribute.
        /// </summary>
        private static string GetProperty(DirectoryEntry entry, string name) 
        {
            if (!entry.Properties.Contains(name))
                return null;

            return entry.Properties[name][0].ToString();
        }

        /// <summary>
        /// Reads the DescriptionAttribute on the enum member through reflection. A member without
        /// one yields its own name.
        /// </summary>
        private static string GetEnumDescription(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());

            DescriptionAttribute[] attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;

            return value.ToString();
        }
    }
}
