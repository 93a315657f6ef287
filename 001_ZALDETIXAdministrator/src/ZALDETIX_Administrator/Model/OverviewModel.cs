/*
 * Holds a creation time, a Lync SIP URI, and a mobile presence publish flag with its change time.
 */
using System;

namespace ValsaVex.Model
{
    public class OverviewModel
    {
        public DateTime Created { get; set; }

        public string LyncUserSipUri { get; set; }
        public bool LyncMobilePresencePublish { get; set; }
        public DateTime LyncMobilePresencePublishChanged { get; set; }
    }
}
