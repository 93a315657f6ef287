/*
 * Edits settings held at the other end of the shared connection, in a form whose properties mostly
 * read and write one static model shared by every instance. When the view loads after
 * authentication, it requests the configuration and stores the reply in the shared
 * MainViewModel.ConfigurationResponse cache. It then copies the cached values into the properties.
 * Apply turns the current property values back into XML elements and sends them over the
 * connection. Button enablement comes from the Can* flags, which UpdateView recalculates from the
 * session state and pushes to the commands after every action and on every session state change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using ValsaVex.Common;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.Model;
using ValsaVex.View;

namespace ValsaVex.ViewModel
{
    public class ConfigurationViewModel : BaseViewModel
    {
        static readonly ConfigurationModel Model = new ConfigurationModel();

        public ConfigurationViewModel()
        {
            // The handler only posts UpdateView to the application dispatcher, so button state
            // follows session changes even when the event is raised off the UI thread.
            MainViewModel.ZALDETIXConnection.SessionStateChanged += ZALDETIXConnection_OnSessionStateChanged;

            OUCollection = new ObservableCollection<string>();
            // These starting values are provisional: UpdateView at the end of the constructor
            // overwrites CanAddOU, CanTestOU and CanApply from the session state, so only
            // CanRemoveOU keeps its start value until a path is selected.
            AddOUCommand = new RelayCommand(AddOU, () => CanAddOU);
            CanAddOU = true;

            RemoveOUCommand = new RelayCommand(RemoveOU, () => CanRemoveOU);
            CanRemoveOU = false;

            TestOUCommand = new RelayCommand(TestOU, () => CanTestOU);
            CanTestOU = false;

            ApplyCommand = new RelayCommand(Apply, () => CanApply);
            CanApply = false;

            // Pushes the initial flags to the commands so bound buttons query their predicates,
            // which read the Can* properties.
            UpdateView();
        }

        #region Command

        /// <summary>
        /// Read by the command predicates; after a change, UpdateView must raise CanExecuteChanged
        /// or bound buttons keep their old enabled state.
        /// </summary>
        public bool CanAddOU { get; private set; }
        public bool CanRemoveOU { get; private set; }
        public bool CanTestOU { get; private set; }
        public bool CanApply { get; private set; }

        #endregion

        #region DataBindingProperties

        public string StatusplanUsername
        {
            get { return Model.StatusplanUsername; }
            set
            {
                Model.StatusplanUsername = value;
                OnPropertyChanged("StatusplanUsername");
            }
        }

        public string StatusplanPassword
        {
            get { return Model.StatusplanPassword; }
            set
            {
                Model.StatusplanPassword = value;
                OnPropertyChanged("StatusplanPassword");
            }
        }
        
        public bool LyncIsEnabled
        {
            get { return Model.LyncIsEnabled; }
            set
            {
                Model.LyncIsEnabled = value;
                OnPropertyChanged("LyncIsEnabled");
            }
        }
        
        public string LyncGruu
        {
            get { return Model.LyncGruu; }
            set
            {
                Model.LyncGruu = value;
                OnPropertyChanged("LyncGruu");
            }
        }

        public string LyncPort
        {
            get { return Model.LyncPort;}
            set
            {
                Model.LyncPort = value;
                OnPropertyChanged("LyncPort");
            }
        }

        /// <summary>
        /// Static backing field, so every instance shares one list; each constructor call replaces
        /// it with an empty collection, and ReadConfiguration replaces it with the loaded units.
        /// </summary>
        private static ObservableCollection<string> _ouCollection;
        public ObservableCollection<string> OUCollection
        {
            get { return _ouCollection; }
            set
            {
                _ouCollection = value;
                OnPropertyChanged("OUCollection");
            }
        }

        /// <summary>
        /// Text of the path being typed; AddOU appends it to OUCollection and then clears it by
        /// assigning null.
        /// </summary>
        public string OUPath
        {
            get { return Model.OrganizationalUnitPath; }
            set
            {
                Model.OrganizationalUnitPath = value;
                OnPropertyChanged("OUPath");
            }
        }

        private string _selectedOUPath;
        public string SelectedOUPath
        {
            get { return _selectedOUPath; }
            set
            {
                _selectedOUPath = value;
                OnPropertyChanged("SelectedOUPath");
                // Any assignment, including null, enables removal; RemoveOU checks for null before
                // removing.
                CanRemoveOU = true;
                UpdateView();
            }
        }

        public string Click2DialHotKey
        {
            get { return Model.Click2DialHotKey; }
            set
            {
                Model.Click2DialHotKey = value;
                OnPropertyChanged("Click2DialHotKey");
            }
        }
        
        public string Click2SMSHotKey
        {
            get { return Model.Click2SMSHotKey; }
            set
            {
                Model.Click2SMSHotKey = value;
                OnPropertyChanged("Click2SMSHotKey");
            }
        }

        public string HelpUrl
        {
            get { return Model.HelpUrl; }
            set
            {
                Model.HelpUrl = value;
                OnPropertyChanged("HelpUrl");
            }
        }

        public RelayCommand AddOUCommand { get; private set; }
        public RelayCommand RemoveOUCommand { get; private set; }
        public RelayCommand TestOUCommand { get; private set; }
        public RelayCommand ApplyCommand { get; private set; }

        #endregion

        #region Method

        /// <summary>
        /// Only a null path is skipped, so empty text and duplicates are appended as typed;
        /// resetting OUPath to null empties the input for the next entry.
        /// </summary>
        private void AddOU(object obj)
        {
            if (OUPath != null)
            {
                OUCollection.Add(OUPath);
            }
            OUPath = null;
            UpdateView();
        }

        private void RemoveOU(object obj)
        {
            if (SelectedOUPath != null)
            {
                // ObservableCollection.Remove drops only the first matching entry, so with "a"
                // listed twice one copy stays.
                OUCollection.Remove(SelectedOUPath);
            }
            // CanRemoveOU is cleared only when nothing is selected; otherwise it stays as the
            // SelectedOUPath setter left it.
            if (SelectedOUPath == null)CanRemoveOU = false;
            UpdateView();
        }

        private void TestOU(object obj)
        {
            // Opens a modal dialog owned by the main window with the current unit list; the flags
            // are refreshed once it closes.
            var testView = new TestOrganisationUnitView(OUCollection)
                {
                    Owner = MainViewModel.ContextView
                };
            testView.ShowDialog();
            UpdateView();
        }

        private void Apply(object obj)
        {
            // The cached connection string is the base, so all its keys other than user id and
            // password go back unchanged, and only those two take the edited values.
            var statusplanSettings = new ConnectionStringBuilder(MainViewModel.ConfigurationResponse.StatusplanConnectionString);
            statusplanSettings["user id"] = StatusplanUsername;
            statusplanSettings["password"] = StatusplanPassword;

            // Yields an element such as <Lync enabled="true" port="1234">gruu</Lync>; a null
            // LyncPort leaves the port attribute off, since SetAttributeValue with null removes
            // the attribute.
            var lync = new XElement("Lync", LyncGruu);
            lync.SetAttributeValue("enabled", LyncIsEnabled);
            lync.SetAttributeValue("port", LyncPort);

            var ad = new XElement("ActiveDirectory");
            // With units "a" and "b" this yields
            // <ActiveDirectory><OU>a</OU><OU>b</OU></ActiveDirectory>; an empty list sends an
            // empty ActiveDirectory element.
            foreach (var oUPath in OUCollection) ad.Add(new XElement("OU", oUPath));

            // AppGatewayPollDelay cannot be edited here; it is sent back with the value from the
            // last configuration read.
            var confList = new List<XElement>
                {
                    new XElement("HelpUrl", HelpUrl),
                    new XElement("Click2DialHotKey", Click2DialHotKey),
                    new XElement("Click2SMSHotKey", Click2SMSHotKey),
                    new XElement("StatusplanSettings", statusplanSettings.ToString()),
                    new XElement("AppGatewayPollDelay", MainViewModel.ConfigurationResponse.AppGatewayPollDelay),
                    lync,
                    ad
                };
            // Returns before the reply arrives; the outcome is reported only by
            // SetConfigurationCallback.
            MainViewModel.ZALDETIXConnection.XBeginAdminSetConfiguration(confList.ToArray(), SetConfigurationCallback, null);
            UpdateView();
        }

        /// <summary>
        /// Runs when the asynchronous set completes. Item1 is the success flag and Item2 is the
        /// reason shown on failure; an exception from the end call is reported the same way, with
        /// its message.
        /// </summary>
        private void SetConfigurationCallback(IAsyncResult ar)
        {
            try
            {
                var response = MainViewModel.ZALDETIXConnection.XEndAdminSetConfiguration(ar);
                if (response.Item1)
                    MessageBox.Show("Configuration was saved.", "Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Configuration was not saved: " + response.Item2, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Configuration was not saved: " + ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the cached configuration into the bound properties, each setter writing the
        /// shared model and raising its change notification. Only the unit list is rebuilt through
        /// the dispatcher, so the bound collection object is replaced on the UI thread rather than
        /// on the thread running the completion callback.
        /// </summary>
        private void ReadConfiguration()
        {
            StatusplanUsername = MainViewModel.ConfigurationResponse.StatusplanSettings.UserId;
            StatusplanPassword = MainViewModel.ConfigurationResponse.StatusplanSettings.Password;

            // A missing enabled value becomes false.
            LyncIsEnabled = MainViewModel.ConfigurationResponse.Lync.IsEnabled ?? false;
            LyncGruu = MainViewModel.ConfigurationResponse.Lync.Gruu;
            LyncPort = MainViewModel.ConfigurationResponse.Lync.Port.ToString();
            HelpUrl = MainViewModel.ConfigurationResponse.HelpUrl;
            Click2DialHotKey = MainViewModel.ConfigurationResponse.Click2DialHotKey;
            Click2SMSHotKey = MainViewModel.ConfigurationResponse.Click2SMSHotKey;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OUCollection = new ObservableCollection<string>(MainViewModel.ConfigurationResponse.ActiveDirectory.OrganizationalUnits);
                    UpdateView();
                }));
        }

        /// <summary>
        /// Add, Test and Apply are enabled exactly when the session state is AuthenticationPassed
        /// and disabled otherwise; Remove depends only on selection.
        /// </summary>
        private void UpdateView()
        {
            if (MainViewModel.ZALDETIXConnection.SessionState == ZALDETIXSessionState.AuthenticationPassed)
                CanApply = CanAddOU = CanTestOU = true;
            else
                CanApply = CanAddOU = CanTestOU = false;

            // Raising CanExecuteChanged on all four commands makes bound controls re-query the
            // predicates that read the flags above.
            AddOUCommand.RaiseCanExecuteChanged();
            RemoveOUCommand.RaiseCanExecuteChanged();
            TestOUCommand.RaiseCanExecuteChanged();
            ApplyCommand.RaiseCanExecuteChanged();
        }

        public void ConfigurationViewModel_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Before authentication nothing is requested, so the form keeps whatever values the
            // shared model already holds.
            if (MainViewModel.ZALDETIXConnection.SessionState != ZALDETIXSessionState.AuthenticationPassed) return;
            MainViewModel.ZALDETIXConnection.XBeginAdminGetConfiguration(GetConfigurationCallback, null);
        }

        private void ZALDETIXConnection_OnSessionStateChanged(ZALDETIXSessionStateChangedEvent obj)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(UpdateView));
        }

        /// <summary>
        /// On success the reply is parsed into the shared cache and then copied into the fields. A
        /// false success flag leaves both untouched and shows no message, while an exception is
        /// shown with its text.
        /// </summary>
        private void GetConfigurationCallback(IAsyncResult ar)
        {
            try
            {
                var response = MainViewModel.ZALDETIXConnection.XEndAdminGetConfiguration(ar);
                if (response.Item1)
                {
                    var xResponse = response.Item2;
                    MainViewModel.ConfigurationResponse.Get(xResponse);
                    ReadConfiguration();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not get the configuration: " + ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

    }
}
