using System.Windows;
using ValsaVex.ViewModel;

namespace ValsaVex.View
{
	/// <summary>
	/// Interaction logic for SetStateView.xaml
	/// </summary>
	public partial class SetStateView
	{
		public SetStateView()
		{
			InitializeComponent();
		}
	}
}
