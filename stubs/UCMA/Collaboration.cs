// Stand-in for the UCMA (Lync) platform and user endpoints, written from ZALDETIXService's callers
// (src/UCMA/LyncAggregator.cs, LyncUserEndpoint.cs). No SIP traffic: endpoints register with their
// platform in memory and presence lives in the process-wide store of Presence.cs.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public enum LocalEndpointState { Idle, Establishing, Established, Terminating, Terminated }

    public enum CapabilitySupport { Supported }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        internal LocalEndpointStateChangedEventArgs(LocalEndpointState previous, LocalEndpointState state) { PreviousState = previous; State = state; }
        public LocalEndpointState PreviousState { get; }
        public LocalEndpointState State { get; }
    }

    /// <summary>Raised on an endpoint whose publication was replaced by another endpoint of the same owner.</summary>
    public class RePublishingRequiredEventArgs : EventArgs
    {
        internal RePublishingRequiredEventArgs() { }
    }

    /// <summary>An asynchronous operation: runs on its own background thread, then signals and calls back once.</summary>
    internal sealed class Operation : IAsyncResult
    {
        private readonly object _owner;
        private readonly string _name;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _completed;
        private Exception _error;
        private object _result;

        private Operation(object owner, string name, object state) { _owner = owner; _name = name; AsyncState = state; }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle => _done;
        public bool CompletedSynchronously => false;
        public bool IsCompleted => _completed;

        internal static IAsyncResult Start(object owner, string name, Func<object> work, AsyncCallback callback, object state)
        {
            var op = new Operation(owner, name, state);
            var thread = new Thread(() =>
            {
                try { op._result = work(); }
                catch (Exception ex) { op._error = ex; }
                op._completed = true;
                op._done.Set();
                callback?.Invoke(op);
            }) { IsBackground = true, Name = "UCMA " + name };
            thread.Start();
            return op;
        }

        internal static IAsyncResult Start(object owner, string name, Action work, AsyncCallback callback, object state)
            => Start(owner, name, () => { work(); return null; }, callback, state);

        internal static object End(object owner, string name, IAsyncResult result)
        {
            var op = result as Operation;
            if (op == null || op._owner != owner || op._name != name)
                throw new ArgumentException("The IAsyncResult was not returned by Begin" + name + " of this object.", nameof(result));
            op._done.WaitOne();
            if (op._error != null)
                ExceptionDispatchInfo.Capture(op._error).Throw();
            return op._result;
        }
    }

    public class ServerPlatformSettings
    {
        public ServerPlatformSettings(string applicationUserAgent, string localhost, int port, string gruu, X509Certificate2 certificate)
        {
            ApplicationUserAgent = applicationUserAgent;
            Localhost = localhost;
            Port = port;
            Gruu = gruu ?? string.Empty;
            Certificate = certificate;
        }

        public bool DefaultAudioVideoProviderEnabled { get; set; } = true;

        internal string ApplicationUserAgent { get; }
        internal string Localhost { get; }
        internal int Port { get; }
        internal string Gruu { get; }
        internal X509Certificate2 Certificate { get; }
    }

    public class CollaborationPlatform
    {
        private enum PlatformState { Idle, Started, ShutDown }

        private readonly object _gate = new object();
        private readonly List<UserEndpoint> _endpoints = new List<UserEndpoint>();
        private PlatformState _state = PlatformState.Idle;

        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            ApplicationUserAgent = settings.ApplicationUserAgent;
        }

        public string ApplicationUserAgent { get; }

        internal ServerPlatformSettings Settings { get; }

        public IAsyncResult BeginStartup(AsyncCallback userCallback, object state) => Operation.Start(this, "Startup", Startup, userCallback, state);
        public void EndStartup(IAsyncResult result) => Operation.End(this, "Startup", result);

        public IAsyncResult BeginShutdown(AsyncCallback userCallback, object state) => Operation.Start(this, "Shutdown", Shutdown, userCallback, state);
        public void EndShutdown(IAsyncResult result) => Operation.End(this, "Shutdown", result);

        private void Startup()
        {
            lock (_gate)
            {
                if (_state != PlatformState.Idle)
                    throw new InvalidOperationException("The platform can be started once only; it is " + _state + ".");
                _state = PlatformState.Started;
            }
        }

        private void Shutdown()
        {
            UserEndpoint[] endpoints;
            lock (_gate)
            {
                _state = PlatformState.ShutDown;
                endpoints = _endpoints.ToArray();
                _endpoints.Clear();
            }
            foreach (var endpoint in endpoints)
                endpoint.Terminate();
        }

        /// <summary>Adds an establishing endpoint; false when the platform is not started.</summary>
        internal bool Register(UserEndpoint endpoint)
        {
            lock (_gate)
            {
                if (_state != PlatformState.Started) return false;
                if (!_endpoints.Contains(endpoint)) _endpoints.Add(endpoint);
                return true;
            }
        }

        internal void Unregister(UserEndpoint endpoint)
        {
            lock (_gate) _endpoints.Remove(endpoint);
        }
    }

    public class PreferredServiceCapabilities
    {
        internal PreferredServiceCapabilities() { }
        public CapabilitySupport AudioSupport { get; set; }
        public CapabilitySupport VideoSupport { get; set; }
        public CapabilitySupport InstantMessagingSupport { get; set; }
        public CapabilitySupport ApplicationSharingSupport { get; set; }
    }

    public class EndpointPresenceSettings
    {
        internal EndpointPresenceSettings() { }
        public PreferredServiceCapabilities PreferredServiceCapabilities { get; } = new PreferredServiceCapabilities();
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri)
        {
            OwnerUri = ownerUri.Trim();
        }

        public bool AutomaticPresencePublicationEnabled { get; set; }
        public bool PublishingQoeMetricsDisabled { get; set; }
        public string EndpointUserAgent { get; set; }
        public int MaxRegisterRetries { get; set; }
        public EndpointPresenceSettings Presence { get; } = new EndpointPresenceSettings();

        internal string OwnerUri { get; }
    }

    public class UserEndpoint
    {
        private readonly object _gate = new object();
        private readonly CollaborationPlatform _platform;
        private LocalEndpointState _state = LocalEndpointState.Idle;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
        {
            _platform = platform;
            OwnerUri = settings.OwnerUri;
            LocalOwnerPresence = new LocalOwnerPresence(this);
            PresenceServices = new PresenceServices(this);
        }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;
        public event EventHandler<RePublishingRequiredEventArgs> RepublishingRequired;

        public LocalEndpointState State { get { lock (_gate) return _state; } }
        public string OwnerUri { get; }
        public LocalOwnerPresence LocalOwnerPresence { get; }
        public PresenceServices PresenceServices { get; }

        public IAsyncResult BeginEstablish(AsyncCallback userCallback, object state) => Operation.Start(this, "Establish", Establish, userCallback, state);
        public void EndEstablish(IAsyncResult result) => Operation.End(this, "Establish", result);

        public IAsyncResult BeginTerminate(AsyncCallback userCallback, object state) => Operation.Start(this, "Terminate", Terminate, userCallback, state);
        public void EndTerminate(IAsyncResult result) => Operation.End(this, "Terminate", result);

        private void Establish()
        {
            if (!Move(LocalEndpointState.Idle, LocalEndpointState.Establishing))
                throw new InvalidOperationException("The endpoint can be established from Idle only; it is " + State + ".");
            if (!_platform.Register(this))
            {
                Move(LocalEndpointState.Establishing, LocalEndpointState.Idle);
                throw new OperationFailureException("The endpoint cannot be established: its platform is not started.", "PlatformNotStarted",
                    new InvalidOperationException("BeginStartup has not completed on the collaboration platform, or the platform was shut down."));
            }
            var certificate = _platform.Settings.Certificate;
            string tlsProblem = !certificate.HasPrivateKey ? "NoPrivateKey"
                : DateTime.Now > certificate.NotAfter || DateTime.Now < certificate.NotBefore ? "CertificateNotValidNow" : null;
            if (tlsProblem != null || !PresenceStore.IsSipAddress(OwnerUri))
            {
                _platform.Unregister(this);
                Move(LocalEndpointState.Establishing, LocalEndpointState.Idle);
                if (tlsProblem != null)
                    throw new TlsFailureException("The platform certificate " + certificate.Subject + " cannot be used for TLS.", tlsProblem);
                throw new RegisterException("Registration of " + OwnerUri + " failed: not a SIP address user@host.", "InvalidOwnerUri",
                    "ownerUri='" + OwnerUri + "'");
            }
            if (!Move(LocalEndpointState.Establishing, LocalEndpointState.Established))
                throw new OperationFailureException("The endpoint was terminated while establishing.", "EndpointTerminated", null);
        }

        internal void Terminate()
        {
            LocalEndpointState previous;
            lock (_gate)
            {
                if (_state == LocalEndpointState.Terminating || _state == LocalEndpointState.Terminated) return;
                previous = _state;
                _state = LocalEndpointState.Terminating;
            }
            StateChanged?.Invoke(this, new LocalEndpointStateChangedEventArgs(previous, LocalEndpointState.Terminating));
            LocalOwnerPresence.Unsubscribe();
            _platform.Unregister(this);
            Move(LocalEndpointState.Terminating, LocalEndpointState.Terminated);
        }

        /// <summary>Atomically moves from <paramref name="from"/> to <paramref name="to"/> and raises StateChanged.</summary>
        private bool Move(LocalEndpointState from, LocalEndpointState to)
        {
            lock (_gate)
            {
                if (_state != from) return false;
                _state = to;
            }
            StateChanged?.Invoke(this, new LocalEndpointStateChangedEventArgs(from, to));
            return true;
        }

        internal void RequireEstablished(string operation)
        {
            var state = State;
            if (state != LocalEndpointState.Established)
                throw new InvalidOperationException(operation + " needs an Established endpoint; " + OwnerUri + " is " + state + ".");
        }

        internal void OnRepublishingRequired() => RepublishingRequired?.Invoke(this, new RePublishingRequiredEventArgs());
    }
}
