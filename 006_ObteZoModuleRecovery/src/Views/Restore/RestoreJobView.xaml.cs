using System;
using System.Windows;
using ObteZo.Framework;

namespace ObteZo.ModuleRecovery.Views.Restore
{
    /// <summary>
    /// Interaction logic for RestoreJobView.xaml
    /// </summary>
    public partial class RestoreJobView : Window
    {
        public RestoreJobView()
        {
            InitializeComponent();
            Loaded += LoadedEventHandler;
            var viewModel = new ViewModel.Restore.RestoreJobViewModel();
            DataContext = viewModel;
            Loaded += viewModel.OnViewLoaded;
            Closing += viewModel.OnViewClosing;
        }

        /// <summary>
        /// Completes the configuration, then closes the dialog with the result the closing handler
        /// reports.
        /// </summary>
        private void RestoreButton_Click(object xiSender, RoutedEventArgs xiEventArgs)
        {
            ((ViewModel.Restore.RestoreJobViewModel)DataContext).CompleteConfigurationCommand.Execute(null);
            DialogResult = true;
        }

        /// <summary>
        /// The close button is disabled once the window is loaded, so the user cannot close the
        /// window that way during a restore.
        /// </summary>
        private void LoadedEventHandler(Object xiSender, EventArgs xiEventArgs)
        {
            UI.DisableCloseButton(this);
            Icon = UI.RetrieveImageSource(UI.kLogoIcon, Icon);
        }
    }
}
