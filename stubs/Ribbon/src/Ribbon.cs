// Stand-in for the WPF Ribbon of the .NET 3.5/4.0 era (not the real library): a ribbon shown as a
// tab control whose tabs hold groups of command buttons, built on plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Microsoft.Windows.Controls.Ribbon
{
    /// <summary>
    /// The ribbon: one RibbonTab per item, the selected tab's groups shown below the headers.
    /// </summary>
    public class Ribbon : TabControl
    {
    }

    /// <summary>
    /// One ribbon tab; Header is its caption and Content its groups.
    /// </summary>
    public class RibbonTab : TabItem
    {
    }

    /// <summary>
    /// A captioned group of controls laid out side by side; the controls written inside it in XAML
    /// become its Items.
    /// </summary>
    [ContentProperty("Items")]
    public class RibbonGroup : GroupBox
    {
        private readonly ItemsControl m_Items = new ItemsControl();

        public RibbonGroup()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            m_Items.ItemsPanel = new ItemsPanelTemplate(panel);
            Content = m_Items;
        }

        public ItemCollection Items
        {
            get { return m_Items.Items; }
        }
    }

    /// <summary>
    /// A command button whose caption is Label.
    /// </summary>
    public class RibbonButton : Button
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(RibbonButton),
            new PropertyMetadata(null, (d, e) => ((RibbonButton)d).Content = e.NewValue));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
    }
}
