using System;
using System.ComponentModel.Composition;

namespace ObteZo.ClientInfrastructure.Behaviour
{
    /// <summary>
    /// Exports a view for a region: AutoPopulateExportedViewsBehavior adds it to the region named
    /// RegionName when that region is created.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ViewExportAttribute : ExportAttribute, IViewRegionRegistration
    {
        public ViewExportAttribute()
            : base(typeof(object))
        {
        }

        public ViewExportAttribute(string viewName)
            : base(viewName, typeof(object))
        {
        }

        public string RegionName { get; set; }
    }
}
