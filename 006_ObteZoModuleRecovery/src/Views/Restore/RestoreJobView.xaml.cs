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
