using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;

namespace ObteZo.ModuleRecovery
{
    /// <summary>
    /// Class containing methods to control intializing of prism bootstrapper.
    /// </summary>
    [ModuleExport("ModuleRecoveryInit", typeof(ModuleRecoveryInit))]
    public class ModuleRecoveryInit : IModule
    {
        /// <summary>
        /// Void method which executes when the shell is initialized.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
