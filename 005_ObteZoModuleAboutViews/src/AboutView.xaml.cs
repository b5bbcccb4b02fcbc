/*
 * WPF control exported through MEF as one shared instance named "AboutView"; it binds to a fresh
 * AboutViewModel and opens clicked hyperlinks outside the application.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using ObteZo.ModuleAbout.ViewModels;


namespace ObteZo.ModuleAbout.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("AboutView")]
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            this.DataContext = new AboutViewModel();
        }

        private void URLHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the link's absolute URI to Process.Start to launch it.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops WPF's own navigation attempt.
            e.Handled = true;
        }
    }
}
