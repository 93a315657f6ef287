/*
 * Keeps a test panel in step with a ZALDETIX connection. It mirrors the users reported by
 * unsolicited user status events into UserCollection, and enables the SMS, call and set-state
 * commands from the session state, the last MPGW connection state and the current selection.
 * Connection events are passed to the UI dispatcher before they touch the collection or the flags.
 * ToggleControls recomputes the Can* flags and UpdateView makes the RelayCommands query them
 * again. SMS sending and state setting start asynchronous connection calls, and their callbacks
 * report the outcome in message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ValsaVex.Common;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using UserInformation = ValsaVex.Implementation.ZALDETIXConsumer.MPGWUserStatus.UserInformation;
using MemberState = ValsaVex.Implementation.ZALDETIXConsumer.MPGWUserStatus.UserInformation.MemberState;
using ValsaVex.Model;
using ValsaVex.View;

namespace ValsaVex.ViewModel
{
	public class TestViewModel : BaseViewModel
	{
		public TestViewModel()
		{
			MainViewModel.ZALDETIXConnection.XAdminUnsolicitedUserStatusEvent += ZALDETIXConnection_OnXAdminUnsolicitedUserStatusEvent;
			MainViewModel.ZALDETIXConnection.SessionStateChanged += ZALDETIXConnection_OnSessionStateChanged;
			MainViewModel.ZALDETIXConnection.XAdminUnsolicitedMPGWStatusEvent += ZALDETIXConnection_OnXAdminUnsolicitedMPGWStatusEvent;

			UserCollection = new ObservableCollection<UserStatus>();
			SendSMSCommand = new RelayCommand(SendSMS, () => CanSendSMS);
			MakeCallCommand = new RelayCommand(MakeCall, () => CanMakeCall);
			SetStateCommand = new RelayCommand(SetState, () => CanSetState);

			// All Can* flags start false, so this call only makes the buttons pick up their
			// initial disabled state. It must follow the command construction above, or it would
			// dereference null commands.
			UpdateView();
		}

		public ObservableCollection<UserStatus> UserCollection { get; private set; }

		public UserStatus SelectedUser
		{
			get { return _selectedUser; }
			set
			{
				_selectedUser = value;
				OnPropertyChanged("SelectedUser");
				// Recomputing here lets the command flags and SelectedMemberState follow the newly
				// selected user, or clears them when the selection becomes null.
				ToggleControls();
			}
		}

		public RelayCommand SendSMSCommand { get; private set; }

		public bool CanSendSMS { get; private set; }

		public RelayCommand MakeCallCommand { get; private set; }

		public bool CanMakeCall { get; private set; }

		/// <summary>
		/// Yields every value of the MemberState enum as the choices for SelectedMemberState.
		/// </summary>
		public System.Collections.Generic.IEnumerable<MemberState> MemberState
		{
			get
			{
				Type type = typeof(MemberState);
				return Enum.GetValues(type).Cast<MemberState>();
			}
		}

		public MemberState SelectedMemberState
		{
			get { return _selectedMemberState; }
			set
			{
				_selectedMemberState = value;
				OnPropertyChanged("SelectedMemberState");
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

		private void SendSMS(object obj)
		{
			if (SelectedUser != null)
			{
				// The selected user's number is passed as both the first and the second argument,
				// and SendSMSCallback reports the result.
				string message = "Test SMS from " + ApplicationSettings.Title + " " + ApplicationSettings.Version;
				MainViewModel.ZALDETIXConnection.BeginSendSMS(SelectedUser.Number, SelectedUser.Number, message,
				                                         SendSMSCallback, null);
			}
		}

		private void MakeCall(object obj)
		{
			MakeCallView makeCallView = new MakeCallView(SelectedUser) { Owner = MainViewModel.ContextView };
			makeCallView.ShowDialog();
		}

		private void SetState(object obj)
		{
			
			// While MPGW is not open, only the SetStateView dialog is shown and no request is
			// sent. ToggleControls keeps CanSetState true in that case, which is what makes this
			// branch reachable.
			if (_mpgwConnectionState != MPGWConnectionState.Open)
			{
				SetStateView setStateView = new SetStateView { Owner = MainViewModel.ContextView };
                setStateView.ShowDialog();
			      return;
			}
			MainViewModel.ZALDETIXConnection.XBeginAdminTestConfigurationUserMobileState(SelectedUser.Number,
			                                                                        SelectedMemberState,
			                                                                        UserMobileStatecallback, null);
		}

		private void UserMobileStatecallback(IAsyncResult ar)
		{
			try
			{
				var setStateResult = MainViewModel.ZALDETIXConnection.XEndAdminTestConfigurationUserMobileState(ar);

				// Item1 is the success flag and Item2 the reason text. A successful result shows
				// nothing, and an exception from the End call is reported through its message
				// instead.
				bool success = setStateResult.Item1;
				string reason = setStateResult.Item2;

				if (success == false)
				{
					MessageBox.Show("Could not set state for " + SelectedUser.Number+" with reason: "+reason, "Set state", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Could not set state for " + SelectedUser.Number+" with reason: "+ex.Message, "Set state", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The checks run in priority order. Without authentication everything is disabled. With
		/// MPGW not open, only set state is enabled. Otherwise all four flags follow whether a user
		/// is selected.
		/// </summary>
		private void ToggleControls()
		{
			if (MainViewModel.ZALDETIXConnection.SessionState != ZALDETIXSessionState.AuthenticationPassed)
			{
				CanSendSMS = CanMakeCall = IsMemberStateEnabled = CanSetState = false;
				UpdateView();
				return;
			}

			if (_mpgwConnectionState != MPGWConnectionState.Open)
			{
				CanSendSMS = CanMakeCall = IsMemberStateEnabled = false;
				CanSetState = true;
				UpdateView();
				return;
			}

			if (SelectedUser != null)
			{
				CanSendSMS = CanMakeCall = IsMemberStateEnabled = CanSetState = true;
				// Preloads the selector with the user's current state, so a set-state request
				// starts from that value.
				SelectedMemberState = SelectedUser.State;
			}
			else
			{
				CanSendSMS = CanMakeCall = IsMemberStateEnabled = CanSetState = false;
			}
			UpdateView();
		}

		private void UpdateView()
		{
			// The RelayCommand predicates read the Can* properties, which raise no
			// PropertyChanged. This call is therefore how the buttons learn the new values.
			SendSMSCommand.RaiseCanExecuteChanged();
			MakeCallCommand.RaiseCanExecuteChanged();
			SetStateCommand.RaiseCanExecuteChanged();
		}

		private void SendSMSCallback(IAsyncResult ar)
		{
			try
			{
				var transactionId = MainViewModel.ZALDETIXConnection.EndSendSMS(ar);

				// A transaction id of -1 means the SMS was not sent.
				if (transactionId != -1)
				{
					// The message box is queued on the dispatcher because the callback may run off
					// the UI thread.
					Application.Current.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("The SMS was sent.", "Send SMS", MessageBoxButton.OK, MessageBoxImage.Information)));
				}
				else
				{
					Application.Current.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("The SMS was not sent.", "Send SMS", MessageBoxButton.OK, MessageBoxImage.Error)));
				}
			}
			catch (Exception ex)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("The SMS was not sent. " + ex.Message, "Send SMS", MessageBoxButton.OK, MessageBoxImage.Error)));
			}
		}

		#region Context


		public void TestViewModel_OnInitialized(object sender, EventArgs e)
		{
		}

		public void TestViewModel_OnLoaded(object sender, RoutedEventArgs e)
		{
		}

		public void TestViewModel_OnMouseDown(System.Windows.Controls.DataGrid dataGrid)
		{
			// Clicking outside the rows clears the grid selection. The null check lets this
			// handler be called without a grid.
			if (dataGrid == null) return;
			dataGrid.UnselectAll();
		}
		#endregion

		#region Private Method(s)

		private void ZALDETIXConnection_OnXAdminUnsolicitedUserStatusEvent(MPGWUserStatus userStatus)
		{
			// UserCollection is an ObservableCollection bound to the UI, so all changes are made
			// on the dispatcher thread.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					// Users are matched by Number. All three lists are built before any change, so
					// removals and additions cannot skew the comparisons. For example, with
					// collection {A,B} and report {B,C}: A is removed, C is added and B is
					// updated.
					var newUserInformations = userStatus.Users.Where(u => UserCollection.Any(c => c.Number == u.Number) == false).ToList();

					var updateList = userStatus.Users.Where(u => UserCollection.Any(c => c.Number == u.Number)).Select(
						u => new {u, userInCollection = UserCollection.First(c => c.Number == u.Number)}).Select(
						c => new {UserUpdate = c.u, c.userInCollection}).ToList();

					var deletedUsers = UserCollection.Where(u => userStatus.Users.Any(c => c.Number == u.Number) == false).ToList();

					foreach (UserStatus user in deletedUsers)
					{
						UserCollection.Remove(user);
					}

					foreach (UserInformation user in newUserInformations)
					{
						UserCollection.Add(new UserStatus(user));
					}

					foreach (var userStatusUpdate in updateList)
					{

						// Existing UserStatus objects are kept and refreshed in place.
						// AllPropertyHasChanged then tells the bindings to reread every property.
						userStatusUpdate.userInCollection.MPGWUserStatus = userStatusUpdate.UserUpdate;
						userStatusUpdate.userInCollection.AllPropertyHasChanged();
					}
				}));
		}

		private void ZALDETIXConnection_OnSessionStateChanged(ZALDETIXSessionStateChangedEvent e)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(ToggleControls));
		}

		private void ZALDETIXConnection_OnXAdminUnsolicitedMPGWStatusEvent(MPGWConnectionState state)
		{
			// The state is stored at once on the event's thread. ToggleControls reads it later on
			// the dispatcher to decide which commands are enabled.
			_mpgwConnectionState = state;
			Application.Current.Dispatcher.BeginInvoke(new Action(ToggleControls));
		}

		#endregion

		private bool _isMemberStateEnabled;
		private UserStatus _selectedUser;
		private MemberState _selectedMemberState;
		private MPGWConnectionState _mpgwConnectionState;
	}
}
