/*
 * Pairs a mobile number with a member state; the static using lets the nested MemberState type be
 * named through UserInformation.
 */
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer.MPGWUserStatus;

namespace ValsaVex.Model
{
    public class SetStateModel
    {
        public string MobileNumber { get; set; }
        public UserInformation.MemberState SelectedMemberState { get; set; }
    }
}
