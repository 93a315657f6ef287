/*
 * Links the main window to its MainViewModel, forwarding Loaded and Closed, and stores itself in
 * the static MainViewModel.ContextView.
 */
using System;
using System.Windows;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView
	{
		private readonly MainViewModel _viewModel;

		public MainView()
		{
			InitializeComponent();
			// Read once, right after InitializeComponent; because the field is readonly, a later
			// DataContext change isn't seen.
			_viewModel = DataContext as MainViewModel;

			MainViewModel.ContextView = this;
		}

		private void MainView_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null) _viewModel.MainViewModel_OnLoaded(sender, e);
		}

		private void MainView_OnClosed(object sender, EventArgs e)
		{
			if(_viewModel != null) _viewModel.MainViewModel_OnClosed(sender, e);
		}
	}
}
