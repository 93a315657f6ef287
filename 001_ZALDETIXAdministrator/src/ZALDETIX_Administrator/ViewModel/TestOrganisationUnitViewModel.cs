/*
 * Looks up a phone number through the shared connection's Active Directory lookup, together with
 * the OUCollection list, and keeps a running log of the answers in Result. Each message is
 * prepended, so the newest comes first. Clear asks for confirmation before wiping both fields.
 * Both fields live in a static TestOrganisationUnitModel shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.Model;

namespace ValsaVex.ViewModel
{
    public class TestOrganisationUnitViewModel : Framework.BaseViewModel
    {
        #region fields

        private static readonly TestOrganisationUnitModel Model = new TestOrganisationUnitModel();

        #endregion

        #region constructors

        public TestOrganisationUnitViewModel()
        {
            // Nothing in this class sets CanSearch or CanClear to false, so both commands stay
            // enabled.
            SearchCommand = new RelayCommand(obj => Search(obj), () => CanSearch);
            CanSearch = true;

            ClearCommand = new RelayCommand(obj => Clear(obj), () => CanClear);
            CanClear = true;
        }
        #endregion

        #region properties

        /// <summary>
        /// Set from outside the class. Search copies it into an array for each lookup request.
        /// </summary>
        public List<string> OUCollection { get; set; }

        public string PhoneNumber
        {
            get { return Model.PhoneNumber; }
            set
            {
                Model.PhoneNumber = value;
                OnPropertyChanged("PhoneNumber");
            }
        }

        public string Result
        {
            get { return Model.Result; }
            set
            {
                Model.Result = value;
                OnPropertyChanged("Result");
            }
        }

        public RelayCommand SearchCommand { get; private set; }

        public bool CanSearch { get; private set; }

        public RelayCommand ClearCommand { get; private set; }

        public bool CanClear { get; private set; }
        #endregion

        #region private methods

        private void Search(object obj)
        {
            // An empty number writes a prompt into the log and sends no request.
            if (string.IsNullOrEmpty(PhoneNumber))
            {
                ResultNewLine("Please enter a phone number, to search in Active Directory.");
                return;
            }

            // If the session has not passed authentication, the search does nothing and logs
            // nothing.
            if (MainViewModel.ZALDETIXConnection.SessionState == ZALDETIXSessionState.AuthenticationPassed)
            {
                MainViewModel.ZALDETIXConnection.XBeginAdminTestConfigurationActiveDirectoryLookup(PhoneNumber, OUCollection.ToArray(), ActiveDirectoryLookupCallback, null);
            }
        }

        private void Clear(object obj)
        {
            var messageBoxResult = MessageBox.Show("Are you sure you want to clear?", "Clear", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                PhoneNumber = null;
                Result = null;
            }
        }

        private void ActiveDirectoryLookupCallback(IAsyncResult ar)
        {
            // Only Item2 is used, so the message is logged whether the lookup succeeded or not.
            var result = MainViewModel.ZALDETIXConnection.XEndAdminTestConfigurationActiveDirectoryLookup(ar);
            var message = result.Item2;
            ResultNewLine(message);
        }

        /// <summary>
        /// Example: Result "A" and message "B" give "B", the separator line, then "A". A null
        /// Result takes the message alone, but an empty string still gets the separator.
        /// </summary>
        private void ResultNewLine(string message)
        {
            if (Result == null)
            {
                Result = message;
                return;
            }

            Result = message + Environment.NewLine + @"- - - - -" + Environment.NewLine + Result;
        }

        #endregion
    }
}
