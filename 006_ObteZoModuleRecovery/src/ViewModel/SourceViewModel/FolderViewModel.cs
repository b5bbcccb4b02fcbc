/*
 * Source view model for list items shown in folder mode. It sets the folder flag at construction
 * and, after the base drill-down into a parent, navigates to the /FolderView view.
 */
using ObteZo.ClientInfrastructure.Behaviour;
using ObteZo.ModuleRecovery.ViewModel.Shim;
using ObteZo.SharePoint.Contract.Data;

namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    public class FolderViewModel : ViewModelBaseShim<ListItem>
    {
        public FolderViewModel()
        {
            IsFolderView = true;
        }
        protected override void ExecuteDrillDownCommand(SharePointObject xiParent)
        {
            base.ExecuteDrillDownCommand(xiParent);
            ShowViewByUrlCommand.Execute("/FolderView");
        }
    }
}
