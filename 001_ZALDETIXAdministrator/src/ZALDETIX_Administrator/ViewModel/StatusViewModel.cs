/*
 * Shows three status indicators from the shared connection, each as a value paired with a colour
 * brush: the connection state, the MPGW state exposed as BelverexStatus, and a certificate check.
 * Event handlers map each state to a Status level, and GetStatusColor turns that level into a
 * brush. The certificate check runs on a background thread once an administrator session passes
 * authentication. A broken connection resets the certificate to an error.
 * StatusViewModel_OnInitialized seeds the MPGW indicator as Broken until the first push arrives.
 */
using System;
using System.Threading;
using System.Windows.Media;
using static ValsaVex.Implementation.ZALDETIXConsumer;

namespace ValsaVex.ViewModel
{
    public class StatusViewModel : Framework.BaseViewModel
    {
        #region fields

        private ZALDETIXConnectionState _connectionState;
        private SolidColorBrush _connectionStateColor;
        private MPGWConnectionState _belverexStatus;
        private SolidColorBrush _belverexStatusColor;
        private string _certificate;
        private SolidColorBrush _certificateColor;
        /// <summary>
        /// Three severity levels that GetStatusColor maps to OrangeRed, DeepSkyBlue and LimeGreen.
        /// </summary>
        private enum Status { Ok, Information, Error }
        #endregion

        #region constructors

        public StatusViewModel()
        {
            // Handlers are attached to the shared connection on MainViewModel once per instance.
            MainViewModel.ZALDETIXConnection.XAdminUnsolicitedMPGWStatusEvent += ZALDETIXConnection_OnXAdminUnsolicitedMPGWStatusEvent;
            MainViewModel.ZALDETIXConnection.ConnectionStateChanged += ZALDETIXConnection_OnConnectionStateChanged;
            MainViewModel.ZALDETIXConnection.SessionStateChanged += ZALDETIXConnection_OnSessionStateChanged;
        }

        #endregion

        #region properties

        public MPGWConnectionState BelverexStatus
        {
            get { return _belverexStatus; }
            set
            {
                _belverexStatus = value;
                OnPropertyChanged("BelverexStatus");
            }
        }

        public SolidColorBrush BelverexStatusColor
        {
            get { return _belverexStatusColor; }
            set
            {
                _belverexStatusColor = value;
                OnPropertyChanged("BelverexStatusColor");

            }
        }

        public ZALDETIXConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                _connectionState = value;
                OnPropertyChanged("ConnectionState");
            }
        }

        public SolidColorBrush ConnectionStateColor
        {
            get { return _connectionStateColor; }
            set
            {
                _connectionStateColor = value;
                OnPropertyChanged("ConnectionStateColor");
            }
        }

        public string Certificate
        {
            get { return _certificate; }
            set
            {
                _certificate = value;
                OnPropertyChanged("Certificate");
            }
        }

        public SolidColorBrush CertificateColor
        {
            get { return _certificateColor; }
            set
            {
                _certificateColor = value; 
                OnPropertyChanged("CertificateColor");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// The blue pending state is set first so it shows while the synchronous check runs. The
        /// thread is a background thread, so it does not keep the process alive on exit. On success
        /// the text becomes "Found", otherwise it shows the returned message.
        /// </summary>
        private void CheckCertificate()
        {
            Certificate = "Checking certificate";
            CertificateColor = GetStatusColor(Status.Information);

            new Thread(() =>
            {
                var result = MainViewModel.ZALDETIXConnection.XAdminTestConfigurationLyncCertificateCheck();
                var resultStatus = result.Item1;
                var message = result.Item2;

                Certificate = resultStatus ? "Found" : message;
                CertificateColor = resultStatus ? GetStatusColor(Status.Ok) : GetStatusColor(Status.Error);

            }) { Name = "CheckCertificate", IsBackground = true }.Start();
        }

        /// <summary>
        /// Black is returned only for a value outside the three named levels.
        /// </summary>
        private SolidColorBrush GetStatusColor(Status status)
        {
            switch (status)
            {
                case Status.Error:
                    return Brushes.OrangeRed;
                case Status.Information:
                    return Brushes.DeepSkyBlue;
                case Status.Ok:
                    return Brushes.LimeGreen;
                default:
                    return Brushes.Black;
            }
        }
        
        #endregion

        #region events

        public void StatusViewModel_OnInitialized(object sender, EventArgs e)
        {
            // Until the first MPGW push, the indicator reads Broken in OrangeRed.
            ZALDETIXConnection_OnXAdminUnsolicitedMPGWStatusEvent(MPGWConnectionState.Broken);
        }

        /// <summary>
        /// Broken maps to Error, Closed and Authenticating to Information, and Open to Ok. Any
        /// other value updates the state text but keeps the previous brush.
        /// </summary>
        private void ZALDETIXConnection_OnXAdminUnsolicitedMPGWStatusEvent(MPGWConnectionState state)
        {
            BelverexStatus = state;

            if (BelverexStatus == MPGWConnectionState.Broken)
            {
                 BelverexStatusColor = GetStatusColor(Status.Error);
            }
            if (BelverexStatus == MPGWConnectionState.Closed)
            {
                BelverexStatusColor = GetStatusColor(Status.Information);
            }
            if (BelverexStatus == MPGWConnectionState.Authenticating)
            {
                BelverexStatusColor = GetStatusColor(Status.Information);
            }
            if (BelverexStatus == MPGWConnectionState.Open)
            {
                BelverexStatusColor = GetStatusColor(Status.Ok);
            }

        }

        private void ZALDETIXConnection_OnConnectionStateChanged(ZALDETIXConnectionStateChangedEvent e)
        {
            ConnectionState = e.ConnectionState;

            // A broken connection also marks the certificate as unchecked, and the next
            // authenticated administrator session runs the check again.
            if (ConnectionState == ZALDETIXConnectionState.Broken)
            {
                ConnectionStateColor = GetStatusColor(Status.Error);

                Certificate = "Can't check certificate";
                CertificateColor = GetStatusColor(Status.Error);
            }
            if (ConnectionState == ZALDETIXConnectionState.Closed)
            {
                ConnectionStateColor = GetStatusColor(Status.Information);
            }
            if (ConnectionState == ZALDETIXConnectionState.Connecting)
            {
                ConnectionStateColor = GetStatusColor(Status.Information);
            }
            if (ConnectionState == ZALDETIXConnectionState.Open)
            {
                ConnectionStateColor = GetStatusColor(Status.Ok);
            }
        }

        private void ZALDETIXConnection_OnSessionStateChanged(ZALDETIXSessionStateChangedEvent e)
        {
            // Only an administrator context with passed authentication starts a check. Other
            // session changes and all connection changes do not.
            if (e.SessionContext == ZALDETIXSessionContext.Administrator &&
                e.SessionState == ZALDETIXSessionState.AuthenticationPassed)
            {
                CheckCertificate();
            }
        }
       
        #endregion
    }
}
