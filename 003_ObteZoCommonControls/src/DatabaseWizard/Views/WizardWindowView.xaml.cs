using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.ViewModels;
using ObteZo.CommonControls.Resources;
using ObteZo.Framework;

namespace ObteZo.CommonControls.DatabaseWizard.Views
{
    /// <summary>
    /// Interaction logic for WizardWindowView.xaml
    /// </summary>
    public partial class WizardWindowView : Window
    {
        #region Construction

        /// <summary>
        /// Default constructor
        /// </summary>
        public WizardWindowView()
        {
            InitializeComponent();
            // The icon is set once the window has loaded; the current Icon is passed along.
            Loaded += ( xiSender, xiEventArgs ) => { Icon = UI.RetrieveImageSource( UI.kLogoIcon, Icon ); };
            // The view model is a singleton, so each new window rebinds it and registers itself as
            // its WizardWindow.
            DataContext = WizardWindowViewModel.Current;
            (DataContext as WizardWindowViewModel).WizardWindow = this;
        }

        #endregion

        #region Events

        /// <summary>
        /// Closing event handler
        /// </summary>
        /// <param name="xiSender">The source of the event.</param>
        /// <param name="xiEventArgs">The event data.</param>
        private void Window_Closing( object xiSender, CancelEventArgs xiEventArgs )
        {
            // Closing is vetoed whenever the current step reports CanClose false. This holds for
            // the title-bar button and for Close calls alike.
            if (WizardWindowViewModel.Current.CurrentViewModel.CanClose == false)
            {
                xiEventArgs.Cancel = true;
            }
        }

        #endregion
    }
}
