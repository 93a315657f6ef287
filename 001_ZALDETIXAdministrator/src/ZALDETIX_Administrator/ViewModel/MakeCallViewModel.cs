/*
 * Places a phone call from the selected user's number to a typed number through the shared
 * connection and reports the outcome in a message box. Both inputs live in a static model shared
 * by all instances. The call button is enabled only while the typed number is non-empty.
 */
using System;
using System.Windows;
using ValsaVex.Common;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.Model;

namespace ValsaVex.ViewModel
{
    public class MakeCallViewModel : BaseViewModel
    {
        static readonly MakeCallModel Model = new MakeCallModel();

        public MakeCallViewModel()
        {
            // CanMakeCall starts false, so the button is disabled until a number is typed.
            MakeCallCommand = new RelayCommand(MakeCall, () => CanMakeCall);

            UpdateView();
        }

        #region DataBindingProperties

        public UserStatus SelectedUser
        {
            get { return Model.SelectedUser; }
            set
            {
                Model.SelectedUser = value;
                OnPropertyChanged("SelectedUser");
            }
        }

        public string CalledNumber
        {
            get { return Model.CalledNumber; }
            set
            {
                Model.CalledNumber = value;
                OnPropertyChanged("CalledNumber");

                // For example, null or "" disables the call and "123" enables it; UpdateView then
                // tells the button to re-query.
                CanMakeCall = !String.IsNullOrEmpty(CalledNumber);
                UpdateView();
            }
        }

        public RelayCommand MakeCallCommand { get; private set; }
        public bool CanMakeCall { get; private set; }

        #endregion

        #region Method

        private void MakeCall(object obj)
        {
            // The button does not depend on a selected user, so with none selected the click
            // returns silently.
            if (SelectedUser == null) return;
            MainViewModel.ZALDETIXConnection.BeginMakeCall(SelectedUser.Number, CalledNumber, MakeCallCallback, null);
        }

        private void MakeCallCallback(IAsyncResult ar)
        {
            try
            {
                // True means the call was started; false and any exception from the end call both
                // show an error, the latter with its message.
                var result = MainViewModel.ZALDETIXConnection.EndMakeCall(ar);
                if (result)
                    MessageBox.Show("The phone is calling. Please stand by...",
                                    "Make call", MessageBoxButton.OK, MessageBoxImage.Information);
                else MessageBox.Show("Something bad happened. The phone will not call.",
                                    "Make call", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Something bad happened. The phone will not call. " + ex.Message,
                                "Make call", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateView()
        {
            MakeCallCommand.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
