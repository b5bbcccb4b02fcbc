/*
 * List item browser that uses the base class logic unchanged, with ListItem as TObject.
 */
using ObteZo.SharePoint.Contract.Data;
using ObteZo.ModuleRecovery.ViewModel.Shim;

namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    public class ListItemViewModel : ViewModelBaseShim<ListItem>
    {
    }
}
