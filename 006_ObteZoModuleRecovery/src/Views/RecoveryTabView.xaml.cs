/*
 * Ribbon tab exported into the region named RibbonRegion with sort hint "1" and created as one
 * shared MEF part. Its code only loads the XAML-defined content.
 */
using System.ComponentModel.Composition;
using ObteZo.ClientInfrastructure.Behaviour;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Windows.Controls.Ribbon;

namespace ObteZo.ModuleRecovery.Views
{
    /// <summary>
    /// Interaction logic for RecoveryTabView.xaml
    /// </summary>
    [ViewExportAttribute(RegionName = "RibbonRegion")]
    [ViewSortHintAttribute("1")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class RecoveryTabView : RibbonTab
    {
        public RecoveryTabView()
        {
            InitializeComponent();
        }
    }
}
