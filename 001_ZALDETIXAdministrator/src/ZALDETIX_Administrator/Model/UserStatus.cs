/*
 * Wraps a UserInformation in a bindable object whose read-only properties each forward to the
 * wrapped instance. Replacing or changing that instance raises no notification by itself, so
 * callers invoke AllPropertyHasChanged to refresh bindings.
 */
using System;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer.MPGWUserStatus;

namespace ValsaVex.Model
{
    public class UserStatus : BaseViewModel
    {
        public UserStatus(UserInformation mpgwUserStatus)
        {
            MPGWUserStatus = mpgwUserStatus;
        }

        public void AllPropertyHasChanged()
        {
            // By INotifyPropertyChanged convention, an empty name signals that all properties
            // changed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// The setter raises no event, and the getters below throw a NullReferenceException if this
        /// is null.
        /// </summary>
        public UserInformation MPGWUserStatus { get; set; }

        public string Number { get { return MPGWUserStatus.Number; } }
        public DateTime NumberStateChanged { get { return MPGWUserStatus.NumberStateChanged; } }
        public UserInformation.MemberState State { get { return MPGWUserStatus.State; } }
        public string UCProduct { get { return MPGWUserStatus.UCProduct; } }
        public string ProfileId { get { return MPGWUserStatus.ProfileId; } }
        public string ProfileEnglishName { get { return MPGWUserStatus.ProfileEnglishName; } }
        public DateTime Created { get { return MPGWUserStatus.Created; } }
        public bool LyncMobilePresencePublish { get { return MPGWUserStatus.LyncMobilePresencePublish; } }
        public string LyncUserSIPUri { get { return MPGWUserStatus.LyncUserSIPUri; } }
    }
}
