/*
 * Owns the single connection and configuration cache that the other view models reach through
 * static fields, and drives start-up. Loading the window subscribes to connection events and
 * starts the connection. When the session asks for authentication information, it authenticates as
 * administrator with login values from the application settings. Once an administrator session
 * passes, it requests the configuration into the cache and starts both continuous update
 * subscriptions. Closing the window stops the connection.
 */
using System;
using System.Configuration;
using System.Windows;
using ValsaVex.Common;
using ValsaVex.Framework;
using ValsaVex.Implementation;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.View;

namespace ValsaVex.ViewModel
{
    public class MainViewModel : BaseViewModel
    {
        public static readonly ZALDETIXConsumer ZALDETIXConnection = new ZALDETIXConsumer();
        public static readonly ConfigurationResponse ConfigurationResponse = new ConfigurationResponse();

        /// <summary>
        /// Used as owner window for dialogs opened by other view models, such as the one opened by
        /// TestOU.
        /// </summary>
        public static MainView ContextView { get; set; }

        public void MainViewModel_OnLoaded(object sender, RoutedEventArgs e)
        {
            ZALDETIXConnection.ConnectionStateChanged += ZALDETIXConnection_OnConnectionStateChanged;
            ZALDETIXConnection.SessionStateChanged += ZALDETIXConnection_OnSessionStateChanged;

            // Subscriptions come before Start, so state events raised while starting reach the
            // handlers.
            ZALDETIXConnection.Start("localhost", 5310, true, 30);
        }

        public void MainViewModel_OnClosed(object sender, EventArgs e)
        {
            ZALDETIXConnection.Stop();
        }

        private void ZALDETIXConnection_OnConnectionStateChanged(ZALDETIXConnectionStateChangedEvent state)
        {
        }

        private void ZALDETIXConnection_OnSessionStateChanged(ZALDETIXSessionStateChangedEvent state)
        {
            if (state.SessionState == ZALDETIXSessionState.AuthenticationInformation)
            {
                ZALDETIXConnection.BeginAuthentication(ZALDETIXSessionContext.Administrator, ApplicationSettings.Title, ConfigurationManager.AppSettings["AdministratorLoginName"], ConfigurationManager.AppSettings["AdministratorLoginWord"], 45);
            }

            // Both context and state must match, so a passed session in another context does not
            // send these requests.
            if (state.SessionContext == ZALDETIXSessionContext.Administrator &&
                state.SessionState == ZALDETIXSessionState.AuthenticationPassed)
            {
                ZALDETIXConnection.XBeginAdminGetConfiguration(GetConfigurationCallback, null);
                ZALDETIXConnection.XBeginAdminContinuousUpdate(ContinuousUpdateRequestFlags.All, null, null);
                ZALDETIXConnection.XBeginAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.All, null, null);
            }
        }

        /// <summary>
        /// Fills only the shared cache; the configuration view copies it into its fields when it
        /// loads. A false success flag is ignored without a message.
        /// </summary>
        private void GetConfigurationCallback(IAsyncResult ar)
        {
            try
            {
                var response = ZALDETIXConnection.XEndAdminGetConfiguration(ar);
                if (response.Item1)
                {
                    var xResponse = response.Item2;
                    ConfigurationResponse.Get(xResponse);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not get the configuration: " + ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
