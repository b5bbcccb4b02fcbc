/*
 * Code-behind for the plain busy window. The constructor loads its XAML, and Message is a
 * dependency property whose default, when never set, is the TaskInProgress resource; DialogService
 * sets it before showing the window.
 */
using System.Windows;
using ObteZo.SharePoint.Resources;

namespace ObteZo.ClientDialogService.BusyWindows
{
    /// <summary>
    /// Interaction logic for BusyWindow.xaml
    /// </summary>
    public partial class BusyWindow : Window
    {
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message",
            typeof(string), typeof(BusyWindow), new UIPropertyMetadata(MessageResource.TaskInProgress));

        public BusyWindow()
        {
            InitializeComponent();
        }

        public string Message
        {
            get
            {
                return (string)this.GetValue(MessageProperty);
            }
            set
            {
                this.SetValue(MessageProperty, value);
            }
        }
    }
}
