using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
    /// <summary>
    /// Interaction logic for LibraryView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("LibraryView")]
    public partial class LibraryView : UserControl
    {
        public LibraryView()
        {
            InitializeComponent();
            // Filter operations are reset each time the control is loaded. The view is shared, so
            // this also happens on every return to it.
            Loaded += RestoreDefaultFilterOperationsOnLoad;
        }

        private void RestoreDefaultFilterOperationsOnLoad(object xiSender, RoutedEventArgs xiEventArgs)
        {
            DomainHelper.RestoreDefaultFilterOperations(DataGridView);
        }

        /// <summary>
        /// Hands the grid's selection changes to the view model, which keeps the selected source
        /// objects.
        /// </summary>
        private void DataGridView_SelectionChanged(object xiSender, Telerik.Windows.Controls.SelectionChangeEventArgs xiEventArgs)
        {
            ((ViewModel.SourceViewModel.LibraryViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
        }
    }
}
