/*
 * Holds in-memory, process-wide state for phone users: the static Informations map of
 * UserInformation records, the ProfileNames map, and static events for changes to a record. The
 * setters never raise these events; the code that changes a value calls the matching On… method.
 * UserInformation setters record when each value last changed, and for profile and number state
 * they also keep the previous value, so listeners can compare old and new. Records are identified
 * by Number alone for equality and hashing. The record also decides when the user's SIP address
 * should be looked up again, using timings read from RegistrySettings.
 */
using ZALDETIX.MPGW.AppGateway;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using MelleRio;

namespace ZALDETIX
{
    public class User
    {
        public static event Action<UserInformation> UserInformationNumberStateChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public static void OnUserInformationNumberStateChanged(UserInformation user) { if (UserInformationNumberStateChanged != null) UserInformationNumberStateChanged(user); }

        public static event Action<UserInformation> UserInformationUcProductChanged;
        public static void OnUserInformationUcProductChanged(UserInformation user) { if (UserInformationUcProductChanged != null) UserInformationUcProductChanged(user); }

        public static event Action<UserInformation> UserInformationProfileIdChanged;
        public static void OnUserInformationProfileIdChanged(UserInformation user) { if (UserInformationProfileIdChanged != null) UserInformationProfileIdChanged(user); }

        public static event Action<UserInformation> UserInformationCliOverrideNumberChanged;
        public static void OnUserInformationCliOverrideNumberChanged(UserInformation user) { if (UserInformationCliOverrideNumberChanged != null) UserInformationCliOverrideNumberChanged(user); }

        /// <summary>
        /// Shared across threads. ConcurrentDictionary makes single add, get and remove operations
        /// atomic, but not changes to the properties of a record it holds.
        /// </summary>
        public static readonly ConcurrentDictionary<string, UserInformation> Informations = new ConcurrentDictionary<string, UserInformation>();

        public static readonly ConcurrentDictionary<string, ProfileBean> ProfileNames = new ConcurrentDictionary<string, ProfileBean>();
        public static event Action ProfileNamesChanged;
        public static void OnProfileNamesChanged() { if (ProfileNamesChanged != null) ProfileNamesChanged.Invoke(); }

        [DebuggerDisplay("Number={Number},UcProduct={UcProduct},Profile={ProfileId},Bound={BoundNumber},Lync={LyncUserSipUri}")]
        public class UserInformation
        {
            /// <summary>
            /// Stamped once at construction. Modified and the other change times stay
            /// DateTime.MinValue until their first change.
            /// </summary>
            public readonly DateTime Created = DateTime.Now;
            public DateTime Modified { get; private set; }

            public string Number { get; private set; }

            private string _name;
            public string Name { get { return _name; } set { _name = value; Modified = DateTime.Now; } }

            private string _ucProduct = "NONE";
            /// <summary>
            /// A null value is stored as "NONE", and Modified moves only when the value actually
            /// differs.
            /// </summary>
            public string UcProduct { get { return _ucProduct; } set { if (_ucProduct != value) { _ucProduct = value ?? "NONE"; Modified = DateTime.Now; } } }

            private string _profileId;

            public string ProfileId
            {
                get
                {
                    return _profileId;
                }
                set
                {
                    // Assigning the current value is ignored, so PreviousProfileId and
                    // ProfileIdChanged keep describing the last real change.
                    if (_profileId != value)
                    {
                        PreviousProfileId = _profileId;
                        _profileId = value;
                        Modified = DateTime.Now;
                        ProfileIdChanged = DateTime.Now;
                    }
                }
            }
            public string PreviousProfileId { get; set; }
            public DateTime ProfileIdChanged { get; private set; }

            private string _cliOverrideNumberInOut = "0";
            /// <summary>
            /// Null or empty becomes "0". The bound CLI override fields follow the same rules, and
            /// the plain number fields store empty instead.
            /// </summary>
            public string CliOverrideNumberInOut { get { return _cliOverrideNumberInOut; } set { _cliOverrideNumberInOut = string.IsNullOrEmpty(value) ? "0" : value; } }

            private string _cliOverrideNumber = string.Empty;
            public string CliOverrideNumber { get { return _cliOverrideNumber; } set { _cliOverrideNumber = string.IsNullOrEmpty(value) ? string.Empty : value; } }

            public string BoundNumber { get; set; }

            private string _boundCliOverrideNumberInOut = "0";

