namespace ObteZo.CommonControls.DatabaseWizard.Views {
    
    
    /// <summary>
    /// ServerConnectionView
    /// </summary>
    public partial class ServerConnectionView : System.Windows.Controls.UserControl {
        
        public ServerConnectionView() {
            InitializeComponent();
            this.DataContext = ObteZo.CommonControls.DatabaseWizard.ViewModels.ServerConnectionViewModel.Current;
            // Every visit of the step resets the test result and the password, and searches
            // for instances while the list is empty.
            this.Loaded += (xiSender, xiEventArgs) => ObteZo.CommonControls.DatabaseWizard.ViewModels.ServerConnectionViewModel.Current.OnViewLoaded();
        }
        
        private void OnPasswordChanged(object xiSender, System.Windows.RoutedEventArgs xiEventArgs) {
            ObteZo.CommonControls.DatabaseWizard.ViewModels.ServerConnectionViewModel.Current.OnPasswordChanged(xiSender, xiEventArgs);
        }
        
        /// <summary>
        /// Another instance type searches again; the first selection, made by the binding, does not.
        /// </summary>
        private void OnInstanceTypeChanged(object xiSender, System.Windows.Controls.SelectionChangedEventArgs xiEventArgs) {
            if (xiEventArgs.RemovedItems.Count > 0) {
                ObteZo.CommonControls.DatabaseWizard.ViewModels.ServerConnectionViewModel.Current.GetSqlInstances();
            }
        }
    }
}
