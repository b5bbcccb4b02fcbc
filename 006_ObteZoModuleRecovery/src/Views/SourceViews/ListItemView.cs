using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
	/// <summary>
	/// Interaction logic for ListItemView.xaml
	/// </summary>
	[Export("ListItemView"), PartCreationPolicy(CreationPolicy.Shared)]
	public partial class ListItemView
	{
		/// <summary>
		/// Filter operators are reset on Loaded, when the grid's columns are in place.
		/// </summary>
		public ListItemView()
		{
			InitializeComponent();
			Loaded += (xiSender, xiEventArgs) => DomainHelper.RestoreDefaultFilterOperations(DataGridView);
		}

		/// <summary>
		/// Hands the grid's selection changes to the view model, which keeps the selected source
		/// objects.
		/// </summary>
		private void DataGridView_SelectionChanged(object xiSender, Telerik.Windows.Controls.SelectionChangeEventArgs xiEventArgs)
		{
			((ViewModel.SourceViewModel.ListItemViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
		}
	}
}
