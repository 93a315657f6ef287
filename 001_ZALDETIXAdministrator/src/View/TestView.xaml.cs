/*
 * Forwards Initialized, Loaded and mouse-down events to the TestViewModel read from DataContext at
 * Initialized. WPF raises Initialized before Loaded, so Loaded sees that model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for TestView.xaml
	/// </summary>
	public partial class TestView
	{
		private TestViewModel _viewModel;

		public TestView()
		{
			InitializeComponent();
		}

		private void TestView_OnInitialized(object sender, EventArgs e)
		{
			// Null unless DataContext is a TestViewModel, and the handlers then do nothing.
			_viewModel = DataContext as TestViewModel;
			if (_viewModel != null) _viewModel.TestViewModel_OnInitialized(sender, e);
		}

		private void TestView_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null) _viewModel.TestViewModel_OnLoaded(sender, e);
		}

		private void TestView_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Null for senders that aren't a DataGrid, yet still passed on.
			var view = sender as DataGrid;
			if (_viewModel != null) _viewModel.TestViewModel_OnMouseDown(view);
		}

	}
}
