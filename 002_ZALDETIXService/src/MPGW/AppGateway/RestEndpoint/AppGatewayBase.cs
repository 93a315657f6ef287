/*
 * Holds the gateway endpoint addresses and default request headers that the gateway client classes
 * inherit. The path templates are String.Format patterns that callers append to BaseUri's path.
 * The header getter fills a shared collection once, under a lock, and hands each caller its own
 * copy.
 */
using System;
using System.Net;

namespace ZALDETIX.MPGW.AppGateway.RestEndpoint
{
    /// <summary>
    /// Base class
    /// </summary>
    public class AppGatewayBaseUri
    {
        // Authentication function
        internal static Uri BaseUriTest = new Uri("https://api-dev.gateway.example/06/");
        internal static Uri BaseUri = new Uri("https://api.gateway.example:443/");
        /// <summary>
        /// BaseUri ends in a slash, so this resolves to its root plus "authentication".
        /// </summary>
        internal Uri AuthenticationUri = new Uri(BaseUri, "authentication");

        // Applications display function
        internal String GetVersionListUri = "applications/v1/{0}";

        // Member function
        internal String GetMemberListUri = "multiplan/v1/private-numbering-ids/{0}/members";
        /// <summary>
        /// {0} is the PNI and {1} the member number; the setter templates share this path and are
        /// sent as PUT.
        /// </summary>
        internal String GetMemberUri = "multiplan/v1/private-numbering-ids/{0}/members/{1}";
        internal String SetCliOverrideForMemberUri = "multiplan/v1/private-numbering-ids/{0}/members/{1}";

        // Profile function
        internal String GetAvailableProfilesUri = "multiplan/v1/private-numbering-ids/{0}/profiles";
        internal String SetProfileForMemberUri = "multiplan/v1/private-numbering-ids/{0}/members/{1}";

        // shared web header collection
        private static readonly WebHeaderCollection WebHeadersCollection = new WebHeaderCollection();

        // shared headers
        internal static WebHeaderCollection WebHeaders
        {
            // Each call returns a new collection, so a caller that adds Content-Type leaves later
            // requests unchanged.
            get
            {
                // Begin methods run calls on worker tasks, so the lock keeps the first-time fill
                // from running twice.
                lock (WebHeadersCollection)
                {
                    // first time then create headers
                    if (WebHeadersCollection.Count == 0)
                    {
                        WebHeadersCollection.Add("User-Agent", "Belverex Mobile Unified Communications Service v" +
                            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

                        WebHeadersCollection.Add("Accept", "application/json");
                    }

                    // return a copy of the collection
                    return new WebHeaderCollection { WebHeadersCollection };
                }
            }
        }
    }
}
