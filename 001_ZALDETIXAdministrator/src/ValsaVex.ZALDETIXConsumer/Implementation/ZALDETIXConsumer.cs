/*
 * Maintains one TCP client session to a ZALDETIX service that exchanges UTF-8 XML messages, each
 * ending with a closing ZALDETIXMessage tag, and offers the service's requests as blocking calls
 * with Begin/End wrappers. Start and Stop count references: the first Start connects and the last
 * Stop closes for good. Received bytes are decoded, split into complete messages and routed by the
 * root's context attribute to the session, administration, simplecsta, sms or appgateway handlers.
 * Each request registers its invokeId in a shared dictionary before writing; the matching response
 * handler stores the reply and wakes the caller, while any close wakes every waiter with no reply.
 * A watchdog and a one-shot retry timer restart broken links, and unsolicited server messages are
 * acknowledged and reported through events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ValsaVex.Implementation
{
    /// <summary>
    /// All connection, session and request state lives on one instance. Socket and timer callbacks
    /// get that instance back as their async state, so the state parameter of the private methods
    /// is this same consumer in every call shown.
    /// </summary>
    public class ZALDETIXConsumer
    {
        #region Contructors
        /// <summary>
        /// Ctor
        /// </summary>
        public ZALDETIXConsumer()
        {
        }

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString()
        {
            // Before Start the address is null, and null concatenates as empty text, so a new
            // consumer prints ZALDETIXConsumer(:5310) with the default port.
            return "ZALDETIXConsumer(" + this.serviceIp + ":" + this.serviceTcp + ")";
        }
        #endregion // Contructors

        #region Properties
        /// <summary>
        /// Service IP
        /// </summary>
        public string ServiceIp { get { return this.serviceIp; } }
        /// <summary>
        /// Service Port
        /// </summary>
        public int ServiceTcp { get { return this.serviceTcp; } }
        /// <summary>
        /// Trace level
        /// </summary>
        public TraceLevel TraceLevel { get; set; }
        /// <summary>
        /// Serializes the start of every write, so messages from request threads, handler
        /// acknowledgements and Close do not interleave their bytes on the stream.
        /// </summary>
        private object writeStreamSyncRoot = new object();
        /// <summary>
        /// Static, so invoke ids are unique across every consumer in the process rather than per
        /// connection; it is changed only through MakeInvokeId.
        /// </summary>
        private static int makeInvokeId;
        /// <summary>
        /// Counts Start calls not yet matched by Stop. Only the change from 0 to 1 connects and
        /// only the change from 1 to 0 closes, and CloseStream schedules a retry only while the
        /// count is above zero.
        /// </summary>
        private int referenceCount = 0;
        private int serviceTcp = 5310;
        private string serviceIp = null; // initialized in Start()
        private object zaldetixConnectionStateSyncRoot = new object();
        /// <summary>
        /// Read and written only through ConnectionState and SetGetConnectionState under
        /// zaldetixConnectionStateSyncRoot. Closed means idle or shut down for good, Broken means
        /// the link failed and is waiting for a retry.
        /// </summary>
        private ZALDETIXConnectionState zaldetixConnectionState = ZALDETIXConnectionState.Closed;
        /// <summary>
        /// Set whenever a received message parses as XML. It stays DateTime.MinValue until then, so
        /// the first watchdog tick after connecting restarts the link unless the server has sent at
        /// least one message by that time.
        /// </summary>
        private DateTime lastReceived = DateTime.MinValue;
        /// <summary>
        /// One-shot timer that calls RetryConnection. A non-null value means a retry is already
        /// scheduled, which CloseStream checks so that two failures in a row schedule only one
        /// retry.
        /// </summary>
        private Timer retryConnectionTimer = null;
        /// <summary>
        /// Copied from autoReconnect in Start. When false, CloseStream still marks the link Broken
        /// but schedules no retry, so the consumer stays Broken until its last reference is
        /// stopped.
        /// </summary>
        private bool useRetryConnectionTimer = true;
        /// <summary>
        /// Also overwritten by the Reconnect value of AuthenticationInformation and
        /// SessionTerminateRequest messages, so once connected the server sets the delay used for
        /// the next retry.
        /// </summary>
        private int retryConnectionInSec = 30;         // current timeout in seconds till next connection is re-established
        private int userRetryConnectionInSec = 30;     // default timeout for retry (taken from local user config file) - specified when Start()
        /// <summary>
        /// A new TcpClient is created for every connect attempt; the one from the failed attempt
        /// was closed by CloseStream before the retry starts.
        /// </summary>
        private TcpClient clientSocket = null; // initialized in Connect()
        private NetworkStream clientStream = null; // initialized in ConnectCallBack()
        /// <summary>
        /// The read buffer, text accumulator and decoder are all created afresh on each successful
        /// connect, so no partial message or half-decoded character from an earlier connection is
        /// carried into the new one.
        /// </summary>
        private byte[] netStreamBuffer = null; // initialized in ConnectCallBack()
        private StringBuilder netStreamBufferReceiver = null; // initialized in ConnectCallBack()
        private Decoder netStreamDecoder = null; // initialized in ConnectCallBack()
        private Timer watchdogTimer = null;
        /// <summary>
        /// Framing marker: a message counts as complete once this text appears in the accumulated
        /// input, wherever its opening tag began. The tag is 18 characters long.
        /// </summary>
        private readonly string ZALDETIXMessageEndTag = "</ZALDETIXMessage>";
        /// <summary>
        /// Keyed by invokeId. An entry exists from just before a request is written until its
        /// response handler removes it or Close or CloseStream clears the whole map.
        /// </summary>
        private ConcurrentDictionary<int, OutstandingZALDETIXRequest> outstandingZALDETIXRequests = new ConcurrentDictionary<int, OutstandingZALDETIXRequest>();
        /// <summary>
        /// Size of one read. Messages longer than this arrive over several reads and are joined in
        /// the StringBuilder, which grows as needed.
        /// </summary>
        private const int BufferSize = 16384;
        /// <summary>
        /// The watchdog ticks at this period and also uses it as the silence limit. If the last
        /// message came just after a tick, the next tick sees 149 seconds and passes, so a dead
        /// link is noticed after 150 to just under 300 seconds of silence.
        /// </summary>
        private const int WatchdogInterval = 150;                 // seconds delay before no data is received before connection is restarted
        /// <summary>
        /// Application name and version that the server reports in AuthenticationInformation.
        /// </summary>
        private string zaldetixServiceName;
        private string zaldetixServiceVersion;
        #endregion // Properties

        #region Trace
        /// <summary>
        /// Trace
        /// </summary>
        private void ToTrace(TraceLevel infoLevel, string message)
        {
            if (this.TraceLevel == TraceLevel.Off)
                return;
        }
        #endregion // Trace

        #region Start / Stop
        
        /// <summary>
        /// Start or attach to already started consumer
        /// </summary>
        public void Start(string serviceIp, int serviceTcp = 5310, bool autoReconnect = true, int retryConnectionInSec = 30)
        {
            // Interlocked keeps two concurrent Start calls from both seeing 1. Later callers only
            // attach, and their arguments are ignored; a second Start with another address still
            // uses the address of the first call.
            if (Interlocked.Increment(ref this.referenceCount) == 1)
            {
                this.serviceIp = serviceIp;
                this.serviceTcp = serviceTcp;
                // Sets both the current delay and the user default. Messages from the server can
                // later replace the current delay.
                this.retryConnectionInSec = retryConnectionInSec;
                this.userRetryConnectionInSec = retryConnectionInSec;
                this.useRetryConnectionTimer = autoReconnect;
                ToTrace(TraceLevel.Info, "Fire up ZALDETIXConsumer");
                // Connect acts only from Closed. Since Start calls it only for the first
                // reference, a Start made while other references remain does not reconnect a
                // consumer that the server closed for good.
                Connect();
            }
        }

        /// <summary>
        /// Stop - and shutdown if reference count is zero
        /// </summary>
        public void Stop()
        {
            // A Stop at zero is ignored, so a single unmatched Stop does not drive the count
            // negative.
            if (this.referenceCount > 0)
            {
                if (Interlocked.Decrement(ref this.referenceCount) == 0)
                {
                    ToTrace(TraceLevel.Info, "Shutdown ZALDETIXConsumer");
                    // Only the last reference reaches Close, which stops both timers, tells the
                    // server the client is leaving, marks the link Closed and wakes every waiting
                    // request.
                    Close();
                }
            }
        }
        #endregion

        #region Session States
        /// <summary>
        /// ZALDETIX Session Connection State Changed Event Handler (DELEGATE FOR USER HOST)
        /// </summary>
        public class ZALDETIXConnectionStateChangedEvent
        {
            /// <summary>
            /// Payload of ConnectionStateChanged. Timestamp records local time when the event
            /// object is built, and Tag is left free for handlers to use.
            /// </summary>
            public readonly ZALDETIXConsumer Consumer;
            public readonly ZALDETIXConnectionState ConnectionState;
            public object Tag;
            public readonly DateTime Timestamp = DateTime.Now;
            public ZALDETIXConnectionStateChangedEvent(ZALDETIXConsumer consumer, ZALDETIXConnectionState connectionState)
            {
                this.Consumer = consumer;
                this.ConnectionState = connectionState;
            }
            public override string ToString()
            {
                return ConnectionState.ToString() + "@" + Timestamp;
            }
        }

        /// <summary>
        /// ZALDETIX Session Connection State Changed Event
        /// </summary>
        public event Action<ZALDETIXConnectionStateChangedEvent> ConnectionStateChanged;

        private void OnConnectionStateChanged(ZALDETIXConnectionStateChangedEvent state)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException. Handlers run on whatever
            // thread changed the state, often a socket or timer callback.
            var action = this.ConnectionStateChanged;
            if (action != null)
                action(state);
        }

        /// <summary>
        /// ZALDETIX Connection State (read-only)
        /// </summary>
        public ZALDETIXConnectionState ConnectionState
        {
            get
            {
                // The lock makes each single read or write consistent across threads; a caller
                // that reads and then sets the state takes the lock twice, once for each step.
                lock (zaldetixConnectionStateSyncRoot)
                {
                    return zaldetixConnectionState;
                }
            }
        }

        /// <summary>
        /// ZALDETIX Connection State (read/write)
        /// </summary>
        private ZALDETIXConnectionState SetGetConnectionState
        {
            // Private read/write twin of ConnectionState using the same lock; every change to
            // zaldetixConnectionState in this class goes through its setter.
            get
            {
                lock (zaldetixConnectionStateSyncRoot)
                {
                    return zaldetixConnectionState;
                }
            }
            set
            {
                lock (zaldetixConnectionStateSyncRoot)
                {
                    zaldetixConnectionState = value;
                }
            }
        }

        /// <summary>
        /// ZALDETIX Connection States
        /// </summary>
        public enum ZALDETIXConnectionState
        {
            /// <summary>
            /// Usual cycle: Closed, then Connecting, then Open; on a failure Broken, then
            /// Connecting again on each retry; Closed again only through Close.
            /// </summary>
            Closed,
            Open,
            Connecting,
            Broken,
        };
        #endregion // Session States

        #region Connect / Close
        /// <summary>
        ///  Connect to remote host
        /// </summary>
        private void Connect()
        {
            // Makes Connect do nothing unless the link is fully Closed. Retries go through
            // RetryConnect instead, which starts from Broken.
            if (SetGetConnectionState != ZALDETIXConnectionState.Closed)
                return;

            ToTrace(TraceLevel.Info, "Start connecting to " + this.serviceIp + ":" + this.serviceTcp);

            // The state is set and announced before BeginConnect, so a failure reported in the
            // callback finds Connecting and CloseStream does not leave at its double-close guard.
            SetGetConnectionState = ZALDETIXConnectionState.Connecting;
            OnConnectionStateChanged(new ZALDETIXConnectionStateChangedEvent(this, SetGetConnectionState));
            try
            {
                this.clientSocket = new TcpClient();
                // BeginConnect resolves and connects in the background; success or failure is
                // handled in ConnectCallBack, which gets this instance as its async state.
                this.clientSocket.BeginConnect(this.serviceIp, this.serviceTcp, new AsyncCallback(ConnectCallBack), this);
            }
            catch (Exception e)
            {
                // A synchronous failure, for example a port out of range, goes to CloseStream,
                // which finds Connecting, marks the link Broken and schedules a retry when
                // enabled.
                ToTrace(TraceLevel.Error, "Connect - Exception " + e.Message + " [" + this.serviceIp + ":" + this.serviceTcp + "]");
                // try future retry connection
                CloseStream(this);
            }
        }

        /// <summary>
        /// Shutdown connection gracelessly for good
        /// </summary>
        private void Close()
        {
            // Both timers are disposed first, so neither a watchdog tick nor a pending retry can
            // reopen the link while it is being shut down.
            try
            {
                if (this.retryConnectionTimer != null)
                {
                    this.retryConnectionTimer.Dispose();
                    this.retryConnectionTimer = null;
                }

                if (this.watchdogTimer != null)
                {
                    this.watchdogTimer.Dispose();
                    this.watchdogTimer = null;
                }

                ToTrace(TraceLevel.Info, "Close connection to " + this.serviceIp + ":" + this.serviceTcp);

                // Sent synchronously while the stream is still open, so its bytes reach the socket
                // before the stream is closed a few steps later. When there is no stream the write
                // is skipped.
                SessionTerminateRequestXml("Shutdown", "Connection has been closed");

                // Closed is announced once; a repeated Close finds Closed and raises no further
                // event.
                if (SetGetConnectionState != ZALDETIXConnectionState.Closed)
                {
                    SetGetConnectionState = ZALDETIXConnectionState.Closed;

                    OnConnectionStateChanged(new ZALDETIXConnectionStateChangedEvent(this, SetGetConnectionState));
                }

                if (this.clientStream != null) { this.clientStream.Close(); }
                if (this.clientSocket != null) { this.clientSocket.Close(); }

                // Every waiter is woken with its Tag still null, so its blocking call returns its
                // failure value at once instead of waiting out its timeout. The map is cleared
                // afterwards, and a response arriving later finds no entry and is only traced.
                foreach (KeyValuePair<int, OutstandingZALDETIXRequest> req in outstandingZALDETIXRequests)
                    req.Value.WaitEvent.Set();
                outstandingZALDETIXRequests.Clear();
            }
            catch (ObjectDisposedException) // ignore
            {
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "Close - Exception " + e.Message + " [" + this.serviceIp + ":" + this.serviceTcp + "]");
            }
        }

        /// <summary>
        /// Shutdown connection and start a retry connection (if enabled)
        /// </summary>
        private void CloseStream(ZALDETIXConsumer state)
        {
            // double close
            if (SetGetConnectionState == ZALDETIXConnectionState.Closed || SetGetConnectionState == ZALDETIXConnectionState.Broken)
                return;

            // The watchdog is stopped first so that it cannot call CloseStream again for the same
            // failure.
            if (this.watchdogTimer != null)
            {
                this.watchdogTimer.Dispose();
                this.watchdogTimer = null;
            }

            try
            {
                if (state.clientStream != null) { state.clientStream.Close(); }
                if (state.clientSocket != null) { state.clientSocket.Close(); }
            }
            catch (ObjectDisposedException) // ignore
            {
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "Close - exception " + e.Message + " [" + this.serviceIp + ":" + this.serviceTcp + "]");
            }

            // Waiters are woken with no reply, as in Close, and the emptied map is ready for
            // requests on the next connection.
            foreach (KeyValuePair<int, OutstandingZALDETIXRequest> req in outstandingZALDETIXRequests)
                req.Value.WaitEvent.Set();
            outstandingZALDETIXRequests.Clear();

            // don't start new retry connection timer if retry timer already running 
            // don't start new retry connection timer if singleton is in shutting down
            if (state.retryConnectionTimer == null && state.referenceCount > 0)
            {
                // Broken is set and announced only when a retry may be scheduled; when a retry
                // timer already exists or the reference count is zero, the state is left as it
                // was.
                if (SetGetConnectionState != ZALDETIXConnectionState.Broken)
                {
                    SetGetConnectionState = ZALDETIXConnectionState.Broken;
                    OnConnectionStateChanged(new ZALDETIXConnectionStateChangedEvent(state, SetGetConnectionState));
                }
                if (state.useRetryConnectionTimer)
                {
                    ToTrace(TraceLevel.Info, "Retry connection " + state.serviceIp + ":" + state.serviceTcp + " in " + this.retryConnectionInSec + " sec");
                    // One-shot timer: due after the current delay, with an infinite period. With
                    // retryConnectionInSec at 30 the retry runs once, 30 seconds after the
                    // failure; a server Reconnect value of 0 makes it run right away.
                    state.retryConnectionTimer = new Timer(RetryConnection, state, TimeSpan.FromSeconds(this.retryConnectionInSec), Timeout.InfiniteTimeSpan);
                }
                else
                {
                    // With autoReconnect off the link stays Broken until the last Stop closes it
                    // and a new first Start connects again.
                    ToTrace(TraceLevel.Info, "No retry connection " + state.serviceIp + ":" + state.serviceTcp);
                }
            }
        }
        #endregion

        #region Watch Dog Timer
        /// <summary>
        /// Watchdogtimer
        /// </summary>
        private void StartWatchdogTimer()
        {
            // At most one watchdog exists at a time. Close and CloseStream dispose it, so a new
            // one is created after each successful connect.
            if (this.watchdogTimer == null)
            {
                ToTrace(TraceLevel.Info, "Start Watchdog Timer in " + TimeSpan.FromSeconds(WatchdogInterval));
                // The first tick comes one full interval after connecting, then one every
                // interval.
                this.watchdogTimer = new Timer(WatchdogTimer, this, TimeSpan.FromSeconds(WatchdogInterval), TimeSpan.FromSeconds(WatchdogInterval));
            }
        }

        private void WatchdogTimer(object stateInfo)
        {
            ZALDETIXConsumer state = (ZALDETIXConsumer)stateInfo;
            // lastReceived is written by the read path and read here on a thread-pool thread, so
            // the comparison uses whatever the latest parsed message set.
            TimeSpan passedTime = DateTime.Now - state.lastReceived;
            if (passedTime.TotalSeconds >= WatchdogInterval)
            {
                ToTrace(TraceLevel.Error, "No data received for " + passedTime.TotalSeconds + ", restart connection to " + this.serviceIp + ":" + this.serviceTcp);
                // The timer disposes itself before closing so it will not tick again; CloseStream
                // then finds the field already null.
                if (state.watchdogTimer != null)
                {
                    state.watchdogTimer.Dispose();
                    state.watchdogTimer = null;
                }
                // CloseStream marks the link Broken and schedules the retry, so a silent server
                // leads to a reconnect attempt retryConnectionInSec seconds later.
                state.CloseStream(state);
            }
        }
        #endregion // WatchDogTimer

        #region Retry Connection
        private void RetryConnection(object stateInfo)
        {
            ZALDETIXConsumer state = (ZALDETIXConsumer)stateInfo;
            // The retry timer is single-use; clearing the field lets the next failure schedule a
            // new one.
            if (state.retryConnectionTimer != null)
            {
                state.retryConnectionTimer.Dispose();
                state.retryConnectionTimer = null;
            }
            RetryConnect(state);
        }

        private void RetryConnect(ZALDETIXConsumer state)
        {
            // Proceeds only from Broken, so a retry that fires after Close, or after the link has
            // reached another state, does nothing.
            if (SetGetConnectionState == ZALDETIXConnectionState.Broken)
            {
                ToTrace(TraceLevel.Info, "Retrying connection to " + state.serviceIp + ":" + state.serviceTcp);

                SetGetConnectionState = ZALDETIXConnectionState.Connecting;
                OnConnectionStateChanged(new ZALDETIXConnectionStateChangedEvent(state, SetGetConnectionState));
                try
                {
                    state.clientSocket = new TcpClient();
                    // Same path as Connect. A failure arrives in ConnectCallBack, whose
                    // CloseStream call finds Connecting and schedules the next retry, so attempts
                    // repeat every retryConnectionInSec seconds until one succeeds or the consumer
                    // is stopped.
                    state.clientSocket.BeginConnect(state.serviceIp, state.serviceTcp, new AsyncCallback(ConnectCallBack), state);
                }
                catch (Exception e)
                {
                    ToTrace(TraceLevel.Error, "RetryConnection - Exception " + e.Message + " [" + state.serviceIp + ":" + state.serviceTcp + "]");
                    // try future retry connection
                    CloseStream(this);
                }
            }
        }
        #endregion // Retry Connection

        #region Connect CallBack
        /// <summary>
        /// TCP connection result (holds state as object)
        /// </summary>
        private void ConnectCallBack(IAsyncResult ar)
        {
            ZALDETIXConsumer state = (ZALDETIXConsumer)ar.AsyncState;
            // A null Client means the socket is gone before the connect finished, so the attempt
            // is dropped without changing state.
            if (state.clientSocket.Client == null)
                return;

            try
            {
                // EndConnect throws SocketException when the connect was refused or failed; that
                // case is handled below by scheduling a retry.
                state.clientSocket.EndConnect(ar);
                state.clientStream = state.clientSocket.GetStream();
                state.netStreamBuffer = new byte[BufferSize];
                state.netStreamBufferReceiver = new StringBuilder(BufferSize);
                // A stateful UTF-8 decoder keeps the leading bytes of a character split across two
                // reads, so that character is decoded whole on the next read.
                state.netStreamDecoder = Encoding.UTF8.GetDecoder();
                // Open is set before the first read and before any handler runs, so
                // BeginAuthentication called from a ConnectionStateChanged handler passes its Open
                // check and writes to the stream created above.
                SetGetConnectionState = ZALDETIXConnectionState.Open;
                OnConnectionStateChanged(new ZALDETIXConnectionStateChangedEvent(state, SetGetConnectionState));
                // Starts the read loop; each completed read issues the next one from
                // ReadStreamCallBack.
                state.clientStream.BeginRead(state.netStreamBuffer, 0, ZALDETIXConsumer.BufferSize, ReadStreamCallBack, state);
                ToTrace(TraceLevel.Info, "Connected to " + state.serviceIp + ":" + state.serviceTcp);
                StartWatchdogTimer();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException e)
            {
                ToTrace(TraceLevel.Error, "ConnectCallBack - Exception " + e.Message + " [" + state.serviceIp + ":" + state.serviceTcp + "]");
                // try future retry connection
                CloseStream(state);
            }
        }
        #endregion // Connect CallBack

        #region Write to Network Stream
        //
        //  Write into the ZALDETIX Network Stream
        //

        /// <summary>
        /// Write message into ZALDETIX network stream
        /// </summary>
        private void WriteStreamSync(string message)
        {
            // Used where the message must be written before the caller goes on, as in Close.
            // Holding the write lock keeps it from starting while another write is being started.
            lock (this.writeStreamSyncRoot)
            {
                // No stream means no connection was ever made; nothing is sent and no error is
                // raised.
                if (this.clientStream == null)
                    return;

                ToTrace(TraceLevel.Verbose, "Sending message [" + message + "] to " + this.serviceIp + ":" + this.serviceTcp);
                try
                {
                    byte[] byteBuffer = Encoding.UTF8.GetBytes(message);
                    this.clientStream.Write(byteBuffer, 0, byteBuffer.Length);
                }
                catch (Exception e)
                {
                    ToTrace(TraceLevel.Error, "WriteStreamSync - Exception " + e.Message + " [" + this.serviceIp + ":" + this.serviceTcp + "]");
                }
            }
        }

        /// <summary>
        /// Used for every request and acknowledgement. The lock orders the BeginWrite calls, so
        /// messages are queued in call order, and completion is seen only in WriteStreamCallBack.
        /// The stream is not checked for null here, so a write before any connection throws inside
        /// the try, is traced, and a blocking request then waits out its timeout.
        /// </summary>
        private void WriteStream(ZALDETIXConsumer state, string message)
        {
            lock (this.writeStreamSyncRoot)
            {
                ToTrace(TraceLevel.Verbose, "Sending message [" + message + "] to " + this.serviceIp + ":" + this.serviceTcp);
                try
                {
                    byte[] byteBuffer = Encoding.UTF8.GetBytes(message);
                    // The byte array stays in use by this write until WriteStreamCallBack ends it.
                    state.clientStream.BeginWrite(byteBuffer, 0, byteBuffer.Length, WriteStreamCallBack, state);
                }
                catch (Exception e)
                {
                    ToTrace(TraceLevel.Error, "WriteStream - Exception " + e.Message + " [" + state.serviceIp + ":" + state.serviceTcp + "]");
                }
            }
        }

        /// <summary>
        /// Parameter is in IAsyncResult.AsyncState
        /// </summary>
        private void WriteStreamCallBack(IAsyncResult ar)
        {
            ZALDETIXConsumer state = (ZALDETIXConsumer)ar.AsyncState;
            try
            {
                // EndWrite reports send failures. They are only traced here; the read path or the
                // watchdog is what detects a dead link.
                state.clientStream.EndWrite(ar);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "WriteStreamCallBack - Exception " + e.Message + " [" + state.serviceIp + ":" + state.serviceTcp + "]");
            }
        }

        #endregion // Write to Network Stream

        #region Read from Network Stream
        //
        //  Read from ZALDETIX Network Stream
        //
        /// <summary>
        /// Read stream call back: async parameter: IAsyncResult.AsyncState
        /// </summary>
        private void ReadStreamCallBack(IAsyncResult ar)
        {
            ZALDETIXConsumer state = (ZALDETIXConsumer)ar.AsyncState;
            try
            {
                // EndRead returns 0 when the remote end has closed its side in an orderly way,
                // which the else branch handles.
                int bytesRead = state.clientStream.EndRead(ar);
                if (bytesRead > 0)
                {
                    // The character count comes first because the decoder may hold back bytes of
                    // an unfinished character. Example: a read ending in the first byte of a
                    // two-byte character yields one character fewer now, and that byte is joined
                    // with the next read.
                    char[] chars = new char[state.netStreamDecoder.GetCharCount(state.netStreamBuffer, 0, bytesRead)];
                    state.netStreamDecoder.GetChars(state.netStreamBuffer, 0, bytesRead, chars, 0);
                    state.netStreamBufferReceiver.Append(chars);
                    // Every complete message is dispatched before the next read is started, so
                    // handlers and the events they raise run on this callback thread in arrival
                    // order. A handler that calls a blocking request method stalls the read loop,
                    // and that request reaches its timeout because its reply is not read in time.
                    FindAllMessages(state, state.netStreamBufferReceiver);
                    state.clientStream.BeginRead(state.netStreamBuffer, 0, BufferSize, ReadStreamCallBack, state);
                }
                else
                {
                    ToTrace(TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown " + state.serviceIp + ":" + state.serviceTcp);
                    // Orderly remote close: the link becomes Broken and a retry is scheduled when
                    // enabled.
                    CloseStream(state);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (IOException)
            {
                ToTrace(TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown " + state.serviceIp + ":" + state.serviceTcp);
                // An IOException from EndRead is treated as a remote shutdown as well.
                CloseStream(state);
            }
            catch (Exception e)
            {
                // Other failures are only traced and no further read is started here; the watchdog
                // later closes the link once no message has arrived for its interval.
                ToTrace(TraceLevel.Error, "ReadStreamCallBack - Exception " + e.Message + " [" + state.serviceIp + ":" + state.serviceTcp + "]");
            }
        }

        /// <summary>
        /// Check for Completed Messages
        /// </summary>
        private void FindAllMessages(ZALDETIXConsumer state, StringBuilder netStreamBufferReceiver)
        {
            int sizeOfMessage = -1;
            do
            {
                // The loop runs until no end tag remains, so one read that carried three messages
                // dispatches all three, and a trailing partial message stays in the builder for
                // the next read.
                sizeOfMessage = HasMessage(netStreamBufferReceiver);
                if (sizeOfMessage > -1) // We have a complete message from MO
                {
                    // sizeOfMessage is the index of the end tag's last character, so one more
                    // gives the length. Example: end tag found at index 100 gives 100 + 18 - 1 =
                    // 117, and 118 characters, indexes 0 to 117, are taken and removed.
                    char[] msgBytes = new char[sizeOfMessage + 1];
                    netStreamBufferReceiver.CopyTo(0, msgBytes, 0, sizeOfMessage + 1);
                    // Removing the text before parsing means a message that fails to parse is
                    // dropped and does not hold up the messages behind it.
                    netStreamBufferReceiver.Remove(0, sizeOfMessage + 1);
                    try
                    {
                        // Parse errors and exceptions escaping a handler end only this message;
                        // the loop goes on with the rest of the buffer.
                        TranslateXml(state, XElement.Parse(new String(msgBytes, 0, msgBytes.Length)));
                    }
                    catch (Exception e)
                    {
                        ToTrace(TraceLevel.Error, "FindAllMessages - Type:" + e.GetType() + ", Exception:" + e.Message);
                    }
                }
            } while (sizeOfMessage > -1);
        }

        private int HasMessage(StringBuilder sb)
        {
            // Searches the whole buffered text each time and returns the index of the last
            // character of the first end tag, or -1 while no complete message is buffered.
            int index = sb.ToString().IndexOf(ZALDETIXMessageEndTag);
            if (index > -1)
                return index + ZALDETIXMessageEndTag.Length - 1;

            return -1;
        }

        private void TranslateXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            // Set before validation, so even a message rejected below counts as traffic for the
            // watchdog.
            lastReceived = DateTime.Now;

            // A message needs a child element plus version and context attributes; invokeId is not
            // checked here, only by the handlers that read it.
            if (xmlRoot.HasElements == false || xmlRoot.Attribute("version") == null || xmlRoot.Attribute("context") == null)
            {
                ToTrace(TraceLevel.Error, "TranslateXml - Xml is not a valid ZALDETIX Message from [" + state.serviceIp + ":" + state.serviceTcp + "]");
                return;
            }

            ToTrace(TraceLevel.Verbose, "TranslateXml - Context:" + xmlRoot.Attribute("context").Value + ", Element:" + xmlRoot.Elements().First().Name.LocalName + " from [" + state.serviceIp + ":" + state.serviceTcp + "]");

            // Enum.Parse is case-sensitive and throws on an unknown name, which FindAllMessages
            // traces. A numeric text such as "7" parses to an undefined value and reaches the
            // default branch instead.
            DataContext context = (DataContext)Enum.Parse(typeof(DataContext), xmlRoot.Attribute("context").Value);
            switch (context)
            {
                case DataContext.session:
                    SessionContextXml(this, xmlRoot);
                    break;
                case DataContext.administration:
                    AdministratorContextXml(this, xmlRoot);
                    break;
                case DataContext.simplecsta:
                    SimpleCSTAContextXml(this, xmlRoot);
                    break;
                case DataContext.sms:
                    SMSContextXml(this, xmlRoot);
                    break;
                case DataContext.appgateway:
                    AppGatewayContextXml(this, xmlRoot);
                    break;
                default:
                    ToTrace(TraceLevel.Error, "TranslateXml not handled command: [" + xmlRoot.Name.LocalName + "] from [" + state.serviceIp + ":" + state.serviceTcp + "]");
                    break;
            }
        }

        #endregion // Read from Network Stream

        #region Base Xml
        /// <summary>
        /// Masking clears the sign bit so ids stay non-negative after the counter wraps: the
        /// increment after 2147483647 yields int.MinValue, which masks to 0, and the next one
        /// yields 1.
        /// </summary>
        public static int MakeInvokeId()
        {
            return Interlocked.Increment(ref makeInvokeId) & Int32.MaxValue;
        }

        /// <summary>
        /// ZALDETIXContext 
        /// </summary>
        private enum DataContext 
        { 
            session, 
            administration, 
            simplecsta,
            sms,
            appgateway
        }

        /// <summary>
        /// Every outgoing message gets this root. Replies to server requests reuse the server's
        /// invokeId, while client requests take a fresh one from MakeInvokeId; the stamp is the
        /// local time in XML date-time form.
        /// </summary>
        private XElement MakeBaseZALDETIXXml(DataContext context, int invokeId)
        {
            return new XElement("ZALDETIXMessage",
                new XAttribute("version", 1),
                new XAttribute("context", context),
                new XAttribute("stamp", DateTime.Now),
                new XAttribute("invokeId", invokeId)
            );
        }
        #endregion // Base Xml

        #region Outstanding Requests
        /// <summary>
        /// Request waiting for its response
        /// </summary>
        private class OutstandingZALDETIXRequest
        {
            /// <summary>
            /// WaitEvent starts unset. It is set either by the matching response handler after Tag
            /// is filled, or by a close with Tag still null, and the waiting method tells the two
            /// apart by checking Tag.
            /// </summary>
            public OutstandingZALDETIXRequest(int invokeId)
            {
                this.InvokeId = invokeId;
                this.WaitEvent = new ManualResetEventSlim(false);
            }
            public int InvokeId { get; set; }
            public ManualResetEventSlim WaitEvent { get; set; }
            /// <summary>
            /// Holds the reply's first child element, such as MakeCallResponse, not the whole
            /// message root.
            /// </summary>
            public object Tag { get; set; }
        }
        #endregion // Outstanding Requests

        #region ZALDETIX Session Xml and Fields

        /// <summary>
        /// Changed only through OnSessionStateChanged; ValidateSession requires
        /// AuthenticationPassed.
        /// </summary>
        public ZALDETIXSessionState SessionState { get; private set; }
        /// <summary>
        /// Set by BeginAuthentication and then by the server's AuthenticationResponse;
        /// XAdminValidateSession requires Administrator.
        /// </summary>
        public ZALDETIXSessionContext SessionContext { get; private set; }
        public string ApplicationName { get; private set; }
        public string LoginName { get; private set; }
        public string LoginWord { get; private set; }
        public string HelpUrl { get; private set; }
        /// <summary>
        /// ex "*70"
        /// </summary>
        public string Click2DialHotKey { get; private set; }
        /// <summary>
        /// ex "*71"
        /// </summary>
        public string Click2SMSHotKey { get; private set; }

        /// <summary>
        /// ZALDETIX Session Connection State Changed Event Handler (DELEGATE FOR USER HOST)
        /// </summary>
        public class ZALDETIXSessionStateChangedEvent
        {
            /// <summary>
            /// Payload of SessionStateChanged, carrying the context known at that step; it is None
            /// for AuthenticationInformation because no login has been made yet.
            /// </summary>
            public readonly ZALDETIXConsumer Consumer;
            public readonly ZALDETIXSessionState SessionState;
            public readonly ZALDETIXSessionContext SessionContext;
            public object Tag;
            public readonly DateTime Timestamp = DateTime.Now;
            public ZALDETIXSessionStateChangedEvent(ZALDETIXConsumer consumer, ZALDETIXSessionState sessionState, ZALDETIXSessionContext sessionContext)
            {
                this.Consumer = consumer;
                this.SessionState = sessionState;
                this.SessionContext = sessionContext;
            }
            public override string ToString()
            {
                return SessionState.ToString() + "@" + Timestamp;
            }
        }

        /// <summary>
        /// ZALDETIX Session Connection State Changed
        /// </summary>
        public event Action<ZALDETIXSessionStateChangedEvent> SessionStateChanged;

        private void OnSessionStateChanged(ZALDETIXSessionStateChangedEvent state)
        {
            // The property is updated before handlers run, so a handler reading SessionState sees
            // the new value.
            this.SessionState = state.SessionState;
            var action = this.SessionStateChanged;
            if (action != null)
                action(state);
        }

        #region Session
        /// <summary>
        /// AuthenticationResponse results are parsed by name into this enum, so the server's Result
        /// text must match one of these names exactly.
        /// </summary>
        public enum ZALDETIXSessionState 
        {
            AuthenticationInformation,
            AuthenticationSent, 
            AuthenticationFailed,  
            AuthenticationPassed,
            SessionTerminated
        };

        public enum ZALDETIXSessionContext 
        { 
            None, 
            Normal, 
            Administrator,
            LyncFrontEnd
        }

        /// <summary>
        /// Dispatches on the first child's local name; other names are ignored, and any exception
        /// from a handler is traced here so it does not reach the read loop.
        /// </summary>
        private void SessionContextXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            //ZALDETIXMessage version="1" context="session" stamp="2014-06-24T13:44:22.8692342+02:00" invokeId=
            try
            {
                XElement xmlSession = xmlRoot.Elements().First();
                switch (xmlSession.Name.LocalName)
                {
                    case "AuthenticationInformation":
                        AuthenticationInformationXml(state, xmlSession, xmlRoot);
                        break;
                    case "AuthenticationResponse":
                        AuthenticationResponseXml(state, xmlSession, xmlRoot);
                        break;
                    case "SessionTerminateRequest":
                        SessionTerminateRequestXml(state, xmlSession, xmlRoot);
                        break;
                    case "KeepAliveRequest":
                        KeepAliveRequestXml(state, xmlSession, xmlRoot);
                        break;
                }
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "SessionContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Reads Reconnect, ApplicationName and ApplicationVersion; a missing element makes the
        /// cast or Value access throw, SessionContextXml traces it and no event is raised. The
        /// server's Reconnect replaces both retry delays, so a value of 30 from the server
        /// overrides a Start value of 10.
        /// </summary>
        private void AuthenticationInformationXml(ZALDETIXConsumer state, XElement xmlSession, XElement xmlRoot)
        {
            //<ZALDETIXMessage version="1" context="session" stamp="2014-06-24T13:44:22.8692342+02:00">
            //  <AuthenticationInformation>
            //    <Reconnect>30</Reconnect>
            //    <ApplicationName>ZALDETIXServerHost</ApplicationName>
            //    <ApplicationVersion>1.1.0.0</ApplicationVersion>
            //  </AuthenticationInformation>
            //</ZALDETIXMessage>
            retryConnectionInSec = (int)xmlSession.Element("Reconnect");
            userRetryConnectionInSec = retryConnectionInSec;
            zaldetixServiceName = xmlSession.Element("ApplicationName").Value;
            zaldetixServiceVersion = xmlSession.Element("ApplicationVersion").Value;

            ZALDETIXSessionStateChangedEvent evt = new ZALDETIXSessionStateChangedEvent(state, ZALDETIXSessionState.AuthenticationInformation, ZALDETIXSessionContext.None);
            OnSessionStateChanged(evt);
        }

        /// <summary>
        /// Only sends the request; the outcome arrives later as AuthenticationResponse and is
        /// reported through SessionStateChanged. Throws when the link is not Open. The request also
        /// carries an EndpointInfo block with this process id, machine, user, domain and OS
        /// version, and keepAlive, 45 by default, is sent as the KeepAlive element.
        /// </summary>
        public void BeginAuthentication(ZALDETIXSessionContext sessionContext, string applicationName, string loginName, string loginWord, int keepAlive = 45)
        {
            if (ConnectionState != ZALDETIXConnectionState.Open)
                throw new InvalidOperationException("Connection is not open");

            this.SessionContext = sessionContext;
            this.ApplicationName = applicationName;
            this.LoginName = loginName;
            this.LoginWord = loginWord;

            // Client Info
            XElement xmlEndpointInfo = new XElement("EndpointInfo",  
                new XElement("PID", Process.GetCurrentProcess().Id),
                new XElement("ComputerName", Environment.MachineName),
                new XElement("UserName", Environment.UserName),
                new XElement("DomainName", Environment.UserDomainName),
                new XElement("OSVersion", Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? "-x64 OS" : string.Empty)));
            // Authentication
            XElement xmlAuthenticationRequest = new XElement("AuthenticationRequest",
                    new XElement("KeepAlive", keepAlive),
                    new XElement("Context", sessionContext.ToString()), 
                    new XElement("ApplicationName", applicationName ?? "Belverex.ZALDETIXClient"),
                    new XElement("ApplicationVersion", Assembly.GetExecutingAssembly().GetName().Version),
                    new XElement("LoginName", loginName), 
                    new XElement("LoginWord", loginWord),
                    xmlEndpointInfo
                    );
            //  <AuthenticationResponse/> OK send me configuration and stop sending heart beats
            //  <AuthenticationRequest/> NO authentication failed or error check the command response

            XElement xmlSessionRoot = MakeBaseZALDETIXXml(DataContext.session, MakeInvokeId());
            // A fresh invokeId is used but no outstanding entry is registered, because the reply
            // is handled as AuthenticationResponse rather than by an invokeId lookup.
            xmlSessionRoot.Add(xmlAuthenticationRequest);

            WriteStream(this, xmlSessionRoot.ToString(SaveOptions.DisableFormatting));

            // AuthenticationSent is raised right after the write is started, not after it
            // completes or is answered.
            ZALDETIXSessionStateChangedEvent evt = new ZALDETIXSessionStateChangedEvent(this, ZALDETIXSessionState.AuthenticationSent, sessionContext);
            OnSessionStateChanged(evt);
        }

        private void AuthenticationResponseXml(ZALDETIXConsumer state, XElement xmlSession, XElement xmlRoot)
        {
            // Context and Result are required and must match enum names; a failed parse throws
            // before any property is changed and no event is raised.
            ZALDETIXSessionContext context = (ZALDETIXSessionContext)Enum.Parse(typeof(ZALDETIXSessionContext), xmlSession.Element("Context").Value);
            ZALDETIXSessionState sessionState = (ZALDETIXSessionState)Enum.Parse(typeof(ZALDETIXSessionState), xmlSession.Element("Result").Value);

            this.SessionContext = context;
            // The explicit string casts give null for absent elements, so an optional field the
            // server omits is cleared rather than kept from before.
            this.HelpUrl = (string)xmlSession.Element("HelpUrl");
            this.Click2DialHotKey = (string)xmlSession.Element("Click2DialHotKey");
            this.Click2SMSHotKey = (string)xmlSession.Element("Click2SMSHotKey");
            this.MobileNumber = (string)xmlSession.Element("MobileNumber");
            this.BoundNumber = (string)xmlSession.Element("BoundNumber");

            //<ZALDETIXMessage version="1" context="session" stamp="2014-06-24T13:44:23.8702342+02:00">
            //  <AuthenticationResponse>
            //    <Context>Administrator</Context>
            //    <MobileNumber>...</MobileNumber>
            //    <BoundNumber>...</BoundNumber>
            //    <Result>AuthenticationPassed</Result></AuthenticationResponse>
            //</ZALDETIXMessage>
            ZALDETIXSessionStateChangedEvent evt = new ZALDETIXSessionStateChangedEvent(state, sessionState, context);
            OnSessionStateChanged(evt);
        }

        /// <summary>
        /// Builds the client's own terminate request with a new invokeId and Reconnect -1; it is
        /// written synchronously because Close closes the stream right after calling it.
        /// </summary>
        private void SessionTerminateRequestXml(string reason, string reasonText)
        {
            //<ZALDETIXMessage version="1" context="session" stamp="2014-06-24T13:44:23.8702342+02:00">
            //  <SessionTerminateRequest>
            //    <Reconnect>-1</Reconnect>
            XElement xmlSessionRoot = MakeBaseZALDETIXXml(DataContext.session, MakeInvokeId());
            xmlSessionRoot.Add(
                new XElement("SessionTerminateRequest",
                    new XElement("Reconnect", -1),
                    new XElement("Reason", reason),
                    new XElement("ReasonText", reasonText)));
            WriteStreamSync(xmlSessionRoot.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Replies under the server's invokeId, echoing Reconnect and Reason, before acting on the
        /// request.
        /// </summary>
        private void SessionTerminateRequestXml(ZALDETIXConsumer state, XElement xmlSession, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            XElement xmlSessionRoot = MakeBaseZALDETIXXml(DataContext.session, invokeId);
            xmlSessionRoot.Add(
                new XElement("SessionTerminateResponse",
                    new XElement("Reconnect", (string)xmlSession.Element("Reconnect")),
                    new XElement("Reason", (string)xmlSession.Element("Reason"))
                )
            );
            //  A connection is only shut for good on request from Server - REconnect=-1
            WriteStream(this, xmlSessionRoot.ToString(SaveOptions.DisableFormatting));

            // -1 closes for good; any other value becomes the delay before the retry that
            // CloseStream schedules. Example: Reconnect 60 gives Broken now and a reconnect
            // attempt 60 seconds later. A missing Reconnect throws here after the reply was
            // started, and SessionTerminated is then not raised.
            retryConnectionInSec = (int)xmlSession.Element("Reconnect");
            if (retryConnectionInSec == -1)
            {
                ToTrace(TraceLevel.Warning, "SessionTerminateRequest and with _NO_RECONNECT_ option from [" + serviceIp + ":" + serviceTcp + "]");
                // Close leaves the reference count unchanged, so this consumer stays closed; a
                // later Start from another caller only raises the count and does not reconnect.
                Close();
            }
            else
            {
                ToTrace(TraceLevel.Warning, "SessionTerminateRequest from [" + serviceIp + ":" + serviceTcp + "]");
                CloseStream(state);
            }

            // Raised after any connection state event from Close or CloseStream, so handlers see
            // ConnectionStateChanged first.
            ZALDETIXSessionStateChangedEvent evt = new ZALDETIXSessionStateChangedEvent(state, ZALDETIXSessionState.SessionTerminated, this.SessionContext);
            OnSessionStateChanged(evt);
        }

        /// <summary>
        /// Replies under the same invokeId and copies any Echo children into the response; LINQ to
        /// XML clones elements that already have a parent, so the request is left intact. Receiving
        /// this message also refreshes lastReceived, which keeps the watchdog quiet on an otherwise
        /// idle link.
        /// </summary>
        private void KeepAliveRequestXml(ZALDETIXConsumer state, XElement xmlSession, XElement xmlRoot)
        {
            // Handle the session keep alive messages
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            XElement xmlSessionRoot = MakeBaseZALDETIXXml(DataContext.session, invokeId);
            //<ZALDETIXMessage version="1" context="session" stamp="2014-06-29T21:07:11.9933639+02:00" invokeId="87">
            //  <KeepAliveRequest />
            //</ZALDETIXMessage>
            //<ZALDETIXMessage version="1" context="session" stamp="2014-06-29T21:07:11.9946156+02:00" invokeId="87">
            //  <KeepAliveResponse>
            //    <Echo>87</Echo>
            //  </KeepAliveResponse>
            //</ZALDETIXMessage>
            if (xmlSession.Element("Echo") == null)
                xmlSessionRoot.Add(new XElement("KeepAliveResponse"));
            else
                xmlSessionRoot.Add(new XElement("KeepAliveResponse", xmlSession.Elements("Echo")));
            WriteStream(this, xmlSessionRoot.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Guard for every non-admin request. Both checks throw with the same text, so a caller
        /// cannot tell a closed link from an unauthenticated session by the message.
        /// </summary>
        private void ValidateSession()
        {
            if (ConnectionState != ZALDETIXConnectionState.Open)
                throw new InvalidOperationException("Connection or Session state is not connected");
            if(SessionState != ZALDETIXSessionState.AuthenticationPassed)
                throw new InvalidOperationException("Connection or Session state is not connected");
        }

        /// <summary>
        /// Adds the Administrator context requirement on top of the checks made by ValidateSession.
        /// </summary>
        private void XAdminValidateSession()
        {
            if (ConnectionState != ZALDETIXConnectionState.Open)
                throw new InvalidOperationException("Connection or Session state is not connected");
            if(SessionContext != ZALDETIXSessionContext.Administrator || SessionState != ZALDETIXSessionState.AuthenticationPassed)
                throw new InvalidOperationException("Connection or Session state is not connected");
        }
        #endregion // Session
        #endregion // ZALDETIX Session Xml and Fields

        #region X-Admin
        /// <summary>
        /// Bit values combine freely; All is 63, the sum 1 + 2 + 4 + 8 + 16 + 32, so HasFlag(All)
        /// is true only when all six bits are set.
        /// </summary>
        [Flags]
        public enum ContinuousUpdateRequestFlags
        {
            None = 0,
            UserStatus = 1,
            ClientStatus = 2,
            MPGWStatus = 4,
            LyncStatus = 8,
            ActiveDirectoryStatus = 16,
            TraceLog = 32,
            All = 63
        }

        public ContinuousUpdateRequestFlags XAdminCurrentContinuousUpdateRequest { get; private set; }

        /// <summary>
        /// Each set flag becomes an empty child element in a fixed order, and None sends the
        /// request with no children. Blocks up to 20 seconds and returns the reply's Result, or
        /// false on timeout or close; a reply without Result makes the bool cast throw
        /// ArgumentNullException.
        /// </summary>
        public bool XAdminContinuousUpdate(ContinuousUpdateRequestFlags flags)
        {
            XAdminValidateSession();

            XElement xmlContinuousUpdate = new XElement("ContinuousUpdateRequest");
            if (flags.HasFlag(ContinuousUpdateRequestFlags.UserStatus))
                xmlContinuousUpdate.Add(new XElement("UserStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.ClientStatus))
                xmlContinuousUpdate.Add(new XElement("ClientStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.MPGWStatus))
                xmlContinuousUpdate.Add(new XElement("MPGWStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.LyncStatus))
                xmlContinuousUpdate.Add(new XElement("LyncStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.ActiveDirectoryStatus))
                xmlContinuousUpdate.Add(new XElement("ActiveDirectoryStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.TraceLog))
                xmlContinuousUpdate.Add(new XElement("TraceLog"));

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlContinuousUpdate);
            // Registered before writing, so a reply that arrives while WriteStream is still
            // returning already finds its entry.
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            // Wait returns false on timeout; true with a null Tag means a close woke the waiter
            // without a reply.
            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        /// <summary>
        /// Runs the blocking call on a pool task whose AsyncState is state; the callback, when
        /// given, receives the task as its IAsyncResult once the task ends, whether it succeeded or
        /// faulted.
        /// </summary>
        public IAsyncResult XBeginAdminContinuousUpdate(ContinuousUpdateRequestFlags flags, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => XAdminContinuousUpdate(flags), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        /// <summary>
        /// Expects the IAsyncResult from XBeginAdminContinuousUpdate, otherwise the cast throws. A
        /// fault is rethrown as its first inner exception, such as the InvalidOperationException
        /// from XAdminValidateSession.
        /// </summary>
        public bool XEndAdminContinuousUpdate(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Unlike the continuous request, only the UserStatus, ClientStatus and MPGWStatus bits are
        /// sent; with All the request carries those three elements and the other three bits add
        /// nothing.
        /// </summary>
        public bool XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags flags)
        {
            XAdminValidateSession();

            XElement xmlContinuousUpdate = new XElement("SnapshotContinuousUpdateRequest");
            if (flags.HasFlag(ContinuousUpdateRequestFlags.UserStatus))
                xmlContinuousUpdate.Add(new XElement("UserStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.ClientStatus))
                xmlContinuousUpdate.Add(new XElement("ClientStatus"));
            if (flags.HasFlag(ContinuousUpdateRequestFlags.MPGWStatus))
                xmlContinuousUpdate.Add(new XElement("MPGWStatus"));

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlContinuousUpdate);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        /// <summary>
        /// Same task pattern as XBeginAdminContinuousUpdate; the task's result is the bool returned
        /// by XAdminSnapshotContinuousUpdate.
        /// </summary>
        public IAsyncResult XBeginAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags flags, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => XAdminSnapshotContinuousUpdate(flags), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public bool XEndAdminSnapshotContinuousUpdate(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Asks the server to test a user's mobile state. memberState is written by enum name, so
        /// Busy is sent as "Busy", not as 3. Waits up to 20 seconds.
        /// </summary>
        public Tuple<bool, string> XAdminTestConfigurationUserMobileState(string number, MPGWUserStatus.UserInformation.MemberState memberState)
        {
            XAdminValidateSession();

            XElement xmlTestUserMobile = new XElement("TestConfigurationRequest");
            xmlTestUserMobile
                .Add(new XElement("User",
                             new XAttribute("uid", number),
                             new XElement("Mobile", new XAttribute("state", memberState))));

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlTestUserMobile);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, string>((bool)xml.Element("Result"), (string)xml.Element("ResultText"));
            }
            // On timeout or close the second item explains the failure; on a reply it is the
            // server's ResultText, which is null when absent.
            return new Tuple<bool, string>(false, "User Mobile State changed timed out");
        }

        public IAsyncResult XBeginAdminTestConfigurationUserMobileState(string number, MPGWUserStatus.UserInformation.MemberState memberState, AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, string>> res = Task<Tuple<bool, string>>.Factory.StartNew(_ => XAdminTestConfigurationUserMobileState(number, memberState), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, string> XEndAdminTestConfigurationUserMobileState(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// OU entries that are null or empty are skipped, and a null or empty ou array sends no OU
        /// elements. value must not be null, because XAttribute rejects a null value. Waits up to
        /// 45 seconds, longer than most requests here.
        /// </summary>
        public Tuple<bool, string> XAdminTestConfigurationActiveDirectoryLookup(string value, string[] ou)
        {
            XAdminValidateSession();

            XElement xmlTestActiveDirectoryLookup = new XElement("ActiveDirectoryLookup", new XAttribute("value", value));
            if (ou != null && ou.Length > 0)
                xmlTestActiveDirectoryLookup.Add(ou.Where(o => string.IsNullOrEmpty(o) == false).Select(o => new XElement("OU", o)));

            XElement xmlTestActiveDirectoryLookupRequest = new XElement("TestConfigurationRequest");
            xmlTestActiveDirectoryLookupRequest.Add(xmlTestActiveDirectoryLookup);

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlTestActiveDirectoryLookupRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(45)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, string>((bool)xml.Element("Result"), (string)xml.Element("ResultText"));
            }
            return new Tuple<bool, string>(false, "ActiveDirectoryLookup timed out");
        }

        public IAsyncResult XBeginAdminTestConfigurationActiveDirectoryLookup(string value, string[] ou, AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, string>> res = Task<Tuple<bool, string>>.Factory.StartNew(_ => XAdminTestConfigurationActiveDirectoryLookup(value, ou), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, string> XEndAdminTestConfigurationActiveDirectoryLookup(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Sends a fixed TestConfigurationRequest with no parameters and waits up to 20 seconds.
        /// </summary>
        public Tuple<bool, string> XAdminTestConfigurationLyncCertificateCheck()
        {
            XAdminValidateSession();

            XElement xmlTestLyncCertificateCheck = new XElement("Lync", new XElement("Certificate"));
            XElement xmlTestLyncCertificateCheckRequest = new XElement("TestConfigurationRequest");
            xmlTestLyncCertificateCheckRequest.Add(xmlTestLyncCertificateCheck);

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlTestLyncCertificateCheckRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, string>((bool)xml.Element("Result"), (string)xml.Element("ResultText"));
            }
            return new Tuple<bool, string>(false, "Lync Certificate Check timed out");
        }

        public IAsyncResult XBeginAdminTestConfigurationLyncCertificateCheck(string value, AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, string>> res = Task<Tuple<bool, string>>.Factory.StartNew(_ => XAdminTestConfigurationLyncCertificateCheck(), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, string> XEndAdminTestConfigurationLyncCertificateCheck(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// On success returns the whole ConfigurationResponse element so callers can read any
        /// setting from it; on timeout or close returns an empty ConfigurationResponse with
        /// direction get, so callers can still navigate it without a null check.
        /// </summary>
        public Tuple<bool, XElement> XAdminGetConfiguration()
        {
            XAdminValidateSession();

            XElement xmlGetConfiguration = new XElement("ConfigurationRequest", new XAttribute("direction", "get"));

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlGetConfiguration);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, XElement>((bool)xml.Element("Result"), xml);
            }
            return new Tuple<bool, XElement>(false, new XElement("ConfigurationResponse", new XAttribute("direction", "get")));
        }

        public IAsyncResult XBeginAdminGetConfiguration(AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, XElement>> res = Task<Tuple<bool, XElement>>.Factory.StartNew(_ => XAdminGetConfiguration(), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, XElement> XEndAdminGetConfiguration(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, XElement>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Each element in config becomes a child of the set request; a null array adds nothing,
        /// since Add ignores null. Waits up to 45 seconds.
        /// </summary>
        public Tuple<bool, string> XAdminSetConfiguration(XElement[] config)
        {
            XAdminValidateSession();

            XElement xmlSetConfiguration = new XElement("ConfigurationRequest", new XAttribute("direction", "set"));
            xmlSetConfiguration.Add(config);

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlSetConfiguration);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(45)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, string>((bool)xml.Element("Result"), (string)xml.Element("ResultText"));
            }
            return new Tuple<bool, string>(false, "SetConfiguration timed out");
        }

        public IAsyncResult XBeginAdminSetConfiguration(XElement[] config, AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, string>> res = Task<Tuple<bool, string>>.Factory.StartNew(_ => XAdminSetConfiguration(config), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, string> XEndAdminSetConfiguration(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Waits up to 30 minutes, so the blocking form holds its thread that long; the Begin form
        /// moves that wait onto a pool task. path is sent as given in DropPath.
        /// </summary>
        public Tuple<bool, string> XAdminLogAndConfiguration(string path)
        {
            XAdminValidateSession();

            XElement xmlLogAndConfigRequest = new XElement("LogAndConfigurationRequest");
            xmlLogAndConfigRequest.Add(new XElement("DropPath", path));

            int invokeId = MakeInvokeId();
            XElement xmlAdmin = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xmlAdmin.Add(xmlLogAndConfigRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAdmin.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromMinutes(30)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, string>((bool)xml.Element("Result"), (string)xml.Element("ResultText"));
            }
            return new Tuple<bool, string>(false, "Log And Configuration timed out");
        }

        public IAsyncResult XBeginAdminLogAndConfiguration(string path, AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, string>> res = Task<Tuple<bool, string>>.Factory.StartNew(_ => XAdminLogAndConfiguration(path), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, string> XEndAdminLogAndConfiguration(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        #endregion // X-Admin

        #region Administrator
        /// <summary>
        /// MPGW connection states
        /// </summary>
        public enum MPGWConnectionState
        {
            /// <summary>
            /// Parsed by name from the state attribute of unsolicited MPGWStatus events.
            /// </summary>
            Closed,
            Authenticating,
            Open,
            Broken
        }

        /// <summary>
        /// User status reported by the server
        /// </summary>
        public class MPGWUserStatus
        {
            /// <summary>
            /// Built from each UserStatus event; the array holds one entry per User element in
            /// document order.
            /// </summary>
            public MPGWUserStatus(UserInformation[] users)
            {
                this.Users = users;
            }

            public UserInformation[] Users { get; set; }

            /// <summary>
            /// Optional parts of a user record are null, false or DateTime.MinValue when the
            /// matching element is absent from the event.
            /// </summary>
            [DebuggerDisplay("Number={Number},UCProduct={UCProduct},Profile={ProfileId},Lync={LyncUserSIPUri}")]
            public class UserInformation
            {
                public string UCProduct { get; set; }
                public string Number { get; set; }
                public DateTime Created { get; set; }
                public MemberState State { get; set; }
                public DateTime NumberStateChanged { get; set; }
                public string ProfileId { get; set; }
                public string ProfileName { get; set; }
                public string ProfileEnglishName { get; set; }
                public DateTime ProfileChanged { get; set; }
                public string CLIOverrideNumberInOut { get; set; }
                public string CLIOverrideNumber { get; set; }
                public string BoundNumber { get; set; }
                public string BoundCLIOverrideNumberInOut { get; set; }
                public string BoundCLIOverrideNumber { get; set; }
                public string LyncUserSIPUri { get; set; }
                public bool LyncMobilePresencePublish { get; set; }
                public DateTime LyncMobilePresencePublishChanged { get; set; }

                /// <summary>
                /// Numeric values are fixed, but values from the wire are parsed by name, so
                /// state="Detached" gives 2.
                /// </summary>
                public enum MemberState
                {
                    Unknown = 0,
                    Idle = 1,
                    Detached = 2,
                    Busy = 3
                }
            }
        }

        /// <summary>
        /// Client status reported by the server
        /// </summary>
        public class ZALDETIXClientStatus
        {
            /// <summary>
            /// One ClientInformation per Client element in the event.
            /// </summary>
            public ZALDETIXClientStatus(ClientInformation[] clients)
            {
                this.Clients = clients;
            }

            public ClientInformation[] Clients { get; set; }

            public class ClientInformation
            {
                public string Number { get; set; }
                public DateTime Created { get; set; }
                public string RemoteEndpoint { get; set; }
                public ZALDETIXSessionContext SessionContext { get; set; }
                public string ApplicationName { get; set; }
                public string ApplicationVersion { get; set; }
                public string LoginName { get; set; }
                /// <summary>
                /// Raw EndpointInfo element as sent by the server; null when the client entry has
                /// none.
                /// </summary>
                public XElement EndpointInfo { get; set; }
            }
        }

        /// <summary>
        /// Replies are matched to waiting callers by invokeId, while UnsolicitedEventStatus raises
        /// events and sends no acknowledgement. Unknown names are ignored and handler exceptions
        /// are traced here.
        /// </summary>
        private void AdministratorContextXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            try
            {
                XElement xmlAdmin = xmlRoot.Elements().First();
                switch (xmlAdmin.Name.LocalName)
                {
                    // Admin
                    case "ContinuousUpdateResponse":
                        ContinuousUpdateResponseXml(state, xmlAdmin, xmlRoot);
                        break;
                    case "SnapshotContinuousUpdateResponse":
                        SnapshotContinuousUpdateResponseXml(state, xmlAdmin, xmlRoot);
                        break;
                    case "UnsolicitedEventStatus":
                        UnsolicitedEventStatusXml(state, xmlAdmin, xmlRoot);
                        break;
                    case "TestConfigurationResponse":
                        TestConfigurationResponseXml(state, xmlAdmin, xmlRoot);
                        break;
                    case "ConfigurationResponse":
                        ConfigurationResponseXml(state, xmlAdmin, xmlRoot);
                        break;
                    case "LogAndConfigurationResponse":
                        LogAndConfigurationResponseXml(state, xmlAdmin, xmlRoot);
                        break;
                }
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "AdministratorContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// TryRemove lets each reply complete at most one waiter; a late reply after a close finds
        /// no entry and is only traced. Tag is set before Set so the woken caller sees it.
        /// </summary>
        private void ContinuousUpdateResponseXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {                
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "ContinuousUpdateResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAdmin;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "ContinuousUpdateResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// Occurs when unsolicited log line is received
        /// </summary>
        public event Action<TraceLevel, string, string> XAdminUnsolicitedTraceLogEvent;

        /// <summary>
        /// Like the other raisers below, copies the delegate before the null check; handlers run on
        /// the read callback thread.
        /// </summary>
        private void OnUnsolicitedTraceLogEvent(TraceLevel level, string source, string message)
        {
            var action = this.XAdminUnsolicitedTraceLogEvent;
            if (action != null)
                action(level, source, message);
        }

        /// <summary>
        /// Occurs when unsolicited Active Directory Status event is received
        /// </summary>
        public event Action<string> XAdminUnsolicitedActiveDirectoryStatusEvent;

        private void OnUnsolicitedActiveDirectoryStatusEvent(string message)
        {
            var action = this.XAdminUnsolicitedActiveDirectoryStatusEvent;
            if (action != null)
                action(message);
        }

        /// <summary>
        /// Occurs when Lync Status event is received
        /// </summary>
        public event Action<string, string> XAdminUnsolicitedLyncStatusEvent;

        private void OnUnsolicitedLyncStatusEvent(string sip, string message)
        {
            var action = this.XAdminUnsolicitedLyncStatusEvent;
            if (action != null)
                action(sip, message);
        }

        /// <summary>
        /// Occurs when unsolicited MPGW event is received
        /// </summary>
        public event Action<MPGWConnectionState> XAdminUnsolicitedMPGWStatusEvent;

        private void OnUnsolicitedMPGWStatusEvent(MPGWConnectionState state)
        {
            var action = this.XAdminUnsolicitedMPGWStatusEvent;
            if (action != null)
                action(state);
        }

        /// <summary>
        /// Occurs when unsolicited User Status is received
        /// </summary>
        public event Action<MPGWUserStatus> XAdminUnsolicitedUserStatusEvent;

        private void OnUnsolicitedUserStatusEvent(MPGWUserStatus userStatus)
        {
            var action = this.XAdminUnsolicitedUserStatusEvent;
            if (action != null)
                action(userStatus);
        }

        /// <summary>
        /// Occurs when unsolicited Client Status is received
        /// </summary>
        public event Action<ZALDETIXClientStatus> XAdminUnsolicitedClientStatusEvent;

        private void OnUnsolicitedClientStatusEvent(ZALDETIXClientStatus clientStatus)
        {
            var action = this.XAdminUnsolicitedClientStatusEvent;
            if (action != null)
                action(clientStatus);
        }

        /// <summary>
        /// Only the first child of UnsolicitedEventStatus is examined, so one message carries one
        /// event kind; other names are ignored.
        /// </summary>
        private void UnsolicitedEventStatusXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {
            XElement xmlEvent = xmlAdmin.Elements().First();
            switch (xmlEvent.Name.LocalName)
            {
                case "TraceLog":
                    // level is parsed by TraceLevel name, such as Warning; a missing level or
                    // source attribute throws and the event is dropped.
                    OnUnsolicitedTraceLogEvent(
                        (TraceLevel)Enum.Parse(typeof(TraceLevel), xmlEvent.Attribute("level").Value),
                        xmlEvent.Attribute("source").Value,
                        xmlEvent.Value);
                    break;
                case "ActiveDirectoryStatus":
                    OnUnsolicitedActiveDirectoryStatusEvent(xmlEvent.Value);
                    break;
                case "LyncStatus":
                    OnUnsolicitedLyncStatusEvent(xmlEvent.Attribute("sip").Value, xmlEvent.Value);
                    break;
                case "MPGWStatus":
                    OnUnsolicitedMPGWStatusEvent((MPGWConnectionState)Enum.Parse(typeof(MPGWConnectionState), xmlEvent.Attribute("state").Value));
                    break;
                case "UserStatus":
                    // Each Select step adds one child lookup to an anonymous record: Mobile,
                    // Profile, the first CLIOverride/Mobile, the first CLIOverride/Bound and Lync.
                    // Mobile and the created attribute are required, and dates must be in the
                    // sortable form yyyy-MM-ddTHH:mm:ss without fraction or zone. The query is
                    // lazy, so any parse failure surfaces at ToArray.
                    var users = xmlEvent.Elements("User")
                                .Select(u => new { u = u, m = u.Element("Mobile") })
                                .Select(c => new { u = c.u, m = c.m, p = c.u.Element("Profile") })
                                .Select(c => new { u = c.u, m = c.m, p = c.p, cli = c.u.Elements("CLIOverride").Elements("Mobile").FirstOrDefault() })
                                .Select(c => new { u = c.u, m = c.m, p = c.p, cli = c.cli, cliBound = c.u.Elements("CLIOverride").Elements("Bound").FirstOrDefault() })
                                .Select(c => new { u = c.u, m = c.m, p = c.p, cli = c.cli, cliBound = c.cliBound, l = c.u.Element("Lync") })
                                .Select(c => new MPGWUserStatus.UserInformation
                                    {
                                        UCProduct = (string)c.u.Attribute("ucProduct"),
                                        Number = (string)c.u.Attribute("uid"),
                                        Created = DateTime.ParseExact((string)c.u.Attribute("created"), "s", CultureInfo.InvariantCulture),
                                        State = (MPGWUserStatus.UserInformation.MemberState)Enum.Parse(typeof(MPGWUserStatus.UserInformation.MemberState), (string)c.m.Attribute("state")),
                                        NumberStateChanged = DateTime.ParseExact((string)c.m.Attribute("stamp"), "s", CultureInfo.InvariantCulture),
                                        ProfileId = c.p == null ? null : (string)c.p.Attribute("id"),
                                        ProfileName = c.p == null ? null : (string)c.p.Attribute("name"),
                                        ProfileEnglishName = c.p == null ? null : (string)c.p.Attribute("englishName"),
                                        ProfileChanged = c.p == null ? DateTime.MinValue : DateTime.ParseExact((string)c.p.Attribute("stamp"), "s", CultureInfo.InvariantCulture),
                                        CLIOverrideNumberInOut = c.cli == null ? null : (string)c.cli.Attribute("option"),
                                        CLIOverrideNumber = c.cli == null ? null : (string)c.cli.Attribute("value"),
                                        BoundCLIOverrideNumberInOut = c.cliBound == null ? null : (string)c.cliBound.Attribute("option"),
                                        BoundCLIOverrideNumber = c.cliBound == null ? null : (string)c.cliBound.Attribute("value"),
                                        BoundNumber = c.cliBound == null ? null : (string)c.cliBound.Attribute("number"),
                                        LyncUserSIPUri = c.l == null ? null : (string)c.l.Attribute("sip"),
                                        LyncMobilePresencePublish = c.l == null ? false : (bool)c.l.Attribute("mobilePresence"),
                                        LyncMobilePresencePublishChanged = c.l == null ? DateTime.MinValue : DateTime.ParseExact((string)c.l.Attribute("stamp"), "s", CultureInfo.InvariantCulture)
                                    }
                                );
                    // ToArray runs the query once; a failure there is caught by
                    // AdministratorContextXml and no handler is called for the whole event.
                    MPGWUserStatus userStatus = new MPGWUserStatus(users.ToArray());
                    OnUnsolicitedUserStatusEvent(userStatus);
                    break;
                case "ClientStatus":
                    // Context is required and parsed by ZALDETIXSessionContext name; a missing
                    // Context makes Enum.Parse throw and the whole event is dropped.
                    var clients = xmlEvent.Elements("Client")
                                .Select(c => new { c = c, endpointInfo = c.Element("EndpointInfo") })
                                .Select(c => new ZALDETIXClientStatus.ClientInformation
                                    {
                                        Number = (string)c.c.Attribute("uid"),
                                        Created = DateTime.ParseExact((string)c.c.Attribute("created"), "s", CultureInfo.InvariantCulture),
                                        RemoteEndpoint = (string)c.c.Attribute("remoteEndpoint"),
                                        SessionContext = (ZALDETIXSessionContext)Enum.Parse(typeof(ZALDETIXSessionContext), (string)c.c.Element("Context")),
                                        ApplicationName = (string)c.c.Element("ApplicationName"),
                                        ApplicationVersion = (string)c.c.Element("ApplicationVersion"),
                                        LoginName = (string)c.c.Element("LoginName"),
                                        EndpointInfo = c.endpointInfo
                                    }
                                );
                    ZALDETIXClientStatus clientStatus = new ZALDETIXClientStatus(clients.ToArray());
                    OnUnsolicitedClientStatusEvent(clientStatus);
                    break;
            }
        }

        /// <summary>
        /// Completes XAdminSnapshotContinuousUpdate by the same lookup-then-signal steps as
        /// ContinuousUpdateResponseXml.
        /// </summary>
        private void SnapshotContinuousUpdateResponseXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "SnapshotContinuousUpdateResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAdmin;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "SnapshotContinuousUpdateResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// One response name serves three requests, the mobile state test, the
        /// ActiveDirectoryLookup test and the Lync certificate test; only the invokeId tells them
        /// apart.
        /// </summary>
        private void TestConfigurationResponseXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "TestConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAdmin;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "TestConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// Serves both the get and the set configuration requests, matched by invokeId alone.
        /// </summary>
        private void ConfigurationResponseXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "ConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAdmin;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "ConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// May arrive up to 30 minutes after its request and still find its waiter.
        /// </summary>
        private void LogAndConfigurationResponseXml(ZALDETIXConsumer state, XElement xmlAdmin, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "LogAndConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAdmin;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "LogAndConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }
        #endregion // Administrator

        #region Simple CSTA

        #region Make / Clear Call
        /// <summary>
        /// From is added only when non-empty, after To. Waits up to 20 seconds and returns Result;
        /// the call's progress arrives separately as SimpleCSTAStateChanged events.
        /// </summary>
        public bool MakeCall(string from, string to)
        {
            ValidateSession();

            XElement xmlMakeCallRequest = new XElement("MakeCallRequest", new XElement("To", to));
            if (string.IsNullOrEmpty(from) == false)
                xmlMakeCallRequest.Add(new XElement("From", from));

            int invokeId = MakeInvokeId();
            XElement xmlSimpleCSTA = MakeBaseZALDETIXXml(DataContext.simplecsta, invokeId);
            xmlSimpleCSTA.Add(xmlMakeCallRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlSimpleCSTA.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        /// <summary>
        /// Overload on MakeCall with null as from argument
        /// </summary>
        public bool MakeCall(string to)
        {
            // A null from means no From element is sent.
            return MakeCall(null, to);
        }

        /// <summary>
        /// Same task pattern as the other Begin methods; the task result is the bool from MakeCall.
        /// </summary>
        public IAsyncResult BeginMakeCall(string from, string to, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => MakeCall(from, to), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        /// <summary>
        /// Overload on BeginMakeCall with null as from argument
        /// </summary>
        public IAsyncResult BeginMakeCall(string to, AsyncCallback callBack, object state)
        {
            return BeginMakeCall(null, to, callBack, state);
        }

        /// <summary>
        /// Task.Result would wrap a fault in AggregateException. The IsFaulted check rethrows the
        /// inner exception for a task already faulted, and the catch does the same when the task
        /// faults while Result is waiting.
        /// </summary>
        public bool EndMakeCall(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Sends an empty ClearCallRequest that carries no call identifier; waits up to 20 seconds
        /// and returns Result.
        /// </summary>
        public bool ClearCall()
        {
            ValidateSession();

            XElement xmlClearCallRequest = new XElement("ClearCallRequest");

            int invokeId = MakeInvokeId();
            XElement xmlSimpleCSTA = MakeBaseZALDETIXXml(DataContext.simplecsta, invokeId);
            xmlSimpleCSTA.Add(xmlClearCallRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlSimpleCSTA.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        public IAsyncResult BeginClearCall(AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => ClearCall(), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public bool EndClearCall(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }
        #endregion // Make / Clear Call

        #region Event State
        /// <summary>
        /// Set from the element name inside UnsolicitedEventCSTA.
        /// </summary>
        public enum ZALDETIXSimpleCallState 
        { 
            Originated,
            Established,
            ConnectionCleared
        }

        public class ZALDETIXSimpleCSTAStateChangedEvent
        {
            public readonly ZALDETIXConsumer Consumer;
            public readonly ZALDETIXSimpleCallState CallState;
            public object Tag;
            public readonly DateTime Timestamp = DateTime.Now;
            public ZALDETIXSimpleCSTAStateChangedEvent(ZALDETIXConsumer consumer, ZALDETIXSimpleCallState callState)
            {
                this.Consumer = consumer;
                this.CallState = callState;
            }
            public override string ToString()
            {
                return CallState.ToString() + "@" + Timestamp;
            }
        }

        /// <summary>
        /// Last call event received, kept after ConnectionCleared; null until the first event. The
        /// setter is public, so a host can reset it.
        /// </summary>
        public ZALDETIXSimpleCSTAStateChangedEvent SimpleCSTAState { get; set; }
        public event Action<ZALDETIXSimpleCSTAStateChangedEvent> SimpleCSTAStateChanged;

        private void OnSimpleCSTAStateChanged(ZALDETIXSimpleCSTAStateChangedEvent state)
        {
            this.SimpleCSTAState = state;
            var action = this.SimpleCSTAStateChanged;
            if (action != null)
                action(state);
        }
        #endregion // Event State

        #region Simple CSTA Xml
        /// <summary>
        /// Dispatches replies and call events by the first child's name; other names are ignored
        /// and exceptions are traced here.
        /// </summary>
        private void SimpleCSTAContextXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            try
            {
                XElement xmlSimpleCSTA = xmlRoot.Elements().First();
                switch (xmlSimpleCSTA.Name.LocalName)
                {
                    case "MakeCallResponse":
                        MakeCallResponseXml(state, xmlSimpleCSTA, xmlRoot);
                        break;
                    case "ClearCallResponse":
                        ClearCallResponseXml(state, xmlSimpleCSTA, xmlRoot);
                        break;
                    case "UnsolicitedEventCSTA":
                        UnsolicitedEventSimpleCSTAXml(state, xmlSimpleCSTA, xmlRoot);
                        break;
                }
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "SimpleCSTAContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Completes MakeCall by invokeId.
        /// </summary>
        private void MakeCallResponseXml(ZALDETIXConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "MakeCallResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlSimpleCSTA;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "MakeCallResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// Completes ClearCall by invokeId.
        /// </summary>
        private void ClearCallResponseXml(ZALDETIXConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "ClearCallResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlSimpleCSTA;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "ClearCallResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// Unknown event names leave SimpleCSTAState unchanged and raise nothing.
        /// </summary>
        private void UnsolicitedEventSimpleCSTAXml(ZALDETIXConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
        {
            XElement xmlEvent = xmlSimpleCSTA.Elements().First();
            switch (xmlEvent.Name.LocalName)
            {
                case "Originated":
                    OnSimpleCSTAStateChanged(new ZALDETIXSimpleCSTAStateChangedEvent(this, ZALDETIXSimpleCallState.Originated));
                    break;
                case "Established":
                    OnSimpleCSTAStateChanged(new ZALDETIXSimpleCSTAStateChangedEvent(this, ZALDETIXSimpleCallState.Established));
                    break;
                case "ConnectionCleared":
                    OnSimpleCSTAStateChanged(new ZALDETIXSimpleCSTAStateChangedEvent(this, ZALDETIXSimpleCallState.ConnectionCleared));
                    break;
            }
        }
        #endregion // Simple CSTA Xml
        #endregion // Simple CSTA

        #region Short Messaging Service (SMS)
        /// <summary>
        /// Returns the server's TransactionId, or -1 when Result is false, on timeout or on a
        /// close. The text is sent as element content, so LINQ to XML escapes characters such as
        /// &lt; and &amp;. A reply with Result true but no TransactionId makes the int cast throw.
        /// </summary>
        public int SendSMS(string from, string to, string message)
        {
            ValidateSession();

            XElement xmlSendSMSRequest = new XElement("SendSMSRequest", new XElement("To", to), new XElement("Message", message));
            if (string.IsNullOrEmpty(from) == false)
                xmlSendSMSRequest.Add(new XElement("From", from));

            int invokeId = MakeInvokeId();
            XElement xmlSMS = MakeBaseZALDETIXXml(DataContext.sms, invokeId);
            xmlSMS.Add(xmlSendSMSRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlSMS.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                if ((bool)xml.Element("Result") == false)
                    return -1;
                return (int)xml.Element("TransactionId");
            }
            return -1;
        }

        /// <summary>
        /// Overload on SendSMS with null as from argument
        /// </summary>
        public int SendSMS(string to, string message)
        {
            // A null from means no From element is sent.
            return SendSMS(null, to, message);
        }

        /// <summary>
        /// Same task pattern as BeginMakeCall; the task result is the int from SendSMS, -1 on
        /// failure.
        /// </summary>
        public IAsyncResult BeginSendSMS(string from, string to, string message, AsyncCallback callBack, object state)
        {
            Task<int> res = Task<int>.Factory.StartNew(_ => SendSMS(from, to, message), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        /// <summary>
        /// Overload on BeginSendSMS with null as from argument
        /// </summary>
        public IAsyncResult BeginSendSMS(string to, string message, AsyncCallback callBack, object state)
        {
            return BeginSendSMS(null, to, message, callBack, state);
        }

        public int EndSendSMS(IAsyncResult ar)
        {
            try
            {
                var task = (Task<int>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Dispatches the send reply and delivery reports by the first child's name; exceptions are
        /// traced here.
        /// </summary>
        private void SMSContextXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            try
            {
                XElement xmlSMS = xmlRoot.Elements().First();
                switch (xmlSMS.Name.LocalName)
                {
                    case "SendSMSResponse":
                        SendSMSResponseXml(state, xmlSMS, xmlRoot);
                        break;

                    case "UnsolicitedEventSMS":
                        UnsolicitedEventSMSXml(state, xmlSMS, xmlRoot);
                        break;
                }
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "SMSContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Completes SendSMS by invokeId.
        /// </summary>
        private void SendSMSResponseXml(ZALDETIXConsumer state, XElement xmlSMS, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "SendSMSResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlSMS;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "SendSMSResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// TransactionId comes from the report's transactionId attribute, for comparison with the
        /// value SendSMS returned; Delivered is the delivered attribute.
        /// </summary>
        public class MUCSMSDeleveryReport
        {
            public readonly ZALDETIXConsumer Consumer;
            public readonly int TransactionId;
            public readonly bool Delivered;
            public object Tag;
            public readonly DateTime Timestamp = DateTime.Now;
            public MUCSMSDeleveryReport(ZALDETIXConsumer consumer, int transactionId, bool delivered)
            {
                this.Consumer = consumer;
                this.TransactionId = transactionId;
                this.Delivered = delivered;
            }
            public override string ToString()
            {
                return TransactionId + "/" + Delivered + "@" + Timestamp;
            }
        }
        /// <summary>
        /// SMS Delevery Report event
        /// </summary>
        public event Action<MUCSMSDeleveryReport> SMSDeleveryReportEvent;

        private void OnSMSDeleveryReportEvent(MUCSMSDeleveryReport report)
        {
            var action = this.SMSDeleveryReportEvent;
            if (action != null)
                action(report);
        }

        /// <summary>
        /// DeleveryReport and both attributes are required; a missing one makes a cast throw,
        /// SMSContextXml traces it and no event is raised.
        /// </summary>
        private void UnsolicitedEventSMSXml(ZALDETIXConsumer state, XElement xmlSMS, XElement xmlRoot)
        {
            OnSMSDeleveryReportEvent(
                new MUCSMSDeleveryReport(this,
                    (int)xmlSMS.Element("DeleveryReport").Attribute("transactionId"), 
                    (bool)xmlSMS.Element("DeleveryReport").Attribute("delivered"))
                );
        }
        #endregion // SMS

        #region App Gateway (XML Application Gateway MPGW)
        #region UCProduct
        /// <summary>
        /// Raises UCProductChanged only when the value changes by string comparison; the setter is
        /// private and is called only from SetUCProductRequestXml.
        /// </summary>
        public string UCProduct 
        { 
            get { return ucProduct; }
            private set
            {
                if (ucProduct != value)
                {
                    ucProduct = value;
                    OnUCProductChanged();
                }
            }
        }

        private string ucProduct;

        /// <summary>
        /// UCProduct changed
        /// </summary>
        public event Action<string> UCProductChanged;

        private void OnUCProductChanged()
        {
            var action = this.UCProductChanged;
            if (action != null)
                action(this.UCProduct);
        }
        #endregion // UCProduct

        #region Current Profile
        /// <summary>
        /// Raises CurrentProfileIdChanged only on a real change. The value changes only when the
        /// server sends ProfileRequest or SetProfileRequest; SetProfileId does not set it.
        /// </summary>
        public string CurrentProfileId
        {
            get { return currentProfileId; }
            private set
            {
                if (currentProfileId != value)
                {
                    currentProfileId = value;
                    OnCurrentProfileIdChanged();
                }
            }
        }
        private string currentProfileId;

        /// <summary>
        /// CurrentProfile changed
        /// </summary>
        public event Action<string> CurrentProfileIdChanged;
        private void OnCurrentProfileIdChanged()
        {
            var action = this.CurrentProfileIdChanged;
            if (action != null)
                action(this.CurrentProfileId);
        }
        #endregion // Current Profile

        #region Profile Info
        /// <summary>
        /// Unlike the other properties the setter is public and raises CurrentProfilesChanged on
        /// every assignment, even of the same dictionary. Keys are profile ids, values are (name,
        /// englishName), sorted with the default string comparer, so "10" comes before "2".
        /// </summary>
        public SortedDictionary<string, Tuple<string, string>> CurrentProfiles
        {
            get { return currentProfiles; }
            set
            {
                currentProfiles = value;
                OnCurrentProfilesChanged();
            }
        }
        SortedDictionary<string, Tuple<string, string>> currentProfiles = new SortedDictionary<string, Tuple<string, string>>();

        /// <summary>
        /// CurrentProfile changed
        /// </summary>
        public event Action<SortedDictionary<string, Tuple<string, string>>> CurrentProfilesChanged;

        private void OnCurrentProfilesChanged()
        {
            var action = this.CurrentProfilesChanged;
            if (action != null)
                action(this.CurrentProfiles);
        }
        #endregion // Profile Info

        #region CLIOverrideNumber
        /// <summary>
        /// MobileNumber and BoundNumber are filled from AuthenticationResponse; all six are
        /// replaced by each SetCLIOverrideRequest event.
        /// </summary>
        public string MobileNumber { get; private set; }
        public string MobileCLIOverrideNumberInOut { get; private set; }
        public string MobileCLIOverrideNumber { get; private set; }
        public string BoundCLIOverrideNumberInOut { get; private set; }
        public string BoundCLIOverrideNumber { get; private set; }
        public string BoundNumber { get; private set; }

        /// <summary>
        /// CLIOverrideNumber changed
        /// </summary>
        public event Action<string, string, string, string, string, string> CLIOverrideNumberChanged;

        /// <summary>
        /// Passes the six values in a fixed order: mobile option, mobile value, mobile number,
        /// bound option, bound value, bound number.
        /// </summary>
        private void OnCLIOverrideNumberChanged()
        {
            var action = this.CLIOverrideNumberChanged;
            if (action != null)
                action(MobileCLIOverrideNumberInOut, MobileCLIOverrideNumber, MobileNumber, BoundCLIOverrideNumberInOut, BoundCLIOverrideNumber, BoundNumber);
        }
        #endregion // CLIOverrideNumber

        #region Profile

        /// <summary>
        /// Server requests are acknowledged with Result true before local state changes; names
        /// ending in Response complete waiting calls. Unknown names are ignored and exceptions are
        /// traced here.
        /// </summary>
        private void AppGatewayContextXml(ZALDETIXConsumer state, XElement xmlRoot)
        {
            try
            {
                XElement xmlAppGw = xmlRoot.Elements().First();
                switch (xmlAppGw.Name.LocalName)
                {
                    case "ProfileRequest": // UNSOLICITED - Event
                        ProfileRequestXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "ProfileResponse":
                        ProfileResponseXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "SetUCProductRequest": // UNSOLICITED - Event
                        SetUCProductRequestXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "SetProfileRequest": // UNSOLICITED - Event
                        SetProfileRequestXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "SetProfileResponse":
                        SetProfileResponseXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "CLIOverrideResponse":
                        CLIOverrideResponseXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "SetCLIOverrideRequest": // UNSOLICITED - Event
                        SetCLIOverrideRequestXml(state, xmlAppGw, xmlRoot);
                        break;
                    case "SetCLIOverrideResponse":
                        SetCLIOverrideResponseXml(state, xmlAppGw, xmlRoot);
                        break;
                }
            }
            catch (Exception e)
            {
                ToTrace(TraceLevel.Error, "AppGatewayContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// The acknowledgement goes out before parsing, so the server gets Result true even when
        /// the profile list then fails. Duplicate ids make ToDictionary throw and leave both
        /// properties unchanged. The first Profile with active="true" becomes current, and none
        /// active gives null.
        /// </summary>
        private void ProfileRequestXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            // acknowledge event
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            ProfileResponseXml(state, invokeId, true, null);
            // update current profile
            this.CurrentProfiles = new SortedDictionary<string, Tuple<string, string>>(
                xmlAppGw.Elements("Profile")
                .ToDictionary(p => (string)p.Attribute("id"), p => new Tuple<string, string>((string)p.Attribute("name"), (string)p.Attribute("englishName")))
            );
            this.CurrentProfileId = xmlAppGw.Elements("Profile")
                .Where(p => (bool?)p.Attribute("active") == true)
                .Select(p => (string)p.Attribute("id"))
                .FirstOrDefault();
        }

        /// <summary>
        /// A null or empty message adds no ResultText; every call shown passes null, so the
        /// acknowledgement always reports success.
        /// </summary>
        private void ProfileResponseXml(ZALDETIXConsumer state, int invokeId, bool result, string message)
        {
            XElement xmlProfileResponse = new XElement("ProfileResponse", new XElement("Result", result));
            if (string.IsNullOrEmpty(message) == false)
                xmlProfileResponse.Add(new XElement("ResultText", message));

            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlProfileResponse);

            WriteStream(state, xmlAppGw.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Returns (Result, profiles by id, active id), or (false, empty dictionary, null) on
        /// timeout or close. It does not update CurrentProfiles or CurrentProfileId.
        /// </summary>
        public Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string> GetProfiles()
        {
            ValidateSession();

            XElement xmlProfileRequest = new XElement("ProfileRequest");

            int invokeId = MakeInvokeId();
            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlProfileRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAppGw.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                // active is read as an optional bool, so a missing attribute counts as inactive;
                // with two active entries the first in document order wins.
                var currentProfileId = xml.Elements("Profile")
                    .Where(p => (bool?)p.Attribute("active") == true)
                    .Select(p => (string)p.Attribute("id"))
                    .FirstOrDefault();
                return new Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>(
                    (bool)xml.Element("Result"),
                    new SortedDictionary<string, Tuple<string, string>>(
                        xml.Elements("Profile")
                            .ToDictionary(p => (string)p.Attribute("id"), p => new Tuple<string, string>((string)p.Attribute("name"), (string)p.Attribute("englishName")))
                        )
                    , currentProfileId);
                //<ZALDETIXMessage version="1" context="appgateway" stamp="2014-08-01T18:43:59.5087658+02:00" invokeId="1">
                //  <ProfileResponse>
                //    <Result>true</Result>
                //    <Profile id="1" name="Home" englishName="Home/Private" active="true" />
                //    <Profile id="2" name="Office" englishName="Office/Work" />
                //  </ProfileResponse>
                //</ZALDETIXMessage>
            }
            return new Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>(false, new SortedDictionary<string, Tuple<string, string>>(), null);
        }

        public IAsyncResult BeginGetProfiles(AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>> res = Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>>.Factory.StartNew(_ => GetProfiles(), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string> EndGetProfiles(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Shares its name with the acknowledgement builder above; the parameter types pick this
        /// overload for received replies, which complete GetProfiles.
        /// </summary>
        private void ProfileResponseXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "ProfileResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAppGw;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "ProfileResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// The new id is the id attribute of SetProfileRequest; a missing attribute sets
        /// CurrentProfileId to null and raises the change event when a value was set before.
        /// </summary>
        private void SetProfileRequestXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            // acknowledge event
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            SetProfileResponseXml(state, invokeId, true, null);
            // update current profile
            CurrentProfileId = (string)xmlAppGw.Attribute("id");
        }

        private void SetProfileResponseXml(ZALDETIXConsumer state, int invokeId, bool result, string message)
        {
            XElement xmlSetProfileResponse = new XElement("SetProfileResponse", new XElement("Result", result));
            if (string.IsNullOrEmpty(message) == false)
                xmlSetProfileResponse.Add(new XElement("ResultText", message));

            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlSetProfileResponse);

            WriteStream(state, xmlAppGw.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Waits up to 30 seconds. profileId must not be null, since XAttribute rejects a null
        /// value.
        /// </summary>
        public bool SetProfileId(string profileId)
        {
            ValidateSession();

            XElement xmlSetProfileRequest = new XElement("SetProfileRequest", new XAttribute("id", profileId));

            int invokeId = MakeInvokeId();
            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlSetProfileRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAppGw.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(30)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        public IAsyncResult BeginSetProfileId(string profileId, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => SetProfileId(profileId), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public bool EndSetProfileId(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        private void SetProfileResponseXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "SetProfileResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAppGw;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "SetProfileResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <summary>
        /// Acknowledged first; a missing ucProduct attribute sets UCProduct to null, raising the
        /// event only if it was not null already.
        /// </summary>
        private void SetUCProductRequestXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            // acknowledge event
            SetUCProductResponseXml(state, invokeId, true, null);
            // update current uc product
            UCProduct = (string)xmlAppGw.Attribute("ucProduct");
        }

        /// <summary>
        /// Same shape as the other acknowledgement builders; Result is always true in the calls
        /// shown.
        /// </summary>
        private void SetUCProductResponseXml(ZALDETIXConsumer state, int invokeId, bool result, string message)
        {
            XElement xmlUCProductResponse = new XElement("SetUCProductResponse", new XElement("Result", result));
            if (string.IsNullOrEmpty(message) == false)
                xmlUCProductResponse.Add(new XElement("ResultText", message));

            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlUCProductResponse);

            WriteStream(state, xmlAppGw.ToString(SaveOptions.DisableFormatting));
        }
        #endregion // Profile

        #region CLIOverride
        /// <summary>
        /// Returns Result plus the raw Mobile and Bound elements, each null when absent, or (false,
        /// null, null) on timeout or close. The local CLI properties are not updated here.
        /// </summary>
        public Tuple<bool, XElement, XElement> GetCLIOverride()
        {
            ValidateSession();

            XElement xmlCLIOverrideRequest = new XElement("CLIOverrideRequest");

            int invokeId = MakeInvokeId();
            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlCLIOverrideRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAppGw.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(20)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return new Tuple<bool, XElement, XElement>(
                    (bool)xml.Element("Result"),
                    xml.Element("Mobile"),
                    xml.Element("Bound")
                );
                //<ZALDETIXMessage version="1" context="appgateway" stamp="2014-08-01T18:44:03.5089139+02:00" invokeId="2">
                //  <CLIOverrideResponse>
                //    <Result>true</Result>
                //    <Mobile option="default" value="..." number="..." />
                //    <Bound option="default" value="" number="..." />
                //  </CLIOverrideResponse>
                //</ZALDETIXMessage>
            }
            return new Tuple<bool, XElement, XElement>(false, null, null);
        }

        public IAsyncResult BeginGetCLIOverride(AsyncCallback callBack, object state)
        {
            Task<Tuple<bool, XElement, XElement>> res = Task<Tuple<bool, XElement, XElement>>.Factory.StartNew(_ => GetCLIOverride(), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public Tuple<bool, XElement, XElement> EndGetCLIOverride(IAsyncResult ar)
        {
            try
            {
                var task = (Task<Tuple<bool, XElement, XElement>>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Completes GetCLIOverride by invokeId.
        /// </summary>
        private void CLIOverrideResponseXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "CLIOverrideResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAppGw;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "CLIOverrideResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }

        /// <SetCLIOverrideRequest>
        ///   <Mobile option="append" value="063" />
        /// </SetCLIOverrideRequest>
        private void SetCLIOverrideRequestXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            // acknowledge event
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            // Acknowledged first, then all six properties are replaced; a side missing from the
            // request sets its three properties to null, and the change event fires even if
            // nothing changed.
            SetCLIOverrideResponseXml(state, invokeId, true, null);
            // mobile num
            this.MobileCLIOverrideNumberInOut = (string)xmlAppGw.Elements("Mobile").Attributes("option").FirstOrDefault();
            this.MobileCLIOverrideNumber = (string)xmlAppGw.Elements("Mobile").Attributes("value").FirstOrDefault();
            this.MobileNumber = (string)xmlAppGw.Elements("Mobile").Attributes("number").FirstOrDefault();
            // bound num
            this.BoundCLIOverrideNumberInOut = (string)xmlAppGw.Elements("Bound").Attributes("option").FirstOrDefault();
            this.BoundCLIOverrideNumber = (string)xmlAppGw.Elements("Bound").Attributes("value").FirstOrDefault();
            this.BoundNumber = (string)xmlAppGw.Elements("Bound").Attributes("number").FirstOrDefault();

            OnCLIOverrideNumberChanged();
        }

        private void SetCLIOverrideResponseXml(ZALDETIXConsumer state, int invokeId, bool result, string message)
        {
            XElement xmlCLIOverrideResponse = new XElement("SetCLIOverrideResponse", new XElement("Result", result));
            if (string.IsNullOrEmpty(message) == false)
                xmlCLIOverrideResponse.Add(new XElement("ResultText", message));

            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlCLIOverrideResponse);

            WriteStream(state, xmlAppGw.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// A null value is sent as an empty attribute; option must not be null, since XAttribute
        /// rejects a null value.
        /// </summary>
        public bool SetMobileCLIOverride(string option, string value)
        {
            return SetCLIOverride(new XElement("Mobile", new XAttribute("option", option), new XAttribute("value", value ?? string.Empty)));
        }

        public IAsyncResult BeginSetMobileCLIOverride(string option, string value, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => SetMobileCLIOverride(option, value), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public bool EndSetMobileCLIOverride(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Same as SetMobileCLIOverride but wraps the settings in a Bound element instead of
        /// Mobile.
        /// </summary>
        public bool SetBoundCLIOverride(string option, string value)
        {
            return SetCLIOverride(new XElement("Bound", new XAttribute("option", option), new XAttribute("value", value ?? string.Empty)));
        }

        public IAsyncResult BeginSetBoundCLIOverride(string option, string value, AsyncCallback callBack, object state)
        {
            Task<bool> res = Task<bool>.Factory.StartNew(_ => SetBoundCLIOverride(option, value), state);
            if (callBack != null)
                res.ContinueWith(_ => callBack(res));
            return res;
        }

        public bool EndSetBoundCLIOverride(IAsyncResult ar)
        {
            try
            {
                var task = (Task<bool>)ar;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
                return task.Result;
            }
            catch (AggregateException tx)
            {
                throw tx.InnerException;
            }
        }

        /// <summary>
        /// Shared by both public setters; waits up to 30 seconds and returns Result. The local CLI
        /// properties change only when the server sends a SetCLIOverrideRequest.
        /// </summary>
        private bool SetCLIOverride(XElement cliOptions)
        {
            ValidateSession();

            XElement xmlSetCLIOverrideRequest = new XElement("SetCLIOverrideRequest", cliOptions);

            int invokeId = MakeInvokeId();
            XElement xmlAppGw = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
            xmlAppGw.Add(xmlSetCLIOverrideRequest);
            OutstandingZALDETIXRequest req = outstandingZALDETIXRequests.AddOrUpdate(
                    key: invokeId,
                    addValue: new OutstandingZALDETIXRequest(invokeId),
                    updateValueFactory: (k, v) => v = new OutstandingZALDETIXRequest(invokeId)
                    );

            WriteStream(this, xmlAppGw.ToString(SaveOptions.DisableFormatting));

            if (req.WaitEvent.Wait(TimeSpan.FromSeconds(30)) == true && req.Tag != null)
            {
                XElement xml = (XElement)req.Tag;
                return (bool)xml.Element("Result");
            }
            return false;
        }

        /// <summary>
        /// Completes the wait in SetCLIOverride for both the Mobile and the Bound setter, matched
        /// by invokeId.
        /// </summary>
        private void SetCLIOverrideResponseXml(ZALDETIXConsumer state, XElement xmlAppGw, XElement xmlRoot)
        {
            int invokeId = (int)xmlRoot.Attribute("invokeId");
            OutstandingZALDETIXRequest req;
            if (outstandingZALDETIXRequests.TryRemove(invokeId, out req) == true)
            {
                ToTrace(TraceLevel.Info, "CLIOverrideResponseXml - InvokeId:" + invokeId + " found in OutstandingZALDETIXRequests");
                req.Tag = xmlAppGw;
                req.WaitEvent.Set();
            }
            else
                ToTrace(TraceLevel.Error, "CLIOverrideResponseXml - InvokeId:" + invokeId + " not found in OutstandingZALDETIXRequests ?");
        }
        #endregion // SetCLIOverride
        #endregion // App Gateway
    }
}
