/*
 * Drilling into a list runs the base drill-down for the chosen parent first, then executes the
 * shared show-view command to navigate to the folder view.
 */
namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    using ObteZo.ModuleRecovery.ViewModel.Shim;
    using ObteZo.SharePoint.Contract.Data;

    public class ListViewModel : ViewModelBaseShim<List>
    {
        #region Methods

        protected override void ExecuteDrillDownCommand(SharePointObject xiParent)
        {
            base.ExecuteDrillDownCommand(xiParent);

            this.ShowViewByUrlCommand.Execute("/FolderView");
        }
        #endregion
    }
}
