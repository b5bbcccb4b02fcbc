/*
 * Prism module exported through MEF as DialogServiceModule; Initialize does nothing, and
 * DialogService carries its own export.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;

namespace ObteZo.ClientDialogService
{
    [ModuleExport("DialogServiceModule", typeof(DialogServiceModule))]
    public class DialogServiceModule : IModule
    {
        public void Initialize()
        { }
    }
}
