/*
 * Reads its StatusViewModel from DataContext when initialized and forwards that Initialized event.
 * If DataContext holds something else, nothing happens.
 */
using System;
using System.Windows.Controls;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for StatusView.xaml
	/// </summary>
	public partial class StatusView
	{
		private StatusViewModel _viewModel;

		public StatusView()
		{
			InitializeComponent();
		}

		private void StatusView_OnInitialized(object sender, EventArgs e)
		{
			_viewModel = DataContext as StatusViewModel;
			if (_viewModel != null) _viewModel.StatusViewModel_OnInitialized(sender, e);
		}
	}
}
