/*
 * Code-behind for a folder grid view that is exported to composition as one shared instance named
 * FolderView. Once loaded, it restores the grid's default filter operations, and it forwards grid
 * selection changes to the FolderViewModel set as its data context.
 */
#region --- Using Directives ---
using System.ComponentModel.Composition;
using System.Windows.Controls;
using ObteZo.ModuleRecovery.Helpers;
#endregion

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
    [Export("FolderView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class FolderView : UserControl
    {
        public FolderView()
        {
            InitializeComponent();
            // Runs on every Loaded rather than once, since a shared control can load again after
            // being re-added to the visual tree.
            Loaded += (xiSender, xiEventArgs) => DomainHelper.RestoreDefaultFilterOperations(DataGridView);
        }

        /// <summary>
        /// Hands the grid's selection changes to the view model, which keeps the selected source
        /// objects.
        /// </summary>
        private void DataGridView_SelectionChanged(object xiSender, Telerik.Windows.Controls.SelectionChangeEventArgs xiEventArgs)
        {
            ((ViewModel.SourceViewModel.FolderViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
        }
    }
}
