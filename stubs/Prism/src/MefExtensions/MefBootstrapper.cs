// Stand-in for Prism 4's MEF extensions (not the real library): a bootstrapper that composes the
// application from a MEF catalog, a service locator over the MEF container, and the module
// export attribute.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;

namespace Microsoft.Practices.Prism.MefExtensions
{
    public abstract class MefBootstrapper : Bootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }

        protected CompositionContainer Container { get; set; }

        /// <summary>
        /// Order: catalog, container with the framework services (IServiceLocator,
        /// IEventAggregator, IRegionManager, IRegionBehaviorFactory), service locator, region
        /// behaviors, shell (then its regions are filled and InitializeShell runs), modules.
        /// </summary>
        public override void Run(bool runWithDefaultConfiguration)
        {
            AggregateCatalog = CreateAggregateCatalog();
            ConfigureAggregateCatalog();
            Container = CreateContainer();
            ConfigureContainer();
            ConfigureServiceLocator();
            ConfigureDefaultRegionBehaviors();

            Shell = CreateShell();
            if (Shell != null)
            {
                RegionManager.UpdateRegions();
                InitializeShell();
            }

            InitializeModules();
        }

        protected virtual AggregateCatalog CreateAggregateCatalog()
        {
            return new AggregateCatalog();
        }

        /// <summary>
        /// Add the catalogs of the application's parts to AggregateCatalog here.
        /// </summary>
        protected virtual void ConfigureAggregateCatalog()
        {
        }

        protected virtual CompositionContainer CreateContainer()
        {
            return new CompositionContainer(AggregateCatalog);
        }

        protected virtual void ConfigureContainer()
        {
            var locator = new MefServiceLocatorAdapter(Container);
            Container.ComposeExportedValue<IServiceLocator>(locator);
            Container.ComposeExportedValue<CompositionContainer>(Container);
            Container.ComposeExportedValue<AggregateCatalog>(AggregateCatalog);
            Container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            Container.ComposeExportedValue<IRegionManager>(new RegionManager());
            Container.ComposeExportedValue<IRegionBehaviorFactory>(new RegionBehaviorFactory(locator));
        }

        protected override void ConfigureServiceLocator()
        {
            var locator = Container.GetExportedValue<IServiceLocator>();
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        protected override void InitializeModules()
        {
            foreach (IModule module in Container.GetExportedValues<IModule>())
            {
                module.Initialize();
            }
        }
    }

    public class MefServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly CompositionContainer m_Container;

        public MefServiceLocatorAdapter(CompositionContainer compositionContainer)
        {
            m_Container = compositionContainer;
        }

        /// <summary>
        /// A key is the export's contract name (for example a view exported as
        /// [Export("SomeView")]); without one the type's contract is used.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key)
        {
            List<Lazy<object, object>> exports = m_Container.GetExports(serviceType, null, key).ToList();
            if (exports.Count == 0)
            {
                throw new ActivationException("No export for " + (key ?? serviceType.FullName) + ".");
            }
            return exports.Single().Value;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return m_Container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }
    }
}

namespace Microsoft.Practices.Prism.MefExtensions.Modularity
{
    /// <summary>
    /// Exports the class as an IModule, which MefBootstrapper initializes.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleExportAttribute : ExportAttribute
    {
        public ModuleExportAttribute(string moduleName, Type moduleType)
            : base(typeof(IModule))
        {
            ModuleName = moduleName;
            ModuleType = moduleType;
        }

        public string ModuleName { get; private set; }

        public Type ModuleType { get; private set; }
    }
}
