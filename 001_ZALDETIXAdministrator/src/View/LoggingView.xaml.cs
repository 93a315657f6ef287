/*
 * Forwards Initialized and mouse-down events to the LoggingViewModel read from DataContext at
 * Initialized. Mouse-downs before that, or with no such model, are dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for LoggingView.xaml
	/// </summary>
	public partial class LoggingView
	{
		private LoggingViewModel _viewModel;

		public LoggingView()
		{
			InitializeComponent();
		}

		private void LoggingView_OnInitialized(object sender, EventArgs e)
		{
			_viewModel = DataContext as LoggingViewModel;
			if (_viewModel != null) _viewModel.LoggingViewModel_OnInitialized(sender, e);
		}

		private void LoggingView_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			// This is null when the sender isn't a DataGrid, and that null is still passed to the
			// view model.
			var view = sender as DataGrid;
			if (_viewModel != null) _viewModel.LoggingViewModel_OnMouseDown(view);
		}
	}
}
