using System;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.Resources;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    /// <summary>
    /// Last step: tells whether the database was attached (and under which name) or why not. The
    /// only way on is Close.
    /// </summary>
    internal class SummaryViewModel : WizardStepViewModel
    {
        private SummaryViewModel()
        {
            IsBackEnabled = false;
            IsCancelVisible = false;
            NextText = Messages.DatabaseWizardClose;
        }

        private static readonly Lazy<SummaryViewModel> s_Current =
            new Lazy<SummaryViewModel>(() => new SummaryViewModel());

        public static SummaryViewModel Current
        {
            get { return s_Current.Value; }
        }

        #region Properties

        /// <summary>
        /// Read from the model when a new summary view binds to them.
        /// </summary>
        public bool IsDbAttached
        {
            get { return DatabaseWizardModel.IsDbAttached; }
        }

        public string DbName
        {
            get { return DatabaseWizardModel.DbName; }
        }

        public string ErrorDetails
        {
            get { return DatabaseWizardModel.ErrorDetails; }
        }

        #endregion

        #region Commands Methods

        protected override void ExecuteNextCommand()
        {
            WizardWindowViewModel.Current.Close();
        }

        #endregion
    }
}
