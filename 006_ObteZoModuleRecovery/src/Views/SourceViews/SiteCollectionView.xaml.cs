using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
    /// <summary>
    /// Interaction logic for SiteCollectionView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("SiteCollectionView")]
    public partial class SiteCollectionView : UserControl
    {
        public SiteCollectionView()
        {
            InitializeComponent();
            // Filter operations are reset each time the control is loaded, and because the view is
            // shared, every time it is shown again.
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
            ((ViewModel.SourceViewModel.SiteCollectionViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
        }
    }
}
