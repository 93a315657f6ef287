/*
 * Relays changes in users' number state to presence endpoints hosted on a UCMA
 * CollaborationPlatform, resolving each user's SIP address from Active Directory by mobile number.
 * Initialization builds the platform settings, Start begins asynchronous platform startup, and
 * PlatformStartupCallback then starts a long-running consumer task. That task subscribes to
 * User.UserInformationNumberStateChanged, whose handler feeds a BlockingCollection the task
 * drains, looking up SIP URIs and creating or updating each user's LyncUserEndpoint. Stop reverses
 * this order: it unsubscribes, completes the queue, stops endpoints, then shuts the platform down.
 * All paths read and write the shared User.Informations dictionary, keyed by number without a
 * leading '+'.
 */
using ActiveDirectoryExtractorLibrary;
using Microsoft.Rtc.Collaboration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using static ZALDETIX.User;

namespace ZALDETIX.UCMA
{
    /// <summary>
    /// Singleton: the constructor is private, so Factory is the only instance and all callers share
    /// one platform, one queue and one trace level.
    /// </summary>
    public class LyncAggregator
    {
        public static readonly LyncAggregator Factory = new LyncAggregator();

        #region TraceLog and EventLog
        /// <summary>
        /// Threshold for ToTrace; with the TraceLevel enum order Off &lt; Error &lt; Warning &lt;
        /// Info &lt; Verbose, a message passes only when its level is at or below this value, e.g.
        /// with Warning set an Info message is dropped.
        /// </summary>
        public TraceLevel TraceLevel { get; set; }

        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            // Needed because a message passed with level Off would otherwise satisfy the
            // comparison below; this keeps an Off setting fully silent.
            if (TraceLevel == TraceLevel.Off)
                return;

            if (TraceLevel >= infoLevel)

            {
                // The prefix comes from ToString, so console lines read "LyncAgg:" followed by the
                // message.
                Console.WriteLine(this + ":" + message);

                OnTraceLog(infoLevel, message);
            }
        }

        public override string ToString()
        {
            return "LyncAgg";
        }

        /// <summary>
        /// Writes to the service's event log; any exception is swallowed so a failed log write
        /// never aborts the caller's error handling.
        /// </summary>
        private void ToEventLog(System.Diagnostics.EventLogEntryType type, string text)
        {
            try
            {
                ZALDETIXWindowsService.Log.WriteEntry(this + ":" + text, type);
            }
            catch//eventlog source or log doesnt exist
            {
            }
        }

        /// <summary>
        /// Raised with the level, the source name from ToString, and the message, only for messages
        /// that pass the TraceLevel filter.
        /// </summary>
        public event Action<TraceLevel, string, string> TraceLog;
        private void OnTraceLog(TraceLevel infoLevel, string message)
        {
            // Copying the delegate to a local keeps the null check and the call on the same value,
            // even if another thread unsubscribes in between.
            var handler = TraceLog;
            if (handler != null)
                handler(infoLevel, ToString(), message);
        }


        /// <summary>
        /// Raised with a readable outcome line for each SIP lookup: found, not found, or failed for
        /// an OU.
        /// </summary>
        public event Action<string> ActiveDirectoryLookup;
        private void OnActiveDirectoryLookup(string message)
        {
            var handler = ActiveDirectoryLookup;
            if (handler != null)
                handler(message);
        }
        #endregion

        #region Init
        private LyncAggregator()
        {
        }
        #endregion

        #region Lync Aggregator
        private ServerPlatformSettings _platformSettings;
        private CollaborationPlatform _platform;

        /// <summary>
        /// Filled by MPGW_UserInformationNumberStateChanged and drained only by the task below; it
        /// is created in BeginAggregation and completed in StopAggregation, so it stays null until
        /// the platform has started.
        /// </summary>
        BlockingCollection<UserInformation> _userInformationNumberStateChangedQueue;
        Task _userInformationNumberStateChangedTask;

