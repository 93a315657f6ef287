/*
 * Mirrors pushed user and client status from the shared connection on MainViewModel into two
 * observable collections for the view. User pushes are merged by Number into UserCollection. Each
 * client push rebuilds ClientCollection, filtered to the selected user's Number when a user is
 * selected. Changing SelectedUser asks the connection for continuous client status updates, so the
 * filtered list is rebuilt when the next client push arrives. Both handlers post their work to the
 * application dispatcher, so the collections change on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using ValsaVex.Model;

namespace ValsaVex.ViewModel
{
    public class OverviewViewModel : Framework.BaseViewModel
    {
        #region fields
        private UserStatus _selectedUser;
        private ZALDETIXClientStatus.ClientInformation _selectedClient;

        #endregion

        #region constructors

        public OverviewViewModel()
        {
            UserCollection = new ObservableCollection<UserStatus>();
            ClientCollection = new ObservableCollection<ZALDETIXClientStatus.ClientInformation>();

            // The connection is reached through the MainViewModel type, so every instance
            // subscribes to the same shared object.
            MainViewModel.ZALDETIXConnection.XAdminUnsolicitedUserStatusEvent += ZALDETIXConnection_OnXAdminUnsolicitedUserStatusEvent;
            MainViewModel.ZALDETIXConnection.XAdminUnsolicitedClientStatusEvent += ZALDETIXConnection_OnXAdminUnsolicitedClientStatusEvent;
        }

        #endregion

        #region properties

        public ObservableCollection<UserStatus> UserCollection { get; private set; }
        public ObservableCollection<ZALDETIXClientStatus.ClientInformation> ClientCollection { get; private set; }
        public UserStatus SelectedUser
        {
            get { return _selectedUser; }
            set
            {
                _selectedUser = value;
                OnPropertyChanged("SelectedUser");
                // The client list is not filtered here. It is refreshed when the requested client
                // status push arrives, and a null selection then shows every client.
                UpdateClients();
            }
        }

        public ZALDETIXClientStatus.ClientInformation SelectedClient
        {
            get { return _selectedClient; }
            set
            {
                _selectedClient = value;
                OnPropertyChanged("SelectedClient");
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// The null-conditional call makes a missing grid a no-op.
        /// </summary>
        public void OverviewViewModel_OnMouseDown(DataGrid dataGrid)
        {
            dataGrid?.UnselectAll();
        }

        #endregion

        #region events

        private void ZALDETIXConnection_OnXAdminUnsolicitedUserStatusEvent(MPGWUserStatus userStatus)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Users are matched only by Number. Example: the collection holds 1 and 2 and the
                // push holds 2 and 3, so 3 is new, 2 is updated and 1 is deleted. Each set is
                // materialised with ToList before any change, so removing from UserCollection does
                // not disturb the enumeration.
                var newUserInformations = userStatus.Users.Where(u => !UserCollection.Any(c => c.Number == u.Number)).ToList();
                var updatedUserInformations = userStatus.Users.Where(u => UserCollection.Any(c => c.Number == u.Number))
                    .Select(u => new { u, userInCollection = UserCollection.First(c => c.Number == u.Number) })
                    .Select(c => new { UserUpdate = c.u, UserInCollection = c.userInCollection }).ToList();
                var deletedUsers = UserCollection.Where(u => !userStatus.Users.Any(c => c.Number == u.Number)).ToList();

                foreach (var deleteUser in deletedUsers)
                {
                    UserCollection.Remove(deleteUser);
                }

                foreach (var user in newUserInformations)
                {
                    UserCollection.Add(new UserStatus(user));
                }

                foreach (var userStatusUpdate in updatedUserInformations)
                {
                    // The existing UserStatus object is kept and refreshed in place, so a bound
                    // row and a SelectedUser reference to it stay valid. AllPropertyHasChanged
                    // makes bindings re-read every property.
                    userStatusUpdate.UserInCollection.MPGWUserStatus = userStatusUpdate.UserUpdate;
                    userStatusUpdate.UserInCollection.AllPropertyHasChanged();
                }

            }));
        }

        private void ZALDETIXConnection_OnXAdminUnsolicitedClientStatusEvent(ZALDETIXClientStatus clientStatus)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clients are matched to the selected user by the same Number used for users.
                ClientCollection.Clear();

                if (SelectedUser != null)
                {
                    foreach (var client in clientStatus.Clients.Where(client => SelectedUser.Number == client.Number))
                    {
                        ClientCollection.Add(client);
                    }
                }
                else
                {
                    foreach (var client in clientStatus.Clients)
                    {
                        ClientCollection.Add(client);
                    }
                }
            }));
        }

        #endregion

        #region private methods

        private void UpdateClients()
        {
            // Without passed authentication nothing is requested, and the client list keeps its
            // last contents. No callback or state is passed, so the result arrives only through
            // the client status event.
            if (MainViewModel.ZALDETIXConnection.SessionState == ZALDETIXSessionState.AuthenticationPassed)
            {
                MainViewModel.ZALDETIXConnection.XBeginAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.ClientStatus, null, null);
            }
        }

        #endregion

    }
}
