/*
 * Builds the call dialog and can preselect the user in its view model.
 */
using ValsaVex.ViewModel;
using ValsaVex.Model;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for MakeCallView.xaml
	/// </summary>
	public partial class MakeCallView
	{
		/// <summary>
		/// Static, so each construction overwrites it; this() runs first, so the overload sets its
		/// own model.
		/// </summary>
		private static MakeCallViewModel _viewModel;

		public MakeCallView()
		{
			InitializeComponent();
			_viewModel = DataContext as MakeCallViewModel;
		}

		public MakeCallView(UserStatus user) : this()
		{
			if (_viewModel == null) return;
			_viewModel.SelectedUser = user;
		}
	}
}
