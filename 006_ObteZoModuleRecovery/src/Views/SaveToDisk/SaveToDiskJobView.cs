/*
 * Dialog window that creates its own SaveToDiskJobViewModel as DataContext, lets it handle Loaded
 * and sets the logo icon once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ObteZo.Framework;

namespace ObteZo.ModuleRecovery.Views.SaveToDisk
{
    /// <summary>
    /// Interaction logic for SaveToDiskJobView.xaml
    /// </summary>
    public partial class SaveToDiskJobView
    {
        public SaveToDiskJobView()
        {
            InitializeComponent();
            var viewModel = new ViewModel.SaveToDisk.SaveToDiskJobViewModel();
            DataContext = viewModel;
            Loaded += viewModel.OnViewLoaded;
            Loaded += (xiSender, xiEventArgs) =>
                Icon = UI.RetrieveImageSource(UI.kLogoIcon, Icon);
        }

        private void SaveButton_Click(object xiSender, RoutedEventArgs xiEventArgs)
        {
            (DataContext as ViewModel.SaveToDisk.SaveToDiskJobViewModel).Apply();
            // Set only after Apply returns, so an exception from Apply leaves the dialog open.
            DialogResult = true;
        }
    }
}
