/*
 * Forwards Loaded to the view model read from DataContext at Initialized, which WPF raises before
 * Loaded.
 */
using System;
using System.Windows;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for ConfigurationView.xaml
	/// </summary>
	public partial class ConfigurationView
	{
		private ConfigurationViewModel _viewModel;

		public ConfigurationView()
		{
			InitializeComponent();
		}

		private void ConfigurationView_OnInitialized(object sender, EventArgs e)
		{
			// Stays null if DataContext is unset or of another type, and Loaded then does nothing.
			_viewModel = DataContext as ConfigurationViewModel;
		}

		private void ConfigurationView_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null) _viewModel.ConfigurationViewModel_OnLoaded(sender, e);
		}
	}
}
