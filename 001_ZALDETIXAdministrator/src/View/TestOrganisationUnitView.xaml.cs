/*
 * Hands the given organisation unit names to the view model as a new list.
 */
using System.Collections.Generic;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for TestOrganisationUnitView.xaml
	/// </summary>
	public partial class TestOrganisationUnitView
	{
		private readonly TestOrganisationUnitViewModel _viewModel;

		public TestOrganisationUnitView(IEnumerable<string> ouCollection)
		{
			InitializeComponent();
			_viewModel = DataContext as TestOrganisationUnitViewModel;
			// The copy detaches the list from the caller's sequence. When a view model exists, a
			// null sequence throws here.
			if (_viewModel != null) _viewModel.OUCollection = new List<string>(ouCollection);
		}
	}
}
