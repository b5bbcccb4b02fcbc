using System.Windows;

namespace ObteZo.ClientInfrastructure.Interfaces
{
    /// <summary>
    /// Interface for a Dialog Service which provides access to dialogs and mesage boxes
    /// for view models in MVVM apps
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Shows a <see cref="MessageBox"/> dialog with the provided message, caption, buttons and icon
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <param name="image">The icon to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowDialog(string message, string title, MessageBoxButton button, MessageBoxImage image);

        /// <summary>
        /// Shows an error <see cref="MessageBox"/> dialog with the provided message with 
        /// a default title and OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowErrorDialog(string message);

        /// <summary>
        /// Shows an error <see cref="MessageBox"/> dialog with the provided message, title
        /// and a default OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowErrorDialog(string message, string title);

        /// <summary>
        /// Shows an error <see cref="MessageBox"/> dialog with the provided message, buttons
        /// and a default title
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowErrorDialog(string message, MessageBoxButton button);

        /// <summary>
        /// Shows an error <see cref="MessageBox"/> dialog with the provided message, titles
        /// and buttons
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowErrorDialog(string message, string title, MessageBoxButton button);

        /// <summary>
        /// Shows a warning <see cref="MessageBox"/> dialog with the provided message with 
        /// a default title and OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowWarningDialog(string message);

        /// <summary>
        /// Shows a warning <see cref="MessageBox"/> dialog with the provided message, title
        /// and a default OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowWarningDialog(string message, string title);

        /// <summary>
        /// Shows a warning <see cref="MessageBox"/> dialog with the provided message, buttons
        /// and a default title
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowWarningDialog(string message, MessageBoxButton button);

        /// <summary>
        /// Shows a warning <see cref="MessageBox"/> dialog with the provided message and
        /// buttons
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowWarningDialog(string message, string title, MessageBoxButton button);

        /// <summary>
        /// Shows an information <see cref="MessageBox"/> dialog with the provided message
        /// with a default title and OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowInformationDialog(string message);

        /// <summary>
        /// Shows an information <see cref="MessageBox"/> dialog with the provided message,
        /// title and a default OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowInformationDialog(string message, string title);

        /// <summary>
        /// Shows an information <see cref="MessageBox"/> dialog with the provided message,
        /// buttons and a default title
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowInformationDialog(string message, MessageBoxButton button);

        /// <summary>
        /// Shows an information <see cref="MessageBox"/> dialog with the provided message,
        /// titles and buttons
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowInformationDialog(string message, string title, MessageBoxButton button);

        /// <summary>
        /// Shows a question <see cref="MessageBox"/> dialog with the provided message, with
        /// a default title and OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowQuestionDialog(string message);

        /// <summary>
        /// Shows a question <see cref="MessageBox"/> dialog with the provided message, title
        /// and a default OK button
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowQuestionDialog(string message, string title);

        /// <summary>
        /// Shows a question <see cref="MessageBox"/> dialog with the provided message,
        /// buttons and a default title
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowQuestionDialog(string message, MessageBoxButton button);

        /// <summary>
        /// Shows a question <see cref="MessageBox"/> dialog with the provided message,
        /// titles and buttons
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <param name="title">The caption to be displayed in the dialog</param>
        /// <param name="button">The buttons to be displayed in the dialog</param>
        /// <returns>The result selected by the user</returns>
        MessageBoxResult ShowQuestionDialog(string message, string title, MessageBoxButton button);

        /// <summary>
        /// Shows Database wizard.
        /// </summary>
        /// <param name="isDbDetachedExternally">
        /// The is Database Detached Externally.
        /// </param>
        /// <returns>
        /// The database sever name.
        /// </returns>
        string ShowDatabaseWizard(bool isDbDetachedExternally = false);

        /// <summary>
        /// Shows Busy window with the provided message
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        void ShowBusyWindow(string message = "");

        /// <summary>
        /// Close Busy window.
        /// </summary>
        void HideBusyWindow();

        /// <summary>
        /// Shows a cancellable Busy window with the provided message
        /// </summary>
        /// <param name="message">The message to be displayed in the dialog</param>
        /// <returns>The result of the window</returns>
        bool? ShowBusyCancelWindow(string message = "");

        /// <summary>
        /// Close cancellable Busy window.
        /// </summary>
        void HideBusyCancelWindow();
    }
}