            public string BoundCliOverrideNumberInOut { get { return _boundCliOverrideNumberInOut; } set { _boundCliOverrideNumberInOut = string.IsNullOrEmpty(value) ? "0" : value; } }

            private string _boundCliOverrideNumber = string.Empty;

            public string BoundCliOverrideNumber { get { return _boundCliOverrideNumber; } set { _boundCliOverrideNumber = string.IsNullOrEmpty(value) ? string.Empty : value; } }

            public string PNIId { get; set; }

            public enum MemberState { Unknown, Idle, Detached, Busy }

            /// <summary>
            /// Starts as Unknown, the first enum member. As with ProfileId, only a real change
            /// updates the previous value and the timestamps.
            /// </summary>
            private MemberState _numberState;
            public MemberState NumberState
            {
                get
                {
                    return _numberState;
                }
                set
                {
                    if (_numberState != value)
                    {
                        PreviousNumberState = _numberState;
                        _numberState = value;
                        Modified = DateTime.Now;
                        NumberStateChanged = DateTime.Now;
                    }
                }
            }
            public MemberState PreviousNumberState { get; set; }
            public DateTime NumberStateChanged { get; private set; }

            /// <summary>
            /// Tells whether the SIP address should be searched again. Null means it was never
            /// searched, so the answer is yes. Empty means a search found nothing, and another
            /// search is due once more than MPGWAppGatewayPollDelay seconds have passed. A found
            /// address is rechecked after ActiveDirectoryReevaluateSipUri seconds, but not while
            /// mobile presence is being published. For example, an empty value set at 10:00:00 with
            /// a 300 s delay gives false until 10:05:00 and true after that.
            /// </summary>
            public bool LyncSearchUserSipUri
            {
                get
                {
                    if (LyncUserSipUri == null)
                        return true;

                    if (LyncUserSipUri == string.Empty)
                    {
                        var timespan = DateTime.Now - LyncUserSipUriChanged;
                        if (timespan.TotalSeconds > RegistrySettings.Values.MPGWAppGatewayPollDelay)
                            return true;
                    }
                    else if (!string.IsNullOrEmpty(LyncUserSipUri))
                    {
                        if (!LyncMobilePresencePublish)
                        {
                            if ((DateTime.Now - LyncUserSipUriChanged).TotalSeconds > RegistrySettings.Values.ActiveDirectoryReevaluateSipUri)
                                return true;
                        }
                    }
                    return false;
                }
            }

            private string _lyncUserSipUri;
            /// <summary>
            /// Every assignment, even of the same value, restarts the timer that
            /// LyncSearchUserSipUri checks.
            /// </summary>
            public string LyncUserSipUri { get { return _lyncUserSipUri; } set { _lyncUserSipUri = value; Modified = DateTime.Now; LyncUserSipUriChanged = DateTime.Now; } }
            public DateTime LyncUserSipUriChanged { get; private set; }

            public ZALDETIX.UCMA.LyncUserEndpoint LyncUserEndpoint { get; set; }

            private bool _lyncMobilePresencePublish;
            public bool LyncMobilePresencePublish
            {
                get
                {
                    return _lyncMobilePresencePublish;
                }
                set
                {
                    _lyncMobilePresencePublish = value;
                    LyncMobilePresencePublishChanged = DateTime.Now;
                }
            }
            public DateTime LyncMobilePresencePublishChanged { get; private set; }

            /// <summary>
            /// This field has its own lock, so reads and writes from different threads are
            /// serialised.
            /// </summary>
            private readonly object _makeCallRequestConnectionIdSyncRoot = new object();
            private connectionID _makeCallRequestConnectionId;
            public connectionID MakeCallRequestConnectionId { get { lock (_makeCallRequestConnectionIdSyncRoot) return _makeCallRequestConnectionId; } set { lock (_makeCallRequestConnectionIdSyncRoot) _makeCallRequestConnectionId = value; } }

            public UserInformation(string number)
            {
                Number = number;
            }

            /// <summary>
            /// Two records are equal when their Number matches, whatever the other fields hold, and
            /// GetHashCode uses the same field. This lets records work as set members or dictionary
            /// keys.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is UserInformation)
                {
                    UserInformation other = (UserInformation)obj;
                    if (this.Number == other.Number)
                        return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return Number == null ? 0 : Number.GetHashCode();
            }

            public override string ToString()
            {
                return string.Format("User:{0}", Number);
            }
        }
    }
}
