using ZALDETIX.MPGW.AppGateway;
using ZALDETIX.MPGW.AppGateway.RestEndpoint;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZALDETIX.MPGW
{
    /// <summary>
    /// MultiPlan gateway connection: the CSTA and General services, the App Gateway and the event channel
    /// </summary>
    public class MPGWConnection
    {
        /// <summary>
        /// MultiPlan gateway connection factory
        /// </summary>
        public static readonly MPGWConnection Factory = new MPGWConnection();

        /// <summary>
        /// Connection state
        /// </summary>
        public enum MPGWConnectionState
        {
            Closed,
            Authenticating,
            Open,
            Broken
        }

        /// <summary>
        /// Seconds before a broken connection is opened again
        /// </summary>
        private const int ReconnectDelay = 30;

        /// <summary>
        /// End tag of one event on the event channel
        /// </summary>
        private const string MPGWEventEndTag = "</MPGWEvent>";

        /// <summary>
        /// Member sync root
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Event handlers per number
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string, XElement>> _numberUnsolicited = new ConcurrentDictionary<string, Action<string, XElement>>();

        /// <summary>
        /// Settings
        /// </summary>
        private string _userId;
        private string _password;
        private string _eventChannelUrl;

        /// <summary>
        /// Open event channel, null when closed
        /// </summary>
        private HttpWebRequest _eventChannel;

        /// <summary>
        /// Reconnect timer
        /// </summary>
        private Timer _reconnectTimer;

        /// <summary>
        /// Single member MPGWConnection
        /// </summary>
        private MPGWConnection()
        {
            ConnectionState = MPGWConnectionState.Closed;
        }

        #region TraceLog and EventLog
        /// <summary>
        /// Trace level
        /// </summary>
        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Trace to main program
        /// </summary>
        /// <param name="infoLevel">Info level</param>
        /// <param name="message">Message</param>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
                return;

            if (TraceLevel >= infoLevel)
            {
                Console.WriteLine(this + ":" + message);
                OnTraceLog(infoLevel, message);
            }
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "MPGWConn";
        }

        private void ToEventLog(EventLogEntryType type, string text)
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
        /// Trace log event
        /// </summary>
        public event Action<TraceLevel, string, string> TraceLog;
        private void OnTraceLog(TraceLevel infoLevel, string message)
        {
            var handler = TraceLog;
            if (handler != null)
                handler(infoLevel, ToString(), message);
        }
        #endregion

        #region Properties and events
        /// <summary>
        /// Connection state
        /// </summary>
        public MPGWConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Connection state changed
        /// </summary>
        public event Action<MPGWConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Every event from the MPGW: number and event
        /// </summary>
        public event Action<string, XElement> UnsolicitedEvent;

        /// <summary>
        /// CSTA operations
        /// </summary>
        public MelleRio.MPGWCSTAOperations CstaOperations { get; private set; }

        /// <summary>
        /// General operations (members, SMS)
        /// </summary>
        public MelleRio.GeneralService GeneralService { get; private set; }

        /// <summary>
        /// Number of the sender of an SMS by its transaction id
        /// </summary>
        public readonly ConcurrentDictionary<int, string> SMSTransactionId = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// App Gateway profiles
        /// </summary>
        public AppGatewayProfiles AppProfiles { get; private set; }

        /// <summary>
        /// App Gateway members
        /// </summary>
        public AppGatewayMembers AppMembers { get; private set; }

        /// <summary>
        /// PNI ids of the MPGW members
        /// </summary>
        public IEnumerable<string> PNIs
        {
            get { return User.Informations.Values.Select(u => u.PNIId).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToArray(); }
        }
        #endregion

        #region Unsolicited events
        /// <summary>
        /// Add event handler for a number
        /// </summary>
        public void NumberUnsolicitedAdd(string number, Action<string, XElement> handler)
        {
            _numberUnsolicited.AddOrUpdate(number, handler, (k, v) => v + handler);
        }

        /// <summary>
        /// Remove event handler for a number
        /// </summary>
        public void NumberUnsolicitedRemove(string number, Action<string, XElement> handler)
        {
            _numberUnsolicited.AddOrUpdate(number, (Action<string, XElement>)null, (k, v) => v - handler);
        }

        /// <summary>
        /// Raise an event to all and to the handlers of the number
        /// </summary>
        /// <param name="number">Number</param>
        /// <param name="xmlEvent">Event</param>
        public void OnUnsolicitedEvent(string number, XElement xmlEvent)
        {
            try
            {
                var handler = UnsolicitedEvent;
                if (handler != null)
                    handler(number, xmlEvent);

                Action<string, XElement> numberHandler;
                if (number != null && _numberUnsolicited.TryGetValue(number, out numberHandler) && numberHandler != null)
                    numberHandler(number, xmlEvent);
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "OnUnsolicitedEvent, number:" + number + " - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }
        #endregion

        #region Connection
        /// <summary>
        /// Initialization with StatusplanSettings ("user id", "password") and the urls from the registry
        /// </summary>
        /// <param name="settings">Settings</param>
        public void Initialization(ConnectionStringBuilder settings)
        {
            _userId = settings["user id"];
            _password = settings["password"];
            var credentials = new NetworkCredential(_userId, _password);

            CstaOperations = new MelleRio.MPGWCSTAOperations { Credentials = credentials, PreAuthenticate = true };
            GeneralService = new MelleRio.GeneralService { Credentials = credentials, PreAuthenticate = true };
            var url = RegistrySettings.Values.MPGWWebServiceUrl;
            if (!string.IsNullOrEmpty(url))
            {
                CstaOperations.Url = new Uri(new Uri(url), "MPGWCSTAOperations_v1_1").ToString();
                GeneralService.Url = new Uri(new Uri(url), "MPGWGeneralOperations_v1_1").ToString();
                _eventChannelUrl = new Uri(new Uri(url), "MPGWEvents_v1_1").ToString();
            }

            var appGatewayUrl = RegistrySettings.Values.MPGWAppWebServiceUrl;
            if (!string.IsNullOrEmpty(appGatewayUrl))
                AppGatewayBaseUri.BaseUri = new Uri(appGatewayUrl);
            AppProfiles = new AppGatewayProfiles();
            AppMembers = new AppGatewayMembers();

            ToTrace(TraceLevel.Warning, "MPGW Connection Initialization: Url is " + url + ", App Gateway:" + AppGatewayBaseUri.BaseUri);
        }

        /// <summary>
        /// Start connection
        /// </summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                if (_eventChannel != null || ConnectionState == MPGWConnectionState.Authenticating)
                    return;

                ToEventLog(EventLogEntryType.Information, "Start MPGW Connection");
                ToTrace(TraceLevel.Warning, "Start MPGW Connection");
                SetConnectionState(MPGWConnectionState.Authenticating);
            }
            Task.Factory.StartNew(Connect, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Stop connection
        /// </summary>
        public void Stop()
        {
            lock (_syncRoot)
            {
                StopReconnectTimer();
                if (ConnectionState == MPGWConnectionState.Closed)
                    return;

                ToTrace(TraceLevel.Warning, "Stop MPGW Connection");
                if (ConnectionState == MPGWConnectionState.Open)
                {
                    try
                    {
                        CstaOperations.MonitorStop();
                    }
                    catch (Exception e)
                    {
                        ToTrace(TraceLevel.Error, "MonitorStop - Type:" + e.GetType() + ", Exception:" + e.Message);
                    }
                }
                CloseEventChannel();
                SetConnectionState(MPGWConnectionState.Closed);
            }
        }

        /// <summary>
        /// Restart connection after a delay
        /// </summary>
        /// <param name="reason">Reason</param>
        /// <param name="delay">Delay in seconds</param>
        public void Restart(string reason, int delay)
        {
            ToTrace(TraceLevel.Warning, "Restart MPGW Connection in " + delay + " sec - " + reason);
            Stop();
            StartReconnectTimer(delay);
        }

        /// <summary>
        /// Monitor all numbers again
        /// </summary>
        public void NextBeginMonitorStart()
        {
            if (ConnectionState != MPGWConnectionState.Open)
                return;

            try
            {
                CstaOperations.MonitorStop();
                MonitorStart();
            }
            catch (Exception e)
            {
                Restart("NextBeginMonitorStart - Type:" + e.GetType() + ", Exception:" + e.Message, ReconnectDelay);
            }
        }

        /// <summary>
        /// Login to App Gateway and hand the token to profiles and members
        /// </summary>
        public void AppGatewayLogin()
        {
            var token = new AppGatewayAuthentication().Authentication(new AuthenticationBean { Username = _userId, Password = _password });
            AppProfiles.Token = token;
            AppMembers.Token = token;
            ToTrace(TraceLevel.Info, "Logged in to App Gateway");
        }

        /// <summary>
        /// Authenticate, open the event channel and read events until it is closed
        /// </summary>
        private void Connect()
        {
            HttpWebRequest eventChannel = null;
            try
            {
                var status = CstaOperations.RequestSystemStatus(new MelleRio.RequestSystemStatus());
                ToTrace(TraceLevel.Info, "MPGW system status is " + status.systemStatus);
                AppGatewayLogin();

                // held in eventChannel once stored: a failure before that is this connection's own
                var request = (HttpWebRequest)WebRequest.Create(_eventChannelUrl);
                request.Credentials = CstaOperations.Credentials;
                request.ReadWriteTimeout = Timeout.Infinite;
                request.ConnectionGroupName = "MPGWEvents";
                var stream = request.GetResponse().GetResponseStream();
                lock (_syncRoot)
                {
                    if (ConnectionState != MPGWConnectionState.Authenticating)
                    {
                        request.Abort();
                        return;
                    }
                    _eventChannel = eventChannel = request;
                    SetConnectionState(MPGWConnectionState.Open);
                }
                MonitorStart();
                ReadEvents(new StreamReader(stream, Encoding.UTF8));
                throw new IOException("Event channel closed by MPGW");
            }
            catch (Exception e)
            {
                lock (_syncRoot)
                {
                    // Stopped or restarted meanwhile
                    if (_eventChannel != eventChannel || ConnectionState == MPGWConnectionState.Closed)
                        return;

                    ToEventLog(EventLogEntryType.Error, "Connection broken - Type:" + e.GetType() + ", Exception:" + e.Message);
                    ToTrace(TraceLevel.Error, "Connection broken - Type:" + e.GetType() + ", Exception:" + e.Message);
                    CloseEventChannel();
                    SetConnectionState(MPGWConnectionState.Broken);
                    StartReconnectTimer(ReconnectDelay);
                }
            }
        }

        /// <summary>
        /// Monitor the lines and virtual numbers of all users
        /// </summary>
        private void MonitorStart()
        {
            var numbers = User.Informations.Keys.ToArray();
            CstaOperations.MonitorStartLine(new MelleRio.MonitorStartLine { lines = numbers });
            CstaOperations.MonitorStartVN(numbers);
            ToTrace(TraceLevel.Info, "Monitor started for " + numbers.Length + " numbers");
        }

        /// <summary>
        /// Read events from the event channel, split on the end tag
        /// </summary>
        /// <param name="reader">Event channel</param>
        private void ReadEvents(StreamReader reader)
        {
            var buffer = new char[16384];
            var receiver = new StringBuilder();
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                receiver.Append(buffer, 0, read);
                int pos;
                while ((pos = receiver.ToString().IndexOf(MPGWEventEndTag, StringComparison.Ordinal)) >= 0)
                {
                    var message = receiver.ToString(0, pos + MPGWEventEndTag.Length);
                    receiver.Remove(0, pos + MPGWEventEndTag.Length);
                    ProcessEvent(XElement.Parse(message));
                }
            }
        }

        /// <summary>
        /// Hand an event to its handlers
        /// </summary>
        /// <param name="mpgwEvent">MPGWEvent element</param>
        private void ProcessEvent(XElement mpgwEvent)
        {
            var number = (string)mpgwEvent.Attribute("number");
            foreach (var xmlEvent in mpgwEvent.Elements())
            {
                switch (xmlEvent.Name.LocalName)
                {
                    case "SMSDeliveryReceiptEvent":
                        string smsNumber;
                        if (SMSTransactionId.TryRemove((int)xmlEvent.Element("privateData").Element("msg_id"), out smsNumber))
                            OnUnsolicitedEvent(smsNumber, xmlEvent);
                        break;
                    case "Line_ConnectionClearedEvent":
                        OnUnsolicitedEvent(number, xmlEvent);
                        // Remove call
                        User.UserInformation userInformation;
                        if (number != null && User.Informations.TryGetValue(number, out userInformation) && userInformation.MakeCallRequestConnectionId != null)
                        {
                            userInformation.MakeCallRequestConnectionId = null;
                            OnUnsolicitedEvent(number, new XElement("SimpleCSTAConnectionCleared"));
                        }
                        break;
                    default:
                        OnUnsolicitedEvent(number, xmlEvent);
                        break;
                }
                ToTrace(TraceLevel.Verbose, "Event " + xmlEvent.Name.LocalName + " for " + number);
            }
        }

        /// <summary>
        /// Close the event channel
        /// </summary>
        private void CloseEventChannel()
        {
            if (_eventChannel != null)
            {
                _eventChannel.Abort();
                _eventChannel = null;
            }
        }

        /// <summary>
        /// Set state and raise ConnectionStateChanged
        /// </summary>
        private void SetConnectionState(MPGWConnectionState state)
        {
            ConnectionState = state;
            ToTrace(TraceLevel.Warning, "Connection state is " + state);
            var handler = ConnectionStateChanged;
            if (handler != null)
                handler(state);
        }

        /// <summary>
        /// Start connection after a delay
        /// </summary>
        private void StartReconnectTimer(int delay)
        {
            lock (_syncRoot)
            {
                StopReconnectTimer();
                _reconnectTimer = new Timer(state => Start(), null, TimeSpan.FromSeconds(delay), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Stop reconnect timer
        /// </summary>
        private void StopReconnectTimer()
        {
            if (_reconnectTimer != null)
            {
                _reconnectTimer.Dispose();
                _reconnectTimer = null;
            }
        }
        #endregion
    }
}
