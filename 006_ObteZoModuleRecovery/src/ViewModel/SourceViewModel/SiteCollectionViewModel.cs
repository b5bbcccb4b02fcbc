/*
 * Site collection browser: drilling down makes the chosen site collection the current parent and
 * then opens the web site view.
 */
using ObteZo.SharePoint.Contract.Data;
using ObteZo.ModuleRecovery.ViewModel.Shim;

namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    public class SiteCollectionViewModel : ViewModelBaseShim<SiteCollection>
    {
        protected override void ExecuteDrillDownCommand(SharePointObject xiParent)
        {
            base.ExecuteDrillDownCommand(xiParent);

            ShowViewByUrlCommand.Execute("/WebSiteView");
        }
    }
}
