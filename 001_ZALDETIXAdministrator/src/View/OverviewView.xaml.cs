/*
 * Forwards mouse-downs on the overview grid to the OverviewViewModel that DataContext holds after
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for OverviewView.xaml
	/// </summary>
	public partial class OverviewView
	{
		private readonly OverviewViewModel _viewModel;

		public OverviewView()
		{
			InitializeComponent();
			_viewModel = DataContext as OverviewViewModel;
		}

		private void OverviewView_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			// A sender that isn't a DataGrid gives null, which is still passed to the view model.
			var view = sender as DataGrid;
			if (_viewModel != null) _viewModel.OverviewViewModel_OnMouseDown(view);
		}

	}
}
