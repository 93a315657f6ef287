/*
 * Sets a member state for a mobile number over the shared connection. Both inputs are stored in a
 * static SetStateModel. Each setter calls ToggleControls, which enables the state picker and the
 * command only while a number is entered and raises CanExecuteChanged. The command starts an
 * asynchronous request. Its callback ends the request and shows an error box when the result is
 * false or the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.Model;

namespace ValsaVex.ViewModel
{
    public class SetStateViewModel : BaseViewModel
    {
        #region fields

        /// <summary>
        /// Static, so every instance of this view model shares the same number and selected state.
        /// </summary>
        private static readonly SetStateModel Model = new SetStateModel();
        private bool _isMemberStateEnabled;
        #endregion

        #region constructors

        public SetStateViewModel()
        {
            // CanSetState starts false, so the command stays disabled until a number is typed.
            SetStateCommand = new RelayCommand(obj => SetState(obj), () => CanSetState);

            UpdateView();
        }
        #endregion

        #region properties

        /// <summary>
        /// Lists every value of the enum for the picker, and builds a new sequence on each read.
        /// </summary>
        public IEnumerable<MPGWUserStatus.UserInformation.MemberState> MemberState
        {
            get
            {
                var type = typeof(MPGWUserStatus.UserInformation.MemberState);
                return Enum.GetValues(type).Cast<MPGWUserStatus.UserInformation.MemberState>();
            }
        }

        public string MobileNumber
        {
            get { return Model.MobileNumber; }
            set
            {
                Model.MobileNumber = value;
                OnPropertyChanged("MobileNumber");
                ToggleControls();
            }
        }

        public MPGWUserStatus.UserInformation.MemberState SelectedMemberState
        {
            get { return Model.SelectedMemberState; }
            set
            {
                Model.SelectedMemberState = value;
                OnPropertyChanged("SelectedMemberState");
                ToggleControls();
            }
        }

        public bool IsMemberStateEnabled
        {
            get { return _isMemberStateEnabled; }
            set
            {
                _isMemberStateEnabled = value;
                OnPropertyChanged("IsMemberStateEnabled");
            }
        }

        public RelayCommand SetStateCommand { get; private set; }
        public bool CanSetState { get; private set; }
        #endregion

        #region private methods

        private void SetState(object obj)
        {
            // The command parameter is ignored; the current MobileNumber and SelectedMemberState
            // are sent.
            MainViewModel.ZALDETIXConnection.XBeginAdminTestConfigurationUserMobileState(MobileNumber, SelectedMemberState, UserMobileStateCallback, null);
        }

        /// <summary>
        /// Item1 is the success flag and Item2 the reason. MobileNumber is read when the callback
        /// runs, so the message shows the field's value at that moment.
        /// </summary>
        private void UserMobileStateCallback(IAsyncResult ar)
        {
            try
            {
                var result = MainViewModel.ZALDETIXConnection.XEndAdminTestConfigurationUserMobileState(ar);
                var resultStatus = result.Item1;
                var message = result.Item2;

                if (!resultStatus)
                {
                    MessageBox.Show("Could not set state for " + MobileNumber + " with reason: " + message, "Set state", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not set state for " + MobileNumber + " with reason: " + ex.Message, "Set state", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ToggleControls()
        {
            IsMemberStateEnabled = !string.IsNullOrEmpty(MobileNumber);
            // Only the number decides, and any selected state, including the enum's default, is
            // accepted. Example: null or "" gives false, while "0123" gives true.
            CanSetState = IsMemberStateEnabled;
            UpdateView();
        }

        private void UpdateView()
        {
            SetStateCommand.RaiseCanExecuteChanged();
        }
        #endregion
    }
}
