/*
 * View of the wizard's files step, which AttachDatabase opens when no database is attached: it
 * builds its XAML, then binds to FilesSelectionViewModel.Current.
 */
using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.ViewModels;

namespace ObteZo.CommonControls.DatabaseWizard.Views
{
    /// <summary>
    /// Interaction logic for FilesSelectionView.xaml
    /// </summary>
    public partial class FilesSelectionView : UserControl
    {
        public FilesSelectionView()
        {
            InitializeComponent();
            DataContext = FilesSelectionViewModel.Current;
        }
    }
}
