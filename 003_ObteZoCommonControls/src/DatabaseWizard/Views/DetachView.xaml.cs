/*
 * Binds each new detach step view to DetachViewModel.Current after building its XAML content.
 */
namespace ObteZo.CommonControls.DatabaseWizard.Views {
    public partial class DetachView : System.Windows.Controls.UserControl {
        public DetachView() {
            InitializeComponent();
            this.DataContext = ObteZo.CommonControls.DatabaseWizard.ViewModels.DetachViewModel.Current;
        }
    }
}
