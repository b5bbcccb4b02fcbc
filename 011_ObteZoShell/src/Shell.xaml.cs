using System.Windows;
using ObteZo.Framework;

namespace ObteZo.Shell
{
    /// <summary>
    /// The main window that ObteZoClientBootstrapper creates; its controls are the regions that
    /// the modules fill.
    /// </summary>
    public partial class Shell : Window
    {
        public Shell()
        {
            InitializeComponent();
            Loaded += (xiSender, xiEventArgs) => { Icon = UI.RetrieveImageSource(UI.kLogoIcon, Icon); };
        }
    }
}
