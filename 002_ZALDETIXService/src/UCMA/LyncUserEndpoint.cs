/*
 * Keeps one user's UCMA UserEndpoint and shows a "busy on mobile" presence for that user when
 * their number state is Busy, removing it again when it is not. UpdateMobileNumberState resets a
 * shared event and either calls ChangeMobilePresence at once or first establishes the endpoint and
 * subscribes to its own presence. It then blocks until one of the asynchronous callbacks signals
 * that event. ChangeMobilePresence publishes a busy category, deletes the one it published
 * earlier, or changes nothing; the publish and delete callbacks record the result in
 * _userMobileBusyPresence and the user's LyncMobilePresencePublish flag. Stop unhooks the
 * endpoint, releases any waiter, terminates the endpoint and detaches it from the user. Trace and
 * status text is sent through static events to each subscriber asynchronously.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using static ZALDETIX.User;

namespace ZALDETIX.UCMA
{
    public class LyncUserEndpoint
    {
        /// <summary>
        /// Reset at the start of each update and set by whichever path finishes it, including Stop,
        /// so a caller blocked in UpdateMobileNumberState is released on success, failure or
        /// shutdown.
        /// </summary>
        private readonly ManualResetEventSlim _operationCompleted = new ManualResetEventSlim(false);

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Off suppresses everything; otherwise a message passes when this endpoint's level is at
        /// or above the message level. For example, a TraceLevel of Info lets Warning and Error
        /// through but drops Verbose.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off) return;
            if (TraceLevel >= infoLevel)
            {
                Console.WriteLine(this + ":" + message);
                OnTraceLog(infoLevel, message);
            }
        }

        public override string ToString()
        {
            // Used as the prefix of console lines and as the sender text in both events. After a
            // RegisterException the URI is set to an empty string, which is not null, so an empty
            // string is returned rather than the fallback text.
            return _user.LyncUserSipUri ?? "(No SIP URI?)";
        }

        /// <summary>
        /// Static, so one subscription receives messages from every endpoint instance; the
        /// arguments are level, endpoint text and message.
        /// </summary>
        public static event Action<TraceLevel, string, string> TraceLog;
        private void OnTraceLog(TraceLevel infoLevel, string message)
        {
            var handler = TraceLog;
            if (handler != null)
            {
                foreach (Action<TraceLevel, string, string> hdlr in handler.GetInvocationList())
                {
                    // A delegate's BeginInvoke accepts only a single target, so each handler in
                    // the invocation list is started separately on a pool thread; the caller does
                    // not wait, and handlers may run in any order.
                    hdlr.BeginInvoke(infoLevel, ToString(), message, null, null);
                }
            }
        }
        public static event Action<string, string> LyncStatus;
        private void OnLyncStatus(string message)
        {
            var handler = LyncStatus;
            if (handler != null)
            {
                foreach (Action<string, string> hdlr in handler.GetInvocationList())
                {
                    hdlr.BeginInvoke(ToString(), message, null, null);
                }
            }
        }

        /// <summary>
        /// Only builds and wires the endpoint; establishing it is left to the first
        /// UpdateMobileNumberState call.
        /// </summary>
        public LyncUserEndpoint(CollaborationPlatform platform, UserInformation user)
        {
            this._platform = platform;
            this._user = user;
            _user.LyncMobilePresencePublish = false;
            // Automatic presence publication is turned off, so the categories this class publishes
            // and deletes are the presence this endpoint sends.
            _userEndpointSettings = new UserEndpointSettings(_user.LyncUserSipUri) {AutomaticPresencePublicationEnabled = false};
            _userEndpointSettings.PublishingQoeMetricsDisabled = false;
            _userEndpointSettings.EndpointUserAgent = platform.ApplicationUserAgent;

            this._userEndpointSettings.AutomaticPresencePublicationEnabled = false;
            this._userEndpointSettings.PublishingQoeMetricsDisabled = false;
            this._userEndpointSettings.EndpointUserAgent = platform.ApplicationUserAgent;
            // Caps how many times registration is retried before establishing fails.
            this._userEndpointSettings.MaxRegisterRetries = 5;
            this._userEndpointSettings.Presence.PreferredServiceCapabilities.AudioSupport = CapabilitySupport.Supported;
            this._userEndpointSettings.Presence.PreferredServiceCapabilities.VideoSupport = CapabilitySupport.Supported;
            this._userEndpointSettings.Presence.PreferredServiceCapabilities.InstantMessagingSupport = CapabilitySupport.Supported;
            this._userEndpointSettings.Presence.PreferredServiceCapabilities.ApplicationSharingSupport = CapabilitySupport.Supported;

            // Handlers are attached here and detached in Stop; a Terminated state change is
            // handled by calling Stop.
            this._userEndpoint = new UserEndpoint(platform, this._userEndpointSettings);
            this._userEndpoint.StateChanged += this.UserEndpoint_StateChanged;
            this._userEndpoint.RepublishingRequired += this.UserEndpoint_RepublishingRequired;

            this._userEndpoint.LocalOwnerPresence.PresenceNotificationReceived += LocalOwnerPresence_PresenceNotificationReceived;
        }

        public void Stop()
        {
            try
            {
                // Handlers are removed before terminating, so the Terminated state change raised
                // by BeginTerminate does not call Stop again. Setting the event next frees a
                // caller waiting in UpdateMobileNumberState.
                ToTrace(TraceLevel.Warning, "Stop UserEndpoint");
                this._userEndpoint.LocalOwnerPresence.PresenceNotificationReceived -= LocalOwnerPresence_PresenceNotificationReceived;
                this._userEndpoint.RepublishingRequired -= this.UserEndpoint_RepublishingRequired;
                this._userEndpoint.StateChanged -= this.UserEndpoint_StateChanged;
                _operationCompleted.Set();
                // Skips termination when the endpoint is already ending, as it is when Stop runs
                // from the Terminated state-change handler.
                if (this._userEndpoint.State != LocalEndpointState.Terminated && this._userEndpoint.State != LocalEndpointState.Terminating)
                {
                    var result = this._userEndpoint.BeginTerminate(ar =>
                    {
                        try
                        {
                            var userEndpoint = (UserEndpoint)ar.AsyncState;
                            userEndpoint.EndTerminate(ar);
                        }
                        catch (Exception ex)
                        {
                            ToTrace(TraceLevel.Error, "Stop - EndTerminate - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                        }
                    }, this._userEndpoint);
                    // Waits at most 10 seconds for termination; Stop carries on after that time
                    // whether or not termination has completed.
                    result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "Stop - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
            // These lines run even after an exception above. With _userEndpoint now null, this
            // instance cannot perform another update; UpdateMobileNumberState would fail on the
            // State read and only trace it.
            this._user.LyncMobilePresencePublish = false;
            this._userEndpoint = null;
            this._user.LyncUserEndpoint = null;
        }

        private void UserEndpoint_RepublishingRequired(object sender, RePublishingRequiredEventArgs e)
        {
            this.ToTrace(TraceLevel.Warning, "Republishing Required");
        }

        private void UserEndpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            this.ToTrace(TraceLevel.Warning, "State changed from " + e.PreviousState + " to " + e.State);

            OnLyncStatus("State changed from " + e.PreviousState + " to " + e.State);

            // Only a move to Terminated triggers cleanup; other transitions are only traced and
            // reported.
            if (e.State != LocalEndpointState.Terminated) return;
            this.Stop();
        }

        private void LocalOwnerPresence_PresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {

        }

        private UserEndpoint _userEndpoint;
        private readonly UserInformation _user;
        private CollaborationPlatform _platform;
        private readonly UserEndpointSettings _userEndpointSettings;
        /// <summary>
        /// The category last published successfully. Non-null means the busy state is on the
        /// server, and the same object is passed when deleting it.
        /// </summary>
        private PresenceState _userMobileBusyPresence;

        /// <summary>
        /// Blocks the calling thread until the chain of callbacks signals completion or five
        /// minutes pass. The return gives no sign of which one happened.
        /// </summary>
        public void UpdateMobileNumberState()
        {
            try
            {
                this._operationCompleted.Reset();
                // An established endpoint goes straight to the presence change; in any other state
                // it is established, then subscribed, and the presence change runs from
                // BeginSubscribeCallback.
                switch (this._userEndpoint.State)
                {
                    case LocalEndpointState.Established:
                        ToTrace(TraceLevel.Info, "UserEndpoint is Established");
                        this.ChangeMobilePresence();
                        break;
                    default:
                        ToTrace(TraceLevel.Info, "Establishing UserEndpoint");
                        this._userEndpoint.BeginEstablish(this.BeginEstablishCallback, null);
                        break;
                }
                this._operationCompleted.Wait(TimeSpan.FromMinutes(5));
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "UpdateMobileNumberState - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// The success path does not set the event; completion is signalled further down the
        /// subscribe and publish chain. Each failure branch sets it so the waiting caller returns.
        /// </summary>
        private void BeginEstablishCallback(IAsyncResult ar)
        {
            try
            {
                this._userEndpoint.EndEstablish(ar);
                ToTrace(TraceLevel.Info, "UserEndpoint Established");
                this._userEndpoint.LocalOwnerPresence.BeginSubscribe(this.BeginSubscribeCallback, null);
            }
            catch (TlsFailureException ex)
            {
                ToTrace(TraceLevel.Error, "BeginEstablishCallback - Type:TlsFailureException, Reason:" + ex.FailureReason + " Exception:" + ex.Message);
                this._operationCompleted.Set();
                return;
            }
            catch (OperationFailureException ex)
            {
                ToTrace(TraceLevel.Error, "BeginEstablishCallback - Type:OperationFailureException, Reason:" + ex.FailureReason + " Exception:" + ex.Message);
                if (ex.InnerException != null)
                {
                    ToTrace(TraceLevel.Error, "BeginEstablishCallback - Type:OperationFailureException, InnerType:" + ex.InnerException.GetType() + ", InnerException:" + ex.InnerException.Message);
                }
                this._operationCompleted.Set();
                return;
            }
            catch (RegisterException ex)
            {
                var diagnostics = "None";
                if (ex.DiagnosticInformation != null)
                {
                    diagnostics = ex.DiagnosticInformation.ToString();
                }
                ToTrace(TraceLevel.Error, "BeginEstablishCallback - Type:RegisterException, Reason:" + ex.DeregisterReason + " Exception:" + ex.Message + ", Diag:" + diagnostics);
                // Clearing the SIP URI after a registration failure also changes what ToString
                // returns for this endpoint.
                this._user.LyncUserSipUri = string.Empty;
                this._operationCompleted.Set();
                return;
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "BeginEstablishCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                this._operationCompleted.Set();
                return;
            }
        }

        /// <summary>
        /// EndSubscribe throws on failure, so ChangeMobilePresence is reached only after a
        /// successful subscription.
        /// </summary>
        private void BeginSubscribeCallback(IAsyncResult ar)
        {
            try
            {
                ToTrace(TraceLevel.Info, "UserEndpoint Subscribed");
                this._userEndpoint.LocalOwnerPresence.EndSubscribe(ar);
                this.ChangeMobilePresence();
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "BeginSubscribeCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                this._operationCompleted.Set();
            }
        }

        /// <summary>
        /// Builds one PresenceState with English and Danish notes and a mobile phone line "tel:+"
        /// followed by the user's number, so a Number of 123 gives "tel:+123".
        /// </summary>
        private PresenceCategory[] GenerateMobileBusyPresence(PresenceAvailability availability)
        {
            var localizedNotes = new[]
            {
                new LocalizedString("Mobile phone busy"),
                new LocalizedString(System.Globalization.CultureInfo.CreateSpecificCulture("da-DK").LCID, "Optaget på mobilen")
            };

            var activity = new PresenceActivity(localizedNotes) { ActivityToken = "on-the-mobile" };
            // The Online variant uses state 6510 inside the range 6500–8999; the Offline branch
            // below resets the same activity object to 18000–18999 and uses state 18010.
            activity.SetAvailabilityRange(6500, 8999);
            var mobileBusyPresence = new PresenceState(6510, activity, PhoneCallType.Mobile, string.Format("tel:+{0}", this._user.Number)) { IsManual = false };
            if (availability == PresenceAvailability.Offline)
            {
                activity.SetAvailabilityRange(18000, 18999);
                mobileBusyPresence = new PresenceState(18010, activity, PhoneCallType.Mobile, string.Format("tel:+{0}", this._user.Number)) { IsManual = false };
            }

            return new PresenceCategory[] { mobileBusyPresence };
        }

        private void ChangeMobilePresence()
        {
            try
            {
                // Three outcomes: busy and not yet published leads to a publish; not busy but
                // published leads to a delete; every other case only signals completion.
                if (this._user.NumberState == UserInformation.MemberState.Busy)
                {
                    // A busy category is already held, so nothing is sent and the waiter is
                    // released.
                    if (_userMobileBusyPresence != null)
                    {
                        this._operationCompleted.Set();
                        ToTrace(TraceLevel.Info, "Presence has not changed:" + this._user.Number);
                        OnLyncStatus("Presence has not changed:" + this._user.Number);
                        return;
                    }
                    ToTrace(TraceLevel.Info, "Query current presence:" + this._user.Number);
                    RemotePresentityNotification currentPresence = null;
                    var queryPresenceWait = new ManualResetEventSlim(false);
                    // Queries the endpoint's own aggregated "state" so the published busy state
                    // can match whether the user currently shows as offline.
                    this._userEndpoint.PresenceServices.BeginPresenceQuery(new[] { this._userEndpoint.OwnerUri }, new[] { "state" }, null, ar =>
                    {
                        try
                        {
                            var result = this._userEndpoint.PresenceServices.EndPresenceQuery(ar);
                            currentPresence = result.FirstOrDefault();
                        }
                        catch (Exception ex)
                        {
                            ToTrace(TraceLevel.Error, "BeginPresenceQuery - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                        }
                        finally
                        {
                            queryPresenceWait.Set();
                        }
                    }, null);
                    // Waits up to 15 seconds. If the query fails or times out, currentPresence
                    // stays null and the Online variant is published.
                    queryPresenceWait.Wait(TimeSpan.FromSeconds(15));
                    PresenceCategory[] mobileBusyState;
                    if (currentPresence != null && currentPresence.AggregatedPresenceState != null && currentPresence.AggregatedPresenceState.Availability == PresenceAvailability.Offline)
                    {
                        mobileBusyState = this.GenerateMobileBusyPresence(PresenceAvailability.Offline);
                        ToTrace(TraceLevel.Info, "Publish Mobile busy (Offline):" + this._user.Number);
                    }
                    else
                    {
                        mobileBusyState = this.GenerateMobileBusyPresence(PresenceAvailability.Online);
                        ToTrace(TraceLevel.Info, "Publish Mobile busy (Online):" + this._user.Number);
                    }
                    ToTrace(TraceLevel.Info, "Publish presence - Mobile busy:" + this._user.Number);
                    // The published category is passed as the async state, so the callback records
                    // exactly the object that was sent for a later delete.
                    this._userEndpoint.LocalOwnerPresence.BeginPublishPresence(mobileBusyState, this.BeginPublishPresenceCallback, mobileBusyState[0]);
                }
                else if (_userMobileBusyPresence != null)
                {
                    PresenceCategory[] mobileIdleState = {
                        _userMobileBusyPresence
                    };
                    ToTrace(TraceLevel.Info, "Delete presence - Mobile idle:" + this._user.Number);
                    // Deletes the same category object that was published, and passes it as the
                    // async state.
                    this._userEndpoint.LocalOwnerPresence.BeginDeletePresence(mobileIdleState, this.BeginDeletePresenceCallback, _userMobileBusyPresence);
                }
                else
                {
                    this._operationCompleted.Set();
                    ToTrace(TraceLevel.Info, "Presence has not changed:" + this._user.Number);
                    OnLyncStatus("Presence has not changed:" + this._user.Number);
                }
            }
            catch (Exception ex)
            {
                // Any synchronous failure here stops the endpoint, and Stop also sets the event,
                // so the waiting caller is released.
                ToTrace(TraceLevel.Error, "ChangePresenceMobile - Type:" + ex.GetType() + ", Exception:" + ex.Message + " - Stop UserEndpoint");
                this.Stop();
            }
        }

        /// <summary>
        /// On success, stores the published category and marks the user as having mobile presence
        /// published. On failure the stored state stays as it was, so a later call with the number
        /// still Busy tries to publish again.
        /// </summary>
        private void BeginPublishPresenceCallback(IAsyncResult ar)
        {
            try
            {
                var presenceState = (PresenceState)ar.AsyncState;
                this._userEndpoint.LocalOwnerPresence.EndPublishPresence(ar);
                ToTrace(TraceLevel.Info, "Presence published - Mobile busy:" + this._user.Number);
                OnLyncStatus("Presence published - Mobile busy:" + this._user.Number);
                this._user.LyncMobilePresencePublish = true;
                this._userMobileBusyPresence = presenceState;
                this._operationCompleted.Set();
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "BeginPublishPresenceCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                this._operationCompleted.Set();
            }
        }

        /// <summary>
        /// On success, clears the stored category and the user's published flag.
        /// </summary>
        private void BeginDeletePresenceCallback(IAsyncResult ar)
        {
            try
            {
                this._userEndpoint.LocalOwnerPresence.EndDeletePresence(ar);
                ToTrace(TraceLevel.Info, "Presence deleted - Mobile idle:" + this._user.Number);
                OnLyncStatus("Presence deleted - Mobile idle:" + this._user.Number);
                this._user.LyncMobilePresencePublish = false;
                this._userMobileBusyPresence = null;
                this._operationCompleted.Set();
            }
            catch (PublishSubscribeException ex)
            {
                ToTrace(TraceLevel.Error, "BeginDeletePresenceCallback - PublishSubscribeException - FaultCode:" + ex.FaultCode + ", Exception:" + ex.Message);
                if (ex.InnerException != null)
                {
                    ToTrace(TraceLevel.Error, "BeginDeletePresenceCallback - Type:PublishSubscribeException, InnerType:" + ex.InnerException.GetType() + ", InnerException:" + ex.InnerException.Message);
                }
                // A pub/sub failure tears down the whole endpoint through Stop, which also
                // releases the waiter; _userMobileBusyPresence is left as it was.
                this.Stop();
            }
            catch (Exception ex)
            {
                // Other failures only trace and release the waiter, keeping the stored category so
                // a later not-busy update tries the delete again.
                ToTrace(TraceLevel.Error, "BeginDeletePresenceCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                this._operationCompleted.Set();
            }
        }
    }
}
