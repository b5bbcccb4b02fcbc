/*
 * Runs either an attach or a detach on a background thread and picks the next wizard view from the
 * outcome. The direction is fixed once, from DatabaseWizardModel.IsDbAttached, when OnViewLoaded
 * runs. An Rx observer receives the work: OnNext stores the SmoResult, and OnCompleted updates the
 * model and chooses the view. OnError restores the attached flag, records a timeout or generic
 * error message and shows the summary. While the work runs, every button and closing are disabled.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.Views;
using ObteZo.CommonControls.Resources;
using ObteZo.Framework;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    internal class ProgressViewModel : WizardStepViewModel
    {
        /// <summary>
        /// Minutes; passed to TimeSpan.FromMinutes, so the limit is five minutes.
        /// </summary>
        private const int kTimeout = 5;
        private ProgressViewModel()
        {
            IsBackEnabled = false;
            IsNextEnabled = false;
            IsCancelEnabled = false;
            // Nothing in this class turns these back on. The step leaves only by switching views.
            CanClose = false;
        }

        private static readonly Lazy<ProgressViewModel> s_Current =
            new Lazy<ProgressViewModel>(() => new ProgressViewModel());

        public static ProgressViewModel Current
        {
            get { return s_Current.Value; }
        }

        #region Vars & Props
        
        private String m_ActionName;

        public String ActionName
        {
            get { return m_ActionName; }
            set
            {
                if (m_ActionName != value)
                {
                    m_ActionName = value;
                    RaisePropertyChanged(() => ActionName);
                }
            }
        }
        #endregion
        
        public void OnViewLoaded()
        {
            // Captured once because the callbacks below change IsDbAttached. They must keep acting
            // on the direction chosen at the start.
            Boolean isAttaching = !DatabaseWizardModel.IsDbAttached;
            SmoResult result = new SmoResult();

            var observer = Observer.Create<SmoResult>(r =>
            {
                result = r;                
            }, ex =>
            {
                // Puts the flag back to its state before the operation: false after a failed
                // attach, true after a failed detach.
                DatabaseWizardModel.IsDbAttached = !isAttaching;

                if (ex is TimeoutException)
                    DatabaseWizardModel.ErrorDetails = Messages.DatabaseWizardTimeout;
                else
                    DatabaseWizardModel.ErrorDetails = Messages.DatabaseWizardUnknownError;

                // Marshalled to the UI thread because a TimeoutException is raised by Timeout's
                // own scheduler, which comes after ObserveOnDispatcher.
                WizardWindowViewModel.Current.WizardWindow.Dispatcher.Invoke(
                        new Action(() => WizardWindowViewModel.Current.CurrentView = new SummaryView()));
            }, () =>
            {
                // Four outcomes: attach succeeded (record the new attachment), attach failed,
                // detach succeeded (go back to file selection), detach failed. Every outcome
                // except a successful detach ends on the summary.
                if (isAttaching && result.Success)
                {
                    DatabaseWizardModel.IsDbAttached = true;
                    DatabaseWizardModel.DbName = result.DatabaseName;
                    // The instance and files used for this attach become the attached ones.
                    // DetachViewModel later shows this instance's name.
                    DatabaseWizardModel.AttachedSqlInstance = DatabaseWizardModel.CurrentSqlInstance;
                    DatabaseWizardModel.AttachedDbFiles = DatabaseWizardModel.CurrentDbFiles;
                    WizardWindowViewModel.Current.CurrentView = new SummaryView();
                }
                else if(isAttaching)
                {
                    DatabaseWizardModel.IsDbAttached = false;
                    DatabaseWizardModel.ErrorDetails = result.Message;
                    WizardWindowViewModel.Current.CurrentView = new SummaryView();
                }
                else if (result.Success)
                {
                    DatabaseWizardModel.IsDbAttached = false;
                    WizardWindowViewModel.Current.CurrentView = new FilesSelectionView();
                }
                else
                {
                    // A failed detach leaves the database attached, as the error path does.
                    DatabaseWizardModel.IsDbAttached = true;
                    DatabaseWizardModel.ErrorDetails = result.Message;
                    WizardWindowViewModel.Current.CurrentView = new SummaryView();
                }
            });

            // Runs on a thread-pool thread through ToAsync, so the ActionName change notification
            // is raised off the UI thread.
            Func<SmoResult> func = () =>
            {
                if (isAttaching)
                {
                    ActionName = Messages.DatabaseWizardAttaching;
                    return DatabaseWizardModel.AttachDb();
                }
                else
                {
                    ActionName = Messages.DatabaseWizardDetaching;
                    return DatabaseWizardModel.DetachDb();
                }
            };

            // ToAsync starts the work at once. ObserveOnDispatcher delivers results on the
            // dispatcher of the thread calling OnViewLoaded. Timeout fails if no result arrives
            // within kTimeout minutes, but it does not cancel the running call. SubscribeSafe
            // sends subscription exceptions to the observer's OnError.
            func.ToAsync()()
            .ObserveOnDispatcher()
            .Timeout(TimeSpan.FromMinutes(kTimeout))
            .SubscribeSafe(observer);
        }
    }
}
