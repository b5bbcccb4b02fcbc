using System;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Regions;

namespace ObteZo.ClientInfrastructure.Behaviour
{
    /// <summary>
    /// Region behavior that puts every view exported with ViewExportAttribute into the region of
    /// its RegionName. The bootstrapper adds it to the default region behaviors under the key
    /// "AutoPopulateExportedViewsBehavior".
    /// </summary>
    [Export(typeof(AutoPopulateExportedViewsBehavior))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AutoPopulateExportedViewsBehavior : RegionBehavior, IPartImportsSatisfiedNotification
    {
        [ImportMany(AllowRecomposition = true)]
        public Lazy<object, IViewRegionRegistration>[] RegisteredViews { get; set; }

        protected override void OnAttach()
        {
            AddRegisteredViews();
        }

        public void OnImportsSatisfied()
        {
            AddRegisteredViews();
        }

        private void AddRegisteredViews()
        {
            if (Region == null || RegisteredViews == null)
            {
                return;
            }

            foreach (Lazy<object, IViewRegionRegistration> viewEntry in RegisteredViews)
            {
                if (viewEntry.Metadata.RegionName == Region.Name)
                {
                    object view = viewEntry.Value;
                    if (!Region.Views.Contains(view))
                    {
                        Region.Add(view);
                    }
                }
            }
        }
    }
}
