/*
 * A wizard step that shows the database name and SQL instance recorded at attach time. Back is
 * disabled. Its Next resets the file-selection step and moves on to the progress view. A single
 * instance is created lazily and shared through Current.
 */
using System;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.Views;
using ObteZo.CommonControls.Resources;
using Microsoft.Practices.Prism.Commands;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    internal class DetachViewModel : WizardStepViewModel
    {
        private DetachViewModel()
        {
            IsBackEnabled = false;            
        }

        private static readonly Lazy<DetachViewModel> m_Current =
            new Lazy<DetachViewModel>(() => new DetachViewModel());

        public static DetachViewModel Current
        {
            get { return m_Current.Value; }
        }

        #region Properties

        public string SqlInstance
        {
            // Reads AttachedSqlInstance, which the progress step sets after a successful attach.
            get { return DatabaseWizardModel.AttachedSqlInstance.Name; }
        }

        public string DatabaseName
        {
            get
            {
                return DatabaseWizardModel.DbName;
            }
        }

        #endregion

        #region Commands Methods

        protected override void ExecuteNextCommand()
        {
            // On a successful detach the progress step returns to FilesSelectionView, so that step
            // is reset before the detach runs.
            FilesSelectionViewModel.Current.Reset();
            // IsDbAttached is still true here, so the progress step will run a detach.
            WizardWindowViewModel.Current.CurrentView = new ProgressView();
        }

        #endregion
    }
}
