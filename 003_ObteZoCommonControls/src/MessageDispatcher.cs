using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Threading;

namespace ObteZo.CommonControls
{
    /// <summary>
    // Used for dispatching messages to a windows form's that has a long running
    //  script running (can't wait for form paint to proccess - background process)
    ///
    // Usage: 
    //  MessageDispatcher.Instance.Dispatch("Message string", false);
    /// </summary>
    public class MessageDispatcher : DependencyObject
    {
        #region Instance
        // Singleton instance
        public static MessageDispatcher Instance { get { return TImpl.s_Instance; } }


        /// <summary>
        /// This nested class is only initialized when Instance is called for the 
        //  first time.
        /// </summary>
        private class TImpl
        {
            /// <summary>
            /// Built by the nested static constructor on first use of Instance. The runtime runs it
            /// once, even with concurrent first calls.
            /// </summary>
            internal static readonly MessageDispatcher s_Instance;

            static TImpl()
            {
                s_Instance = new MessageDispatcher();
            }
        }

        /// <summary>
        /// private ctor
        /// </summary>
        private MessageDispatcher()
        {

        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Message to display
        /// </summary>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Version number to display
        /// </summary>
        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Callers need unmanaged-code permission, because pushing a dispatcher frame requires it.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public void Dispatch(string xiMessage, bool xiVersion)
        {
            // Being a DependencyObject, the instance accepts these writes only on the thread that
            // first read Instance.
            if (xiVersion)
            {
                Version = xiMessage;
            }
            else
            {
                Message = xiMessage;
            }

            // Pushes a nested frame that runs pending work above Background priority (layout,
            // render, input) before the queued callback ends it. This makes the new text paint
            // before Dispatch returns.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(
                    xiFrame =>
                    {
                        ((DispatcherFrame) xiFrame).Continue = false;
                        return null;
                    }),
                frame);

            try
            {
                // Throws when dispatcher processing is suspended or shutting down. The message is
                // then set but not painted.
                Dispatcher.PushFrame(frame);
            }
            catch(InvalidOperationException)
            {
            }
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// No change callback, so bindings alone carry new values to the view.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(MessageDispatcher), new UIPropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty VersionProperty =
            DependencyProperty.Register("Version", typeof(string), typeof(MessageDispatcher), new UIPropertyMetadata((PropertyChangedCallback)null));

        #endregion
    }
}
