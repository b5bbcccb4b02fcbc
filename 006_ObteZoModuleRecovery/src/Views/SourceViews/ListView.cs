using Telerik.Windows.Controls;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
	/// <summary>
	/// Interaction logic for ListView.xaml
	/// </summary>
	[Export("ListView"), PartCreationPolicy(CreationPolicy.Shared)]
	public partial class ListView
	{
		/// <summary>
		/// Filter operators are reset on Loaded rather than here, because the grid columns only
		/// exist after the template has been applied.
		/// </summary>
		public ListView()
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
			((ViewModel.SourceViewModel.ListViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
		}
	}
}
