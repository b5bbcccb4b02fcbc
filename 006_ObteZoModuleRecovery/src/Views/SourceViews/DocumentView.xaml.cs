/*
 * Code-behind for the shared, MEF-exported document grid view. It restores the grid's default
 * filter operations whenever it loads, opens the search popup from a toggle button, and forwards
 * selection changes and search-box focus events to its DocumentViewModel data context.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObteZo.ModuleRecovery.Helpers;

namespace ObteZo.ModuleRecovery.Views.SourceViews
{
    /// <summary>
    /// Interaction logic for DocumentView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("DocumentView")]
    public partial class DocumentView : UserControl
    {
        public DocumentView()
        {
            InitializeComponent();
            // Hooked to Loaded so the grid defaults are reapplied each time the view is loaded,
            // not only once.
            Loaded += RestoreDefaultFilterOperationsOnLoad;
        }

        private void Button_Click(object xiSender, RoutedEventArgs xiEventArgs)
        {
            ToggleButton button = xiSender as ToggleButton;

            if (button != null)
            {
                // The popup stays open only while the toggle is checked; unchecked or
                // indeterminate closes it, and senders other than a ToggleButton are ignored.
                SearchByPopup.IsOpen = button.IsChecked == true;
            }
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
            ((ViewModel.SourceViewModel.DocumentViewModel)DataContext).OnSelectedObjectsChanged(xiSender, xiEventArgs);
        }

        /// <summary>
        /// Search-box focus changes go to the view model; the cast expects the data context to be a
        /// DocumentViewModel.
        /// </summary>
        private void SearchBox_GotFocus(object xiSender, RoutedEventArgs xiEventArgs)
        {
            ((ViewModel.SourceViewModel.DocumentViewModel)DataContext).OnTextBoxGotFocus(xiSender, xiEventArgs);
        }

        private void SearchBox_LostFocus(object xiSender, RoutedEventArgs xiEventArgs)
        {
            ((ViewModel.SourceViewModel.DocumentViewModel)DataContext).OnTextBoxLostFocus(xiSender, xiEventArgs);
        }
    }
}
