using System.ComponentModel.Composition.Hosting;
using System.Windows;
using ObteZo.ClientDialogService;
using ObteZo.ClientInfrastructure.Behaviour;
using ObteZo.ClientInfrastructure.Enums;
using ObteZo.ModuleAbout.Views;
using ObteZo.ModuleRecovery;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.Shell
{
    /// <summary>
    /// Composes the client (App.Start runs it): the shell, the client infrastructure and the
    /// modules' assemblies form the catalog, so the dialog and data services and the views they
    /// export are found through the service locator (which also hands out the event aggregator
    /// that ApplicationDataContext.EventAggregator returns). Exported views fill their regions,
    /// the shell becomes the application's main window and is shown, then the modules start.
    /// </summary>
    public class ObteZoClientBootstrapper : MefBootstrapper
    {
        protected override void ConfigureAggregateCatalog()
        {
            base.ConfigureAggregateCatalog();

            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(ObteZoClientBootstrapper).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(AutoPopulateExportedViewsBehavior).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(DialogServiceModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(ModuleRecoveryInit).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(AboutView).Assembly));
        }

        protected override IRegionBehaviorFactory ConfigureDefaultRegionBehaviors()
        {
            IRegionBehaviorFactory factory = base.ConfigureDefaultRegionBehaviors();

            // Puts the views exported with ViewExportAttribute (the recovery tab) into their region.
            factory.AddIfMissing("AutoPopulateExportedViewsBehavior", typeof(AutoPopulateExportedViewsBehavior));

            return factory;
        }

        protected override DependencyObject CreateShell()
        {
            return new Shell();
        }

        protected override void InitializeShell()
        {
            // The About view fills the workspace until the first source view is shown there.
            ServiceLocator.Current.GetInstance<IRegionManager>().Regions[RegionNames.WorkspaceRegion]
                .Add(ServiceLocator.Current.GetInstance<object>("AboutView"));

            // App.Start shuts down when the main window closes.
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }
    }
}
