/*
 * Web site browser: drilling down sets the current parent, resets the shared library/document flag
 * to null, and then opens the list view, which copies that flag.
 */
using ObteZo.SharePoint.Contract.Data;
using ObteZo.ModuleRecovery.ViewModel.Shim;
using ObteZo.ClientInfrastructure.Models;

namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    public class WebSiteViewModel : ViewModelBaseShim<WebSite>
    {
        protected override void ExecuteDrillDownCommand(SharePointObject xiParent)
        {
            base.ExecuteDrillDownCommand(xiParent);
            ApplicationDataContext.Instance.IsLibraryOrDocumentView = null;
            
            ShowViewByUrlCommand.Execute("/ListView");
        }
    }
}
