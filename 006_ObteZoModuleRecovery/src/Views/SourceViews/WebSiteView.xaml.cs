using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
    /// <summary>
    /// Interaction logic for WebSiteView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("WebSiteView")]
    public partial class WebSiteView : UserControl
    {
        public WebSiteView()
        {
            InitializeComponent();
            // Filters are reset on each Loaded event, because this shared view can be loaded again
            // with filters left from earlier use.
            Loaded += (xiSender, xiEventArgs) => DomainHelper.RestoreDefaultFilterOperations(DataGridView);

        }

        /// <summary>
        /// Hands the grid's selection changes to the view model, which keeps the selected source
        /// objects.
        /// </summary>
        private void DataGridView_SelectionChanged(object xiSender, Telerik.Windows.Controls.SelectionChangeEventArgs xiEventArgs)
        {
            ((ViewModel.SourceViewModel.WebSiteViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
        }
    }
}