        /// <summary>
        /// Port and GRUU are kept only for tracing; the platform settings built from them carry the
        /// values actually used.
        /// </summary>
        private int _lyncPort;
        private string _lyncGruu;

        /// <summary>
        /// Must run before Start. On any failure, a missing certificate included, the settings are
        /// left null, so a later Start throws inside its own try and only logs the failure instead
        /// of starting.
        /// </summary>
        public void Initialization(int port, string gruu)
        {
            try
            {
                _lyncPort = port;
                _lyncGruu = gruu;
                ToTrace(TraceLevel.Warning, string.Format("Lync Aggregator Initialization: Port is {0}, GRUU:{1}", _lyncPort, _lyncGruu));

                //// Get certificate based on HostName
                X509Certificate2 certificate = CertificateHelper.GetLocalCertificate();
                if (certificate == null)
                    throw new ArgumentNullException("Certificate not found");

                // Setup  ServerPlatformSettings
                // The application name MUST be a constant string per application identity, MUST be the same across multiple endpoints if high availability is needed, used as SRV service name
                this._platformSettings = new ServerPlatformSettings("Fabrikam Mobile Unified Communications", Dns.GetHostEntry("localhost").HostName, port, gruu, certificate);
                // The settings are only stored here; nothing connects until Start creates the
                // CollaborationPlatform from them.
                this._platformSettings.DefaultAudioVideoProviderEnabled = false;
            }
            catch (Exception ex)
            {
                ToEventLog(System.Diagnostics.EventLogEntryType.Error, "Initialization failed - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                ToTrace(TraceLevel.Error, "Initialization failed - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                this._platformSettings = null;
            }
        }

        /// <summary>
        /// Does nothing while a platform exists. Startup is asynchronous, so returning from Start
        /// does not mean the platform is running; that is confirmed only in
        /// PlatformStartupCallback. On failure _platform is reset so Start can be called again.
        /// </summary>
        public void Start()
        {
            if (_platform == null)
            {
                try
                {
                    if (_platformSettings == null)
                        throw new ArgumentNullException("Initialization function has not been called");

                    ToEventLog(System.Diagnostics.EventLogEntryType.Information, "Start Lync Aggregator");
                    ToTrace(TraceLevel.Warning, "Start Lync Aggregator");

                    // Create the endpoint
                    this._platform = new CollaborationPlatform(this._platformSettings);
                    // The platform is passed as AsyncState so the callback can call EndStartup on
                    // the same instance.
                    this._platform.BeginStartup(PlatformStartupCallback, this._platform);
                }
                catch (Exception ex)
                {
                    ToEventLog(System.Diagnostics.EventLogEntryType.Error, "Platform startup failed - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                    ToTrace(TraceLevel.Error, "Platform startup failed - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                    this._platform = null;
                }
            }
        }

        /// <summary>
        /// StopAggregation runs first so no new endpoints are created on a platform that is
        /// shutting down. The wait is capped at 25 seconds and _platform is cleared either way, so
        /// a later Start can build a new platform even if the old shutdown has not finished.
        /// </summary>
        public void Stop()
        {
            if (_platform != null)
            {
                ToTrace(TraceLevel.Warning, "Stop Lync Aggregator");

                StopAggregation();

                try
                {
                    // The callback only completes the shutdown and traces errors; this method does
                    // not depend on it having run.
                    var shutdownResult = _platform.BeginShutdown(ar =>
                    {
                        try
                        {
                            CollaborationPlatform cp = (CollaborationPlatform)ar.AsyncState;
                            cp.EndShutdown(ar);
                        }
                        catch (Exception ex)
                        {
                            ToTrace(TraceLevel.Error, "Platform shutdown - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                        }
                    }, _platform);

                    shutdownResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(25));

                    this._platform = null;

                    ToEventLog(System.Diagnostics.EventLogEntryType.Information, "Lync Aggregator has stopped");
                    ToTrace(TraceLevel.Warning, "Lync Aggregator has stopped");
                }
                catch (Exception ex)
                {
                    ToEventLog(System.Diagnostics.EventLogEntryType.Error, "Platform shutdown - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                    ToTrace(TraceLevel.Error, "Platform shutdown - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                    this._platform = null;
                }
            }
        }

        /// <summary>
        /// Runs on a library thread when startup completes. EndStartup rethrows any startup error,
        /// so BeginAggregation runs only after a successful start; on failure _platform is cleared
        /// so Start can retry.
        /// </summary>
        private void PlatformStartupCallback(IAsyncResult ar)
        {
            try
            {
                CollaborationPlatform cp = (CollaborationPlatform)ar.AsyncState;
                cp.EndStartup(ar);

                ToEventLog(System.Diagnostics.EventLogEntryType.Information, "Lync Aggregator has started");
                ToTrace(TraceLevel.Warning, "Lync Aggregator has started");

                BeginAggregation();
            }
            catch (Exception ex)
            {
                ToEventLog(System.Diagnostics.EventLogEntryType.Error, "PlatformStartupCallback - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                ToTrace(TraceLevel.Error, "PlatformStartupCallback - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                this._platform = null;
            }
        }

        /// <summary>
        /// Creates a fresh queue and task on each successful start. LongRunning is used because the
        /// consumer blocks on the queue for the platform's whole lifetime.
        /// </summary>
        private void BeginAggregation()
        {
            ToTrace(TraceLevel.Warning, "Start NumberState Changed Queue");
            _userInformationNumberStateChangedQueue = new BlockingCollection<UserInformation>();
            _userInformationNumberStateChangedTask = new Task(() => ProcessNumberStateChangedQueue(), TaskCreationOptions.LongRunning);
            _userInformationNumberStateChangedTask.Start();
        }

        private void StopAggregation()
        {
            // cut off any UserInformation.NumberStateChanged events from occuring
            User.UserInformationNumberStateChanged -= MPGW_UserInformationNumberStateChanged;

            // Null when the platform never finished starting, in which case no consumer exists to
            // wait for.
            if (_userInformationNumberStateChangedQueue != null)
            {
                ToTrace(TraceLevel.Warning, "Ending NumberState Changed Queue");

                // CompleteAdding lets GetConsumingEnumerable finish once queued items are
                // processed; the wait below gives the consumer up to 25 seconds to drain them and
                // unsubscribe.
                _userInformationNumberStateChangedQueue.CompleteAdding();

                if (_userInformationNumberStateChangedTask != null)
                    _userInformationNumberStateChangedTask.Wait(TimeSpan.FromSeconds(25));

                ToTrace(TraceLevel.Warning, "NumberState Changed Queue has ended");
            }

            ToTrace(TraceLevel.Warning, "Terminating all active UserEndpoint");
            // Runs whether or not a queue existed, stopping every user entry that holds an
            // endpoint.
            foreach (KeyValuePair<string, UserInformation> kv in User.Informations.Where(k => k.Value.LyncUserEndpoint != null))
            {
                kv.Value.LyncUserEndpoint.Stop();

            }
        }
        #endregion

        #region Lync Aggregator Callback

        /// <summary>
        /// Bulk pass that fills LyncUserSipUri for numbers already in User.Informations; it neither
        /// adds users nor creates endpoints. It returns at once until Start has created the
        /// platform. With OUs configured, each OU is searched in turn and an error in one OU is
        /// logged while the loop moves on; otherwise one search is made and any error reaches the
        /// outer catch.
        /// </summary>
        public void RebuildAggregator()
        {
            if (_platform == null)
                return;

            try
            {
                if (User.Informations.Count > 0)
                {
                    //Create put all SIP Uri in OUs
                    if (RegistrySettings.Values.ActiveDirectoryOUs.Length > 0)
                    {
                        foreach (string ou in RegistrySettings.Values.ActiveDirectoryOUs)
                        {
                            try
                            {
                                // Server, user id and password come from the connection string
                                // keys of the configured domain setting; a new Extractor is built
                                // for every OU.
                                ConnectionStringBuilder domain = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
                                Extractor lookup = new Extractor(domain["server"], domain["user id"], domain["password"]) { SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers };

                                foreach (ActiveDirectoryUser user in lookup.GetSipAddressByMobile(ou))
                                {
                                    // Normalises the directory's number to the dictionary key
                                    // form: "+4512345678" becomes "4512345678" before
                                    // ReplaceNonBreaking is applied; numbers not already in the
                                    // dictionary are only reported.
                                    string mobile = user.MobileNumber.Replace("+", string.Empty);
                                    mobile = mobile.ReplaceNonBreaking();
                                    UserInformation userinfo;
                                    if (User.Informations.TryGetValue(mobile, out userinfo))
                                    {
                                        // Stored lowercased; when several OUs return the same
                                        // mobile number, the last one searched overwrites earlier
                                        // matches.
                                        userinfo.LyncUserSipUri = user.SipAddress.ToLower();
                                        OnActiveDirectoryLookup(string.Format("Found SIP [{0}] for mobile [{1}] in this OU", userinfo.LyncUserSipUri, userinfo.Number));
                                    }
                                    else
                                    {
                                        OnActiveDirectoryLookup(string.Format("Mobile [{0}] has no SIP address in this OU", mobile));
                                    }
                                }
                            }
                            catch (System.DirectoryServices.AccountManagement.PrincipalOperationException ex)
                            {
                                //Operation could not be performed because a server is not available or does not exist
                                ToEventLog(System.Diagnostics.EventLogEntryType.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + Environment.NewLine + "OU:" + ou);
                                ToTrace(TraceLevel.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + ", OU:" + ou);
                                OnActiveDirectoryLookup(string.Format("Failed to browse for SIP address in this OU:{0}", ou));
                            }
                            catch (Exception ex)
                            {
                                ToEventLog(System.Diagnostics.EventLogEntryType.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + Environment.NewLine + "OU:" + ou);
                                ToTrace(TraceLevel.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + ", OU:" + ou);
                                OnActiveDirectoryLookup(string.Format("Failed to browse for SIP address in this OU:{0}", ou));
                            }
                        }
                    }
                    else
                    {
                        ConnectionStringBuilder domain = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
                        Extractor lookup = new Extractor(domain["server"], domain["user id"], domain["password"]) { SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers };

                        // Passes null in place of an OU when no OUs are configured.
                        foreach (ActiveDirectoryUser user in lookup.GetSipAddressByMobile(null))
                        {
                            string mobile = user.MobileNumber.Replace("+", string.Empty);
                            mobile = mobile.ReplaceNonBreaking();
                            UserInformation userinfo;
                            if (User.Informations.TryGetValue(mobile, out userinfo))
                            {
                                userinfo.LyncUserSipUri = user.SipAddress.ToLower();
                                OnActiveDirectoryLookup(string.Format("Found SIP [{0}] for mobile [{1}]", userinfo.LyncUserSipUri, userinfo.Number));
                            }
                            else
                            {
                                OnActiveDirectoryLookup(string.Format("Mobile [{0}] has no SIP address", mobile));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Problems creation object (bind problem)
                ToEventLog(System.Diagnostics.EventLogEntryType.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                ToTrace(TraceLevel.Error, "RebuildAggregator - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                OnActiveDirectoryLookup("Failed to browse for SIP address in Active Directory");
            }
        }

        /// <summary>
        /// Body of the consumer task. The event subscription is made here, so number-state changes
        /// are queued only while a consumer is running, and it is removed once the queue is
        /// completed and drained. Items are processed one at a time in arrival order.
        /// </summary>
        private void ProcessNumberStateChangedQueue()
        {
            User.UserInformationNumberStateChanged += MPGW_UserInformationNumberStateChanged;

            foreach (UserInformation user in _userInformationNumberStateChangedQueue.GetConsumingEnumerable())
            {
                try
                {
                    // A user flagged for search always gets a fresh lookup; an existing URI is
                    // first cleared and its current endpoint stopped.
                    if (user.LyncSearchUserSipUri)
                    {
                        if (string.IsNullOrEmpty(user.LyncUserSipUri))
                        {
                            ToTrace(TraceLevel.Warning, user.Number + " is missing SIP Uri. Lookup in Active Directory");
                        }
                        else
                        {
                            ToTrace(TraceLevel.Warning, "Reevaluating " + user.Number + " SIP Uri. Lookup in Active Directory");
                            if (user.LyncUserEndpoint != null)
                                user.LyncUserEndpoint.Stop();

                            user.LyncUserSipUri = null;
                        }

                        //Most case only one search is needed, but due to duplicates there could be several SIP lookups for one Mobile numbers depending on configuration
                        //Create multiple search patterns that correlates to different mobile number presentation in Active Directory
                        if (RegistrySettings.Values.ActiveDirectoryOUs.Length > 0)
                        {
                            // OUs are tried in configured order and the loop breaks on the first
                            // match; a miss sets the URI to empty and moves on, so it ends as
                            // either the first OU's match or empty.
                            foreach (string ou in RegistrySettings.Values.ActiveDirectoryOUs)
                            {
                                try
                                {
                                    ConnectionStringBuilder domain = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
                                    Extractor lookup = new Extractor(domain["server"], domain["user id"], domain["password"]) { SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers };

                                    // Three forms of the stored number are tried, each with a
                                    // leading '+': the raw number, then HumanReadning, then
                                    // HumanReadning2. Each later form is tried only when the
                                    // earlier one returned null, and the third passes null in
                                    // place of the OU.
                                    string normal = string.Format("+{0}", user.Number);
                                    string humanread = string.Format("+{0}", user.Number.HumanReadning());
                                    string humanread2 = string.Format("+{0}", user.Number.HumanReadning2());

                                    ActiveDirectoryUser result = lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, normal, ou) ??
                                                                 lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, humanread, ou);

                                    //search all
                                    result = result ??
                                             lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, humanread2, null);

                                    // Reached when all three forms returned null; the empty URI
                                    // makes the endpoint step below skip this user unless a later
                                    // OU matches.
                                    if (result == null)
                                    {
                                        ToTrace(TraceLevel.Warning, user.Number + " not found in Active Directory OU:" + ou);
                                        user.LyncUserSipUri = string.Empty;
                                        OnActiveDirectoryLookup(string.Format("Mobile [{0}] has no SIP address in this OU:{1}", user.Number, ou));
                                    }
                                    else
                                    {
                                        ToTrace(TraceLevel.Warning, user.Number + " in Active Directory OU:" + ou);
                                        user.LyncUserSipUri = result.SipAddress.ToLower();
                                        OnActiveDirectoryLookup(string.Format("Found SIP [{0}] for mobile [{1}] in this OU:{2}", user.LyncUserSipUri, user.Number, ou));
                                        break;
                                    }
                                }
                                catch (System.DirectoryServices.AccountManagement.PrincipalOperationException ex)
                                {
                                    //Operation could not be performed because a server is not available or does not exist
                                    ToEventLog(System.Diagnostics.EventLogEntryType.Error, "ProcessNumberStateChangedQueue - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + Environment.NewLine + "Search OU:" + ou);
                                    ToTrace(TraceLevel.Error, "ProcessNumberStateChangedQueue - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + ", Search OU:" + ou);
                                    OnActiveDirectoryLookup(string.Format("Failed to lookup SIP address for mobile [{0}] in this OU:{1}", user.Number, ou));
                                }
                                catch (Exception ex)
                                {
                                    ToEventLog(System.Diagnostics.EventLogEntryType.Error, "ProcessNumberStateChangedQueue - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + Environment.NewLine + "Search OU:" + ou);
                                    ToTrace(TraceLevel.Error, "ProcessNumberStateChangedQueue - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message + ", Search OU:" + ou);
                                    OnActiveDirectoryLookup(string.Format("Failed to lookup SIP address for mobile [{0}] in this OU:{1}", user.Number, ou));
                                }
                            }
                        }
                        else
                        {
                            // With no OUs configured the same three-form search runs with null in
                            // place of an OU; errors here fall to the per-item catch and end
                            // processing of this user only.
                            ConnectionStringBuilder domain = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
                            Extractor lookup = new Extractor(domain["server"], domain["user id"], domain["password"]) { SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers };

                            string normal = string.Format("+{0}", user.Number);
                            string humanread = string.Format("+{0}", user.Number.HumanReadning());
                            string humanread2 = string.Format("+{0}", user.Number.HumanReadning2());

                            ActiveDirectoryUser result = lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, normal, null) ??
                                                         lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, humanread, null);

                            result = result ??
                                     lookup.GetSipAddressByPhoneNumber(PhoneType.Mobile, humanread2, null);

                            if (result == null)
                            {
                                ToTrace(TraceLevel.Warning, user.Number + " not found in Active Directory");
                                user.LyncUserSipUri = string.Empty;
                                OnActiveDirectoryLookup(string.Format("Mobile [{0}] has no SIP address", user.Number));
                            }
                            else
                            {
                                ToTrace(TraceLevel.Warning, user.Number + " in Active Directory");
                                user.LyncUserSipUri = result.SipAddress.ToLower();
                                OnActiveDirectoryLookup(string.Format("Found SIP [{0}] for mobile [{1}]", user.LyncUserSipUri, user.Number));
                            }
                        }
                    }

                    // The endpoint step needs a SIP URI; a user with a null or empty URI is only
                    // traced above and otherwise ignored.
                    if (!string.IsNullOrEmpty(user.LyncUserSipUri))
                    {
                        //If user is not busy and there is no Lync endpoint created, then skip it
                        if ((user.NumberState != UserInformation.MemberState.Busy) && (user.LyncUserEndpoint == null))
                        {
                            ToTrace(TraceLevel.Info, user.Number + " is not Busy and there has been no Presence published, skip UserEndpoint creation");
                            continue;
                        }

                        //If no endpoint is assigned, then create it before forcing publish with user.MobileNumberState
                        if (user.LyncUserEndpoint == null)
                        {
                            // Created on the shared platform; this relies on the consumer running
                            // only after a successful startup, since BeginAggregation is called
                            // from the startup callback.
                            user.LyncUserEndpoint = new LyncUserEndpoint(_platform, user);
                            user.LyncUserEndpoint.TraceLevel = TraceLevel.Verbose;
                        }

                        // Publishes the user's current number state through the endpoint, new or
                        // existing.
                        user.LyncUserEndpoint.UpdateMobileNumberState();
                    }
                }
                catch (Exception ex)
                {
                    // Catching per item keeps the consumer loop alive, so one failing user does
                    // not stop later queued changes.
                    ToTrace(TraceLevel.Error, "ProcessNumberStateChangedQueue - Type:" + ex.GetType().ToString() + ", Exception:" + ex.Message);
                }
            }

            User.UserInformationNumberStateChanged -= MPGW_UserInformationNumberStateChanged;
        }

        /// <summary>
        /// Runs on the thread that raises the User event and only enqueues, so lookups and
        /// publishing happen on the consumer task. The IsAddingCompleted check drops events once
        /// stopping has begun; the catch covers CompleteAdding being called between that check and
        /// Add.
        /// </summary>
        private void MPGW_UserInformationNumberStateChanged(UserInformation user)
        {
            if ((_userInformationNumberStateChangedQueue != null) && (!_userInformationNumberStateChangedQueue.IsAddingCompleted))
            {
                try
                {
                    _userInformationNumberStateChangedQueue.Add(user);
                }
                catch (InvalidOperationException)
                {
                    // StopAggregation has completed the queue meanwhile
                }
            }
        }
        #endregion
    }
}
