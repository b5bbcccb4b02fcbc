using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.ViewModels;

namespace ObteZo.CommonControls.DatabaseWizard.Views
{
    /// <summary>
    /// Interaction logic for ProgressView.xaml
    /// </summary>
    public partial class ProgressView : UserControl
    {
        public ProgressView()
        {
            InitializeComponent();
            DataContext = ProgressViewModel.Current;
            // The attach or detach starts once the step is on show, on the UI thread that
            // OnViewLoaded must run on.
            Loaded += (xiSender, xiEventArgs) => ProgressViewModel.Current.OnViewLoaded();
        }
    }
}
