/*
 * Code-behind for the busy window that DialogService returns a result from. The constructor loads
 * its XAML. Message is stored as a dependency property, whose value is the TaskInProgress resource
 * until something sets it.
 */
using System.Windows;
using ObteZo.SharePoint.Resources;

namespace ObteZo.ClientDialogService.BusyWindows
{
    /// <summary>
    /// Interaction logic for BusyCancelWindow.xaml
    /// </summary>
    public partial class BusyCancelWindow : Window
    {
        /// <summary>
        /// The default in the metadata applies to every instance until SetValue is called, so a
        /// window built without a message still shows text.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message",
            typeof(string), typeof(BusyCancelWindow), new UIPropertyMetadata(MessageResource.TaskInProgress));

        public BusyCancelWindow()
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
