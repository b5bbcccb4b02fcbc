/*
 * Shows the application's dialogs, each owned by the main window: a general message box, four
 * kinds of message box, a database wizard and two modal busy windows. The message-box overloads
 * fix the icon by kind and fall back to a default caption and button set when none is given. The
 * busy windows are kept in fields so that a later Hide call can close the one created most
 * recently. Each Show call blocks in ShowDialog until that window closes, and title-bar chrome is
 * adjusted once the window's handle exists.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using ObteZo.ClientDialogService.BusyWindows;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.CommonControls.DatabaseWizard;
using ObteZo.Framework;
using ObteZo.SharePoint.Resources;

namespace ObteZo.ClientDialogService
{
    /// <summary>
    /// MEF exports this class under IDialogService, so importers of that interface get it without
    /// naming the class.
    /// </summary>
    [Export(typeof(IDialogService))]
    public class DialogService : IDialogService
    {
        /// <summary>
        /// These are the captions used by the overloads that take no title argument.
        /// </summary>
        private string kErrorTitleDefault = "Error";
        private string kWarningTitleDefault = "Warning";
        private string kInformationTitleDefault = "Information";
        private string kQuestionTitleDefault = "Confirmation";
        /// <summary>
        /// This holds the busy window created most recently, replaced on each ShowBusyWindow call
        /// and closed by HideBusyWindow; it is null until the first show.
        /// </summary>
        private BusyWindow m_BusyWindow = null;
        /// <summary>
        /// This plays the same role for the window shown by ShowBusyCancelWindow and closed by
        /// HideBusyCancelWindow.
        /// </summary>
        private BusyCancelWindow m_BusyCancelWindow = null;

        #region IDialogService Members

        /// <summary>
        /// Passing the main window as owner ties the box to it. The result is the button the user
        /// chose, and every overload below hands it back unchanged.
        /// </summary>
        public MessageBoxResult ShowDialog(string message, string title, MessageBoxButton button,
            MessageBoxImage image)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title, button, image);
        }

        /// <summary>
        /// Error, Warning and Information overloads without a button argument show OK alone.
        /// </summary>
        public MessageBoxResult ShowErrorDialog(string message)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kErrorTitleDefault,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public MessageBoxResult ShowErrorDialog(string message, string title)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public MessageBoxResult ShowErrorDialog(string message, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kErrorTitleDefault,
                button, MessageBoxImage.Error);
        }

        public MessageBoxResult ShowErrorDialog(string message, string title, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                button, MessageBoxImage.Error);
        }

        public MessageBoxResult ShowWarningDialog(string message)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kWarningTitleDefault,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowWarningDialog(string message, string title)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowWarningDialog(string message, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kWarningTitleDefault,
                button, MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowWarningDialog(string message, string title, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                button, MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowInformationDialog(string message)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kInformationTitleDefault,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public MessageBoxResult ShowInformationDialog(string message, string title)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public MessageBoxResult ShowInformationDialog(string message, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kInformationTitleDefault,
                button, MessageBoxImage.Information);
        }

        public MessageBoxResult ShowInformationDialog(string message, string title, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                button, MessageBoxImage.Information);
        }

        /// <summary>
        /// Question overloads default to Yes and No instead of OK, so the result here is Yes or No.
        /// </summary>
        public MessageBoxResult ShowQuestionDialog(string message)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kQuestionTitleDefault,
                MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public MessageBoxResult ShowQuestionDialog(string message, string title)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public MessageBoxResult ShowQuestionDialog(string message, MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, kQuestionTitleDefault,
                button, MessageBoxImage.Question);
        }

        public MessageBoxResult ShowQuestionDialog(string message, string title,
            MessageBoxButton button)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, title,
                button, MessageBoxImage.Question);
        }

        /// <summary>
        /// The wizard is owned by the main window, and this returns whatever AttachDatabase
        /// returns; the flag is passed through unchanged and defaults to false.
        /// </summary>
        public string ShowDatabaseWizard(bool isDbDetachedExternally = false)
        {
            var databaseWizard = new DatabaseWizard(Application.Current.MainWindow);
            return databaseWizard.AttachDatabase(isDbDetachedExternally);
        }

        /// <summary>
        /// A null or empty message falls back to TaskInProgress. ShowDialog does not return until
        /// the window is closed, so HideBusyWindow has to run while this call is still waiting, for
        /// example from work the dispatcher runs during the modal loop.
        /// </summary>
        public void ShowBusyWindow(string message = "")
        {
            m_BusyWindow = new BusyWindow
            {
                Owner = Application.Current.MainWindow,
                Message = string.IsNullOrEmpty(message) ? MessageResource.TaskInProgress : message
            };

            // The style helpers need the window handle, which exists from SourceInitialized on.
            m_BusyWindow.SourceInitialized += (xiSender, xiEventArgs) =>
            {
            UI.DisableMinimize(m_BusyWindow);
            UI.DisableMaximize(m_BusyWindow);
            UI.DisableCloseButton(m_BusyWindow);
#pragma warning disable 618
            // Style bits are changed after the Disable calls, before the window is first
            // rendered.
            UI.ModifyStyles(m_BusyWindow, 0, 0xCC0000);
#pragma warning restore 618
            };
            m_BusyWindow.ShowDialog();
        }

        /// <summary>
        /// If no busy window has been shown yet, this does nothing. Otherwise it closes the last
        /// one created, which lets the ShowDialog call in ShowBusyWindow return.
        /// </summary>
        public void HideBusyWindow()
        {
            if(m_BusyWindow != null)
            {
                m_BusyWindow.Close();
            }
        }

        /// <summary>
        /// The setup matches ShowBusyWindow, but the result of ShowDialog is returned: it is true
        /// when HideBusyCancelWindow closes the window, because that method sets DialogResult
        /// first.
        /// </summary>
        public bool? ShowBusyCancelWindow(string message = "")
        {
            m_BusyCancelWindow = new BusyCancelWindow
            {
                Owner = Application.Current.MainWindow,
                Message = string.IsNullOrEmpty(message) ? MessageResource.TaskInProgress : message
            };

            // The chrome changes wait for SourceInitialized for the same handle reason as in
            // ShowBusyWindow, and warning 618 (obsolete member) is silenced around ModifyStyles.
            m_BusyCancelWindow.SourceInitialized += (xiSender, xiEventArgs) =>
            {
            UI.DisableMinimize(m_BusyCancelWindow);
            UI.DisableMaximize(m_BusyCancelWindow);
            UI.DisableCloseButton(m_BusyCancelWindow);
#pragma warning disable 618
            UI.ModifyStyles(m_BusyCancelWindow, 0, 0xCC0000);
#pragma warning restore 618
            };

            return m_BusyCancelWindow.ShowDialog();
        }

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        /// return that value. WPF throws InvalidOperationException when the window was not shown
        /// modally, and the empty catch lets execution go on to Close.
        /// </summary>
        public void HideBusyCancelWindow()
        {
            if(m_BusyCancelWindow != null)
            {
                try
                {
                    if (m_BusyCancelWindow.IsInitialized)
                    {
                        m_BusyCancelWindow.DialogResult = true;
                    }
                }
                catch(Exception)
                {
                }

                m_BusyCancelWindow.Close();
            }
        }

        #endregion
    }
}
