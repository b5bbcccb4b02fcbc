using System;
using System.Windows;
using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.ViewModels;
using ObteZo.CommonControls.DatabaseWizard.Views;

namespace ObteZo.CommonControls.DatabaseWizard
{
    /// <summary>
    /// Entry to the database wizard: shows it as a dialog and returns the connection string of the
    /// database attached when it closes.
    /// </summary>
    public class DatabaseWizard
    {
        private readonly Window m_Owner;

        public DatabaseWizard(Window owner)
        {
            m_Owner = owner;
        }

        /// <summary>
        /// Starts on the detach step while the wizard's database is attached, else on the files
        /// step. When the caller knows the database is gone (detached externally), the files step
        /// is shown. Returns an empty string when no database is attached at the end.
        /// </summary>
        public string AttachDatabase(bool isDbDetachedExternally)
        {
            if (isDbDetachedExternally)
            {
                DatabaseWizardModel.IsDbAttached = false;
            }

            WizardWindowViewModel.Current.CurrentView = DatabaseWizardModel.IsDbAttached
                ? (UserControl)new DetachView()
                : new FilesSelectionView();

            var window = new WizardWindowView { Owner = m_Owner };
            // Cancel and the summary's Close end the wizard through Closed.
            EventHandler closed = (xiSender, xiEventArgs) => window.Close();
            WizardWindowViewModel.Current.Closed += closed;
            try
            {
                window.ShowDialog();
            }
            finally
            {
                WizardWindowViewModel.Current.Closed -= closed;
            }

            return DatabaseWizardModel.ConnectionString;
        }
    }
}
