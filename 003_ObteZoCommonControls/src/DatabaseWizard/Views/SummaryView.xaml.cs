/*
 * View of the wizard's last step; it binds to SummaryViewModel.Current, whose properties read the
 * model, so each new view shows the latest outcome.
 */
namespace ObteZo.CommonControls.DatabaseWizard.Views {
    
    
    /// <summary>
    /// SummaryView
    /// </summary>
    public partial class SummaryView : System.Windows.Controls.UserControl {
        
        public SummaryView() {
            InitializeComponent();
            this.DataContext = ObteZo.CommonControls.DatabaseWizard.ViewModels.SummaryViewModel.Current;
        }
    }
}
