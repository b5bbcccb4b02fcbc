// Stand-in for Prism 4's Bootstrapper (not the real library): the start-up sequence that
// creates the shell and initializes the modules.
using System.Windows;
using Microsoft.Practices.Prism.Regions;

namespace Microsoft.Practices.Prism
{
    public abstract class Bootstrapper
    {
        /// <summary>
        /// The shell that CreateShell returned.
        /// </summary>
        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            Run(true);
        }

        public abstract void Run(bool runWithDefaultConfiguration);

        protected abstract void ConfigureServiceLocator();

        /// <summary>
        /// The behaviors attached to every region. Add your own with AddIfMissing in an override.
        /// </summary>
        protected virtual IRegionBehaviorFactory ConfigureDefaultRegionBehaviors()
        {
            return Microsoft.Practices.ServiceLocation.ServiceLocator.Current.GetInstance<IRegionBehaviorFactory>();
        }

        protected abstract DependencyObject CreateShell();

        /// <summary>
        /// Does nothing here; a bootstrapper that has a window shell shows it in its override.
        /// </summary>
        protected virtual void InitializeShell()
        {
        }

        protected abstract void InitializeModules();
    }
}
