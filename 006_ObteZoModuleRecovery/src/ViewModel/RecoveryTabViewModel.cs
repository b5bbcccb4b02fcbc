/*
 * Runs the recovery tab. A connection-string change published on the event aggregator goes to
 * DataService. An accepted database is browsed from the site collection view, and a monitor then
 * polls it every three seconds. A rejected one is detached again. The restore and save-to-disk
 * commands collect choices through dialogs, then ExecuteOperation fills ProgressInfoControl's task
 * list and subscribes to TaskFactory's observable, updating one task per result on the dispatcher.
 * State is shared through ApplicationDataContext.Instance and ProgressInfoControl.CurrentInstance.
 * Cancel, a dropped connection and an operation error each reset the task statuses and publish
 * OperationCompletedEvent. InitState must run before SubscribeEvents, because
 * OnSourceObjectsChanged casts the command properties it creates.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Windows;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Core;
using ObteZo.ClientInfrastructure.Enums;
using ObteZo.ClientInfrastructure.Events;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.CommonControls.ProgressControl;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;
using ObteZo.SharePoint.Contract.Extensions;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Resources;
using Microsoft.Practices.Prism.Commands;
using System.Reactive;
using System.ComponentModel;

namespace ObteZo.ModuleRecovery.ViewModel
{
    /// <summary>
    /// View model for the recovery tab; all work happens only outside design mode, where the
    /// constructor builds commands and subscribes to events.
    /// </summary>
    public class RecoveryTabViewModel : ViewModelBase
    {
        private bool m_IsDatabaseAttached;
        /// <summary>
        /// Set from the service result on each accepted connection; while true,
        /// CanExecuteRestoreCommand always returns false.
        /// </summary>
        private bool m_IsAlienDatabase;
        /// <summary>
        /// Becomes true only after OnConnectionChanged accepts a database; it is cleared at the
        /// start of every connection change and when the attach wizard returns no connection
        /// string.
        /// </summary>
        private bool m_IsEnabled;

        private ICommand m_RestoreCommand;
        private ICommand m_SaveToDiskCommand;
        private ICommand m_ShowSiteCollectionViewCommand;
        private ICommand m_ShowSiteViewCommand;
        private ICommand m_ShowListViewCommand;
        private ICommand m_ShowLibraryViewCommand;
        private ICommand m_ShowFolderViewCommand;
        private ICommand m_ShowDocumentViewCommand;
        private ICommand m_ShowListItemViewCommand;

        /// <summary>
        /// Subscription to the running restore or save-to-disk operation; disposing it stops result
        /// handling, as cancel and a dropped connection do.
        /// </summary>
        private IDisposable m_OperationSubscribtion;
        /// <summary>
        /// Non-null while the connection monitor runs; StartConnectionMonitor uses it to avoid
        /// starting a second monitor, and every stop path sets it back to null.
        /// </summary>
        private IDisposable m_SubsriptionConnectionMonitor;
       
        #region Constructors
        
        public RecoveryTabViewModel()
        {
            // In the designer nothing is registered or subscribed, so the view can render without
            // the application context.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Default view of the base class; it matches the view shown after a database is
                // accepted.
                m_DefaultViewUrl = "/SiteCollectionView";

                // The indexer assignment replaces any earlier list for this view-model type, so
                // building a second instance does not duplicate entries.
                ApplicationDataContext.Instance.RegisteredViewModels[GetType()] = new List<Type>
                {
                    typeof (SourceViewModel.FolderViewModel),
                    typeof (SourceViewModel.DocumentViewModel),
                    typeof (SourceViewModel.ListItemViewModel),
                    typeof (SourceViewModel.LibraryViewModel),
                    typeof (SourceViewModel.ListViewModel),
                    typeof (SourceViewModel.WebSiteViewModel),
                    typeof (SourceViewModel.SiteCollectionViewModel),
                };
                InitState();
                SubscribeEvents();
            }
        }

        #endregion

        #region Properties

        public bool IsDatabaseAttached
        {
            get { return m_IsDatabaseAttached; }
            set
            {
                m_IsDatabaseAttached = value;
                RaisePropertyChanged(() => IsDatabaseAttached);
            }
        }

        public bool IsAlienDatabase
        {
            get { return m_IsAlienDatabase; }
            set
            {
                m_IsAlienDatabase = value;
                RaisePropertyChanged(() => IsAlienDatabase);
            }
        }

        /// <summary>
        /// The setter is private and returns early on an unchanged value, so bindings are notified
        /// only on a real change.
        /// </summary>
        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            private set
            {
                if (m_IsEnabled == value) return;

                m_IsEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only the restore and save-to-disk commands have CanExecute predicates;
        /// OnSourceObjectsChanged re-queries them, and the other commands are always executable.
        /// </summary>
        private void InitState()
        {
            RestoreCommand = new DelegateCommand(ExecuteRestoreCommand, CanExecuteRestoreCommand);
            SaveToDiskCommand = new DelegateCommand(ExecuteSaveToDiskCommand, CanExecuteSaveToDiskCommand);
            DatabaseAttachCommand = new DelegateCommand(ExecuteDatabaseAttachCommand);
            ShowSiteCollectionViewCommand = new DelegateCommand(ExecuteShowSiteCollectionViewCommand);
            ShowSiteViewCommand = new DelegateCommand(ExecuteShowSiteViewCommand);
            ShowListViewCommand = new DelegateCommand(ExecuteShowListViewCommand);
            ShowLibraryViewCommand = new DelegateCommand(ExecuteShowLibraryViewCommand);
            ShowFolderViewCommand = new DelegateCommand(ExecuteShowFolderViewCommand);
            ShowListItemViewCommand = new DelegateCommand(ExecuteShowListItemViewCommand);
            ShowDocumentViewCommand = new DelegateCommand(ExecuteShowDocumentViewCommand);
            ExploreLogFilesCommand = new DelegateCommand(ExploreLogFiles);

            // Goes through the property setter, so bindings see the detached state from the start.
            IsDatabaseAttached = false;
        }

        /// <summary>
        /// Each subscription here is removed in UnsubscribeEvents when the application exits.
        /// </summary>
        private void SubscribeEvents()
        {
            EventAggregator.GetEvent<ConnectionStringChangedEvent>().Subscribe(OnConnectionChanged);
            EventAggregator.GetEvent<SourceObjectsChangedEvent>().Subscribe(OnSourceObjectsChanged);
            EventAggregator.GetEvent<OperationCancelledEvent>().Subscribe(OnOperationCancelRequested);
            EventAggregator.GetEvent<ApplicationExitEvent>().Subscribe(OnApplicationExit);
        }

        private void UnsubscribeEvents()
        {
            EventAggregator.GetEvent<ConnectionStringChangedEvent>().Unsubscribe(OnConnectionChanged);
            EventAggregator.GetEvent<SourceObjectsChangedEvent>().Unsubscribe(OnSourceObjectsChanged);
            EventAggregator.GetEvent<OperationCancelledEvent>().Unsubscribe(OnOperationCancelRequested);
            EventAggregator.GetEvent<ApplicationExitEvent>().Unsubscribe(OnApplicationExit);
        }

        /// <summary>
        /// Generate starts from true, keeps the state unchanged and has a condition that is always
        /// true, so it never completes; each emission is a fresh IsConnectionAlive probe, spaced
        /// three seconds apart. Results are observed on the dispatcher, and the first false one
        /// calls OnConnectionDropped, which stops the monitor.
        /// </summary>
        public void StartConnectionMonitor()
        {
            // A second call while a monitor runs does nothing, so OnConnectionChanged can call
            // this on every accepted connection.
            if (m_SubsriptionConnectionMonitor != null) return;

            m_SubsriptionConnectionMonitor = Observable.Generate(true, i => i, i => i, i => IsConnectionAlive(), i => TimeSpan.FromSeconds(3))
                .ObserveOnDispatcher()
                .Subscribe(state =>
                {
                    // A true probe does nothing; only a failed probe acts, and it does so on the
                    // UI thread.
                    if (!state)
                        OnConnectionDropped();
                });
        }

        /// <summary>
        /// The connection counts as alive only when both the mount point and the current instance
        /// report available; one failure is enough to treat it as dropped.
        /// </summary>
        private bool IsConnectionAlive()
        {
            bool result = Smo.Instance.IsMountPointAlive && Smo.Instance.IsCurrentInstanceReachable;
            return result;
        }

        /// <summary>
        /// Runs under the shared SyncRoot lock, as ExecuteDatabaseAttachCommand does, so attach and
        /// detach cannot interleave. An empty or whitespace connection string means nothing is
        /// attached and nothing happens. Otherwise the string is parsed first, because the
        /// context's copy is cleared before the detach call needs the server, credentials and
        /// database name.
        /// </summary>
        private void DetachDatabase()
        {
            lock (ApplicationDataContext.Instance.SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(ApplicationDataContext.Instance.ConnectionString))
                {
                    var builder = new SqlConnectionStringBuilder(ApplicationDataContext.Instance.ConnectionString);
                    ApplicationDataContext.Instance.ConnectionString = string.Empty;
                    // IntegratedSecurity selects Windows authentication; otherwise SQL Server
                    // authentication is used with the parsed user ID and password.
                    Smo.DetachDatabase(builder.DataSource, builder.IntegratedSecurity ? SmoAuthenticationMode.WindowsAuthentication : SmoAuthenticationMode.SqlServerAuthentication, 
                        builder.UserID, builder.Password, builder.InitialCatalog);
                }
            }
        }

        /// <summary>
        /// The finally block resets the progress view, publishes completion, shows the error and
        /// stops the monitor, even if disposing the running operation or clearing the connection
        /// string throws.
        /// </summary>
        private void OnConnectionDropped()
        {
            try
            {
                if (m_OperationSubscribtion != null)
                    m_OperationSubscribtion.Dispose();

                ApplicationDataContext.Instance.ConnectionString = string.Empty;
            }
            finally
            {
                ProgressInfoControl.CurrentInstance.IsLastTask = true;
                // With isError true and no user cancel, a task still in progress becomes Error and
                // waiting tasks become Canceled; the finished button and current-task text are
                // left alone.
                ChangeStatusAfterCancelOrFailedOperation(true, false);
                EventAggregator.GetEvent<OperationCompletedEvent>().Publish(true);

                DialogService.ShowErrorDialog(MessageResource.ExceptionConnectionDropped, MessageResource.OperationErrorCaption, MessageBoxButton.OK);
                
                // This runs inside the monitor's own callback; disposing it stops further probes,
                // and the null lets a later accepted connection start a new monitor.
                if (m_SubsriptionConnectionMonitor != null)
                {
                    m_SubsriptionConnectionMonitor.Dispose();
                    m_SubsriptionConnectionMonitor = null;
                }
            }
        }       

        /// <summary>
        /// Passes isError false and cancelled-by-user true, so the running task keeps its status,
        /// waiting tasks become Canceled and the finished button is enabled.
        /// </summary>
        private void OnOperationCancelRequested(bool obj)
        {
            m_OperationSubscribtion.Dispose();
            ProgressInfoControl.CurrentInstance.IsLastTask = true;
            ChangeStatusAfterCancelOrFailedOperation(false, true);
            EventAggregator.GetEvent<OperationCompletedEvent>().Publish(true);
            DialogService.ShowInformationDialog(MessageResource.ExceptionCanceledByUser, MessageResource.OperationErrorCaption, MessageBoxButton.OK);
        }

        /// <summary>
        /// The count argument is ignored; a changed selection only makes the two
        /// selection-dependent commands re-evaluate their CanExecute.
        /// </summary>
        private void OnSourceObjectsChanged(int obj)
        {
            ((DelegateCommand)RestoreCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)SaveToDiskCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A non-empty string attaches and browses the database, while an empty one means detached
        /// and stops the monitor. Any exception not handled inside ends in the outer catch, which
        /// clears a non-empty connection string.
        /// </summary>
        private void OnConnectionChanged(string xiConnectionString)
        {
            try
            {
                // The current view is unloaded and the tab disabled before the service is
                // contacted, so nothing from the previous database stays visible while the new one
                // is checked.
                IsDatabaseAttached = !string.IsNullOrWhiteSpace(xiConnectionString);
                UnloadView();
                IsEnabled = false;

                if (IsDatabaseAttached)
                {
                    SetConnectionStringResult result;

                    try
                    {
                        // If the service rejects the string with an exception, the database is
                        // detached and the message shows the exception text and the string. The
                        // early return skips the outer catch, so no second dialog appears.
                        result = DataService.SetConnectionString(xiConnectionString);
                    }
                    catch (Exception ex)
                    {
                        DetachDatabase();
                        DialogService.ShowErrorDialog(string.Format(MessageResource.InvalidContentDatabase_1, string.Format("{0}{1}{2}", ex.Message, Environment.NewLine, xiConnectionString)));
                        return;
                    }

                    // Set before the validity check so the restore command's CanExecute reflects
                    // the new database.
                    IsAlienDatabase = result.AlienDatabase;

                    // An empty session id from the service means the database was not accepted as
                    // a content database. It is then detached again and the connection string
                    // cleared instead of browsing.
                    bool isRightDb = result.SessionId != Guid.Empty;

                    if (!isRightDb)
                    {
                        DetachDatabase();
                        DialogService.ShowErrorDialog(string.Format(MessageResource.InvalidContentDatabase_1, xiConnectionString));
                    }
                    else
                    {
                        // A foreign database is still browsed after a warning; only restore stays
                        // unavailable, through CanExecuteRestoreCommand.
                        if (IsAlienDatabase)
                            DialogService.ShowWarningDialog(string.Format(MessageResource.AlienContentDatabase));

                        // The tab is enabled before the data reload and navigation so the loaded
                        // view is usable at once; the monitor starts last, only for an accepted
                        // database.
                        IsEnabled = true;
                        
                        ReloadData();
                        ShowViewByUrlCommand.Execute("/SiteCollectionView");
                        StartConnectionMonitor();
                    }                    
                }
                else if (m_SubsriptionConnectionMonitor != null)
                {
                    // Reached only when the string is empty: a detach or cleared connection stops
                    // polling, so no dropped-connection dialog appears for a database that is no
                    // longer used.
                    m_SubsriptionConnectionMonitor.Dispose();
                    m_SubsriptionConnectionMonitor = null;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from unloading, reloading or navigating; the message is
                // formatted with the exception text.
                DialogService.ShowErrorDialog(
                    string.Format(MessageResource.OperationErrorText, ex.Message), 
                    MessageResource.OperationErrorCaption, 
                    MessageBoxButton.OK);

                // Only a non-empty string is reset, so a failure while handling a detach does not
                // clear the connection again.
                if (!string.IsNullOrWhiteSpace(xiConnectionString))
                {
                    // Set to empty to reset connection
                    ApplicationDataContext.Instance.ConnectionString = string.Empty;
                }
            }
        }

        /// <summary>
        /// The argument is ignored; leaving the application only removes the four event
        /// subscriptions.
        /// </summary>
        private void OnApplicationExit(bool exit)
        {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Only Progress and Waiting tasks are changed. For statuses Completed, Progress, Waiting,
        /// Waiting, isError true gives Completed, Error, Canceled, Canceled. With isError false the
        /// second task stays Progress. A user cancel also enables the finished button and shows the
        /// cancel message.
        /// </summary>
        private void ChangeStatusAfterCancelOrFailedOperation(bool isError, bool isCancelledByUser)
        {
            if (isCancelledByUser)
            {
                ProgressInfoControl.CurrentInstance.SetFinishedButtonStatus(true);
                ProgressInfoControl.CurrentInstance.CurrentTask = MessageResource.ExceptionCanceledByUser;
            }

            foreach (var taskInfoItem in ProgressInfoControl.CurrentInstance.TaskList)
            {
                switch (taskInfoItem.TaskStatus)
                {
                    case TaskStatus.Progress:
                        if (isError)
                        {
                            taskInfoItem.TaskStatus = TaskStatus.Error;
                        }
                        break;
                    case TaskStatus.Waiting:
                        taskInfoItem.TaskStatus = TaskStatus.Canceled;
                        break;
                }
            }
        }

        #endregion // Methods

        #region Commands

        /// <summary>
        /// Each command property setter raises PropertyChanged only when the reference changes, so
        /// assigning the same command again does not rebind.
        /// </summary>
        public ICommand RestoreCommand
        {
            get { return m_RestoreCommand; }
            set
            {
                if (m_RestoreCommand != value)
                {
                    m_RestoreCommand = value;
                    RaisePropertyChanged(() => RestoreCommand);
                }
            }
        }

        public ICommand SaveToDiskCommand
        {
            get { return m_SaveToDiskCommand; }
            set
            {
                if (m_SaveToDiskCommand != value)
                {
                    m_SaveToDiskCommand = value;
                    RaisePropertyChanged(() => SaveToDiskCommand);
                }
            }
        }

        public ICommand ShowSiteCollectionViewCommand
        {
            get { return m_ShowSiteCollectionViewCommand; }
            set
            {
                if (m_ShowSiteCollectionViewCommand != value)
                {
                    m_ShowSiteCollectionViewCommand = value;
                    RaisePropertyChanged(() => ShowSiteCollectionViewCommand);
                }
            }
        }

        public ICommand ShowSiteViewCommand
        {
            get { return m_ShowSiteViewCommand; }
            set
            {
                if (m_ShowSiteViewCommand != value)
                {
                    m_ShowSiteViewCommand = value;
                    RaisePropertyChanged(() => ShowSiteViewCommand);
                }
            }
        }

        public ICommand ShowListViewCommand
        {
            get { return m_ShowListViewCommand; }
            set
            {
                if (m_ShowListViewCommand != value)
                {
                    m_ShowListViewCommand = value;
                    RaisePropertyChanged(() => ShowListViewCommand);
                }
            }
        }

        public ICommand ShowLibraryViewCommand
        {
            get { return m_ShowLibraryViewCommand; }
            set
            {
                if (m_ShowLibraryViewCommand != value)
                {
                    m_ShowLibraryViewCommand = value;
                    RaisePropertyChanged(() => ShowLibraryViewCommand);
                }
            }
        }

        public ICommand ShowFolderViewCommand
        {
            get { return m_ShowFolderViewCommand; }
            set
            {
                if (m_ShowFolderViewCommand != value)
                {
                    m_ShowFolderViewCommand = value;
                    RaisePropertyChanged(() => ShowFolderViewCommand);
                }
            }
        }

        public ICommand ShowListItemViewCommand
        {
            get { return m_ShowListItemViewCommand; }
            set
            {
                if (m_ShowListItemViewCommand != value)
                {
                    m_ShowListItemViewCommand = value;
                    RaisePropertyChanged(() => ShowListItemViewCommand);
                }
            }
        }

        public ICommand ShowDocumentViewCommand
        {
            get { return m_ShowDocumentViewCommand; }
            set
            {
                if (m_ShowDocumentViewCommand != value)
                {
                    m_ShowDocumentViewCommand = value;
                    RaisePropertyChanged(() => ShowDocumentViewCommand);
                }
            }
        }

        /// <summary>
        /// Set once in InitState with no CanExecute predicate, so it is always executable.
        /// </summary>
        public ICommand DatabaseAttachCommand { get; private set; }

        /// <summary>
        /// Shows the restore job dialog, then picks a path. If any task is a site collection, the
        /// targets are validated through the service, and on validation errors the user edits
        /// destinations in a loop. Without a site collection, the existing-data check runs and the
        /// user confirms an overwrite.
        /// </summary>
        private void ExecuteRestoreCommand()
        {
            var restoreJobView = new Views.Restore.RestoreJobView()
            {
                Owner = Application.Current.MainWindow
            };

            bool? dialogResult = restoreJobView.ShowDialog();

            if (dialogResult.GetValueOrDefault() == false)
                return;

            // Requests are built for every restore task, not only the site collections, once any
            // site collection is present.
            if (ApplicationDataContext.Instance.RestoreTasks.Any(t => t.ObjectType == typeof(SiteCollection)))
            {
                var requests = ApplicationDataContext.Instance.RestoreTasks
                      .Select(t => new ValidateTargetRequest
                      {
                          SourceObjectId = t.ObjectId,
                          RootObjectId = t.RootObjectId,
                          TargetUrl = new Uri(t.TargetLocation).Append(t.RelativeUrl).OriginalString
                      })
                      .ToArray();

                ValidateTargetResult[] validateTargetResults = DataService.ValidateSiteCollectionTargets(requests);

                // A target counts as a problem when its managed path is missing, an object with
                // the same id exists, or the target URL is already taken.
                bool hasErrors = validateTargetResults.Any(r => r.IsManagedPathMissed || r.IsExistWithSameId || r.IsTargetExist);

                if (hasErrors)
                {
                    // The loop only repeats through the continue below, when the user chooses to
                    // change destinations; every other path returns.
                    do
                    {
                        var vm = new Views.Restore.ValidateSiteCollectionTargetDialog(Application.Current.MainWindow, validateTargetResults);
                        bool? result = vm.ShowDialog();

                        // Closing or cancelling the validation dialog ends the restore without
                        // starting anything.
                        if (result.GetValueOrDefault() == false)
                            return;

                        var validatedData = vm.Data;

                        if (validatedData.Any())
                        {
                            var siteCollectionResults = new List<string>();

                            foreach (ValidateTargetResult result2 in validatedData)
                            {
                                var request = ApplicationDataContext.Instance.RestoreTasks.FirstOrDefault(t => result2.SourceObjectId == t.ObjectId);

                                if (request != null)
                                {
                                    // The relative URL is built from the chosen managed path. Name
                                    // "sites" with wildcard inclusion and target name "hr" gives
                                    // "/sites/hr". Name "teams" without wildcard gives "/teams/".
                                    // An empty name without wildcard gives "/".
                                    request.RelativeUrl = (string.IsNullOrWhiteSpace(result2.SelectedManagedPath.Name) ? "/" : string.Format("/{0}/", result2.SelectedManagedPath.Name)) +
                                                       (result2.SelectedManagedPath.IsWildcardInclusion ? result2.TargetName : string.Empty);

                                    // Each adjusted request is checked on its own. A hit marks the
                                    // matching validation result, so it shows with an error if the
                                    // dialog is reopened, and adds its full URL to the warning
                                    // list.
                                    if (DataService.CheckObjectExists(new List<RestoreTaskInfo> { request }))
                                    {
                                        var item = validateTargetResults.FirstOrDefault(r => r.SourceObjectId == result2.SourceObjectId);
                                        if (item != null)
                                        {
                                            item.HasErrors = true;
                                        }

                                        // The trailing slash is trimmed because RelativeUrl always
                                        // starts with one, avoiding a double slash.
                                        siteCollectionResults.Add(request.TargetLocation.TrimEnd('/') + request.RelativeUrl);
                                    }
                                }
                            }

                            if (siteCollectionResults.Any())
                            {
                                // The warning, the list of URLs and the question are separated by
                                // blank lines, since the fourth argument, a new line, is used
                                // twice per gap.
                                string text = string.Format("{0}{3}{3}{1}{3}{3}{2}",
                                    MessageResource.ExistingSiteCollectionsOverwrittenWarning,
                                    string.Join(Environment.NewLine, siteCollectionResults),
                                    MessageResource.ChangeSelectedRestoreDestinationQuestion,
                                    Environment.NewLine);

                                // Yes reopens the dialog to change destinations. No asks once more
                                // about overwriting and continues unless that answer is No. Cancel
                                // ends the restore.
                                MessageBoxResult result3 = DialogService.ShowQuestionDialog(text, MessageBoxButton.YesNoCancel);

                                if (result3 == MessageBoxResult.Yes)
                                    continue;

                                if (result3 != MessageBoxResult.No || DialogService.ShowQuestionDialog(MessageResource.DataWillBeOverwritten) == MessageBoxResult.No)
                                {
                                    return;
                                }
                            }
                        }

                        // For targets that should reuse an existing site collection, the relative
                        // URL becomes the unescaped path of the existing URL for the same id.
                        var existingData = vm.ExistingSiteCollectionsData;

                        if (existingData.Any())
                        {
                            foreach (ValidateTargetResult existing in existingData)
                            {
                                var request = ApplicationDataContext.Instance.RestoreTasks.FirstOrDefault(t => existing.SourceObjectId == t.ObjectId);

                                if (request != null)
                                {
                                    request.RelativeUrl = new Uri(existing.ExistingIdUrl).GetComponents(UriComponents.Path, UriFormat.Unescaped);
                                }
                            }
                        }

                        // Reached after the user accepts the destinations, with or without a
                        // confirmed overwrite.
                        ExecuteOperation(Operation.Restore);
                        return;
                    }
                    while (true);
                }
                else
                {
                    // Site collection targets with no validation problems restore without an
                    // overwrite question.
                    ExecuteOperation(Operation.Restore);
                    return;
                }
            }

            // The existence check runs over all restore tasks; the overwrite question is asked
            // only when something exists, and only Yes starts the restore.
            if (!CheckTargetObjectExist() || DialogService.ShowQuestionDialog(MessageResource.DataWillBeOverwritten) == MessageBoxResult.Yes)
            {
                ExecuteOperation(Operation.Restore);
            }
        }

        /// <summary>
        /// Restore is allowed only for a non-foreign database with a non-empty selection in which
        /// every object is restorable; a null or empty selection gives false.
        /// </summary>
        private bool CanExecuteRestoreCommand()
        {
            bool res = false;

            if (!IsAlienDatabase)
            {
                var sourceObjects = ApplicationDataContext.Instance.SourceObjects;
                res = sourceObjects != null && sourceObjects.Count > 0 && sourceObjects.All(o => o.IsRestorable);
            }

            return res;
        }

        /// <summary>
        /// Shows the save-to-disk job dialog and then a folder browser. It assigns the chosen
        /// folder to every save task and asks before overwriting any file that already exists.
        /// </summary>
        private void ExecuteSaveToDiskCommand()
        {
            var saveToDiskJobView = new Views.SaveToDisk.SaveToDiskJobView()
            {
                Owner = Application.Current.MainWindow,
            };
            bool? dialogResult = saveToDiskJobView.ShowDialog();

            if (dialogResult.GetValueOrDefault() == false)
                return;

            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.MyComputer,
                Description = MessageResource.SelectTargetFolder
            };

            // The folder browser reopens until a path passes the save-to-disk check; cancelling it
            // at any point ends the command.
            do
            {
                if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
            }
            while (!Tools.IsPathValidForSaveToDisk(folderBrowserDialog.SelectedPath));

            bool isAnyFileExist = false;
            // Every task gets the folder; the existence check stops after the first existing file,
            // but the assignment continues for all tasks.
            foreach (var Task in ApplicationDataContext.Instance.SaveToDiskTasks)
            {
                Task.Folder = folderBrowserDialog.SelectedPath;

                if (!isAnyFileExist && File.Exists(Path.Combine(Task.Folder, Task.DocumentName)))
                    isAnyFileExist = true;
            }

            if (!isAnyFileExist || DialogService.ShowQuestionDialog(string.Format(MessageResource.FilesWillBeOverwritten)) == MessageBoxResult.Yes)
            {
                ExecuteOperation(Operation.SaveToDisk);
            }
        }

        /// <summary>
        /// True when at least one selected object is a list item marked as a document; other
        /// selected objects do not block saving.
        /// </summary>
        private static bool CanExecuteSaveToDiskCommand()
        {
            var sourceObjects = ApplicationDataContext.Instance.SourceObjects;

            if (sourceObjects != null && sourceObjects.Count > 0)
            {
                return sourceObjects.Any(i => i is SharePoint.Contract.Data.ListItem && (i as SharePoint.Contract.Data.ListItem).IsDocument);
            }
            return false;
        }

        /// <summary>
        /// Records the operation before counting, so CurrentOperation changes even when there is
        /// nothing to run and the method returns early.
        /// </summary>
        private void ExecuteOperation(Operation operation)
        {
            ApplicationDataContext.Instance.CurrentOperation = operation;
            int tasksCount = operation == ObteZo.ClientInfrastructure.Enums.Operation.SaveToDisk ? ApplicationDataContext.Instance.SaveToDiskTasks.Count : ApplicationDataContext.Instance.RestoreTasks.Count; 
            if (tasksCount == 0)
                return;

            try
            {
                // If the progress list cannot be built, a generic error is shown and no
                // subscription is made.
                InitProgressInfoControl(operation);
            }
            catch
            {
                DialogService.ShowErrorDialog(MessageResource.OperationErrorText, MessageResource.OperationErrorCaption, MessageBoxButton.OK);
                return;
            }

            // Index of the task whose result the next OnNext reports; the observer closures below
            // capture and advance it.
            int taskIndex = 0;

            ////in the only one task case we possibility not to start any operation but return from event subscriber with Complete's message
            if (ProgressInfoControl.CurrentInstance.TaskList.Count == 1)
            {
                EventAggregator.GetEvent<LastTaskStartedEvent>().Publish(true);
            }

            // Work starts only when the observable is subscribed below, and results are marshalled
            // to the dispatcher so progress updates run on the UI thread.
            var operationObservable = Observable
                .Create<TaskResult>(TaskFactory.TaskSubscribe)
                .ObserveOnDispatcher();

            // Records whether any task reported Error or Canceled, so the completion message can
            // report failure even though the sequence ended normally.
            bool isGotError = false;
            // Each OnNext reports the result of the task at taskIndex, in task-list order. Error
            // and Canceled both mark that task Failed, and any other result leaves its status
            // unchanged. After handling a result, the next task is marked InProgress.
            var operationObserver = Observer.Create<TaskResult>(r =>
            {
                switch (r)
                {
                    case TaskResult.Completed:
                    case TaskResult.CompletedWithWarnings:
                        ProgressInfoControl.CurrentInstance.TaskList[taskIndex].TaskStatus = TaskStatus.Completed;
                        break;
                    case TaskResult.Error:
                    case TaskResult.Canceled:
                        ProgressInfoControl.CurrentInstance.TaskList[taskIndex].TaskStatus = TaskStatus.Error;
                        isGotError = true;
                        break;
                }

                // LastTaskStartedEvent fires when the index reaches the last task. With three
                // tasks, it fires after the second result, when the third task begins; a single
                // task has already had it published above.
                ++taskIndex;
                if (taskIndex < tasksCount)
                {
                    if (taskIndex == tasksCount - 1)
                    {
                        //it is last task
                        EventAggregator.GetEvent<LastTaskStartedEvent>().Publish(true);
                    }
                    TaskInfoItem nextTask = ProgressInfoControl.CurrentInstance.TaskList[taskIndex];
                    ProgressInfoControl.CurrentInstance.CurrentTask = nextTask.TaskName;
                    nextTask.TaskStatus = TaskStatus.Progress;
                }

                // Multiplying before dividing keeps integer precision: with 3 tasks, one result
                // gives 1*100/3 = 33, and the last gives 100.
                ProgressInfoControl.CurrentInstance.TotalProgressValue = taskIndex * 100 / tasksCount;
            },
                ex =>
                {
                    // A stream error marks the task at the current index as Error and prefers the
                    // detail message of a SharePoint fault over the exception text.
                    ProgressInfoControl.CurrentInstance.TaskList[taskIndex].TaskStatus = TaskStatus.Error;
                    var fault = ex as FaultException<SharePointExceptionData>;
                    string message = fault == null ? ex.Message : fault.Detail.Message;
                    string completeMessage = string.Format("{0}\n{1}", message, MessageResource.OperationErrorText);

                    // This marks waiting tasks Canceled and enables the finished button; the
                    // cancel text it sets as current task is replaced by the error message two
                    // steps later.
                    ChangeStatusAfterCancelOrFailedOperation(true, true);

                    DialogService.ShowErrorDialog(completeMessage, MessageResource.OperationErrorCaption, MessageBoxButton.OK);

                    ProgressInfoControl.CurrentInstance.CurrentTask = completeMessage;
                    // IsLastTask is set for restore only; save-to-disk leaves it as
                    // InitProgressInfoControl set it.
                    if (operation != ObteZo.ClientInfrastructure.Enums.Operation.SaveToDisk)
                    {
                        ProgressInfoControl.CurrentInstance.IsLastTask = true;
                    }

                    EventAggregator.GetEvent<OperationCompletedEvent>().Publish(true);
                },
                () =>
                {
                    // The sequence ended normally, but a task that reported Error or Canceled
                    // still turns the final text into the error message.
                    ProgressInfoControl.CurrentInstance.CurrentTask = isGotError ? MessageResource.OperationErrorText : MessageResource.OperationSucceeded;
                    EventAggregator.GetEvent<OperationCompletedEvent>().Publish(true);
                });

            // Progress state is announced before subscribing, so the progress view is active
            // before the first result can arrive.
            EventAggregator.GetEvent<ProgressStateChangedEvent>().Publish(true);

            // Stored so a cancel request or a dropped connection can dispose it and stop further
            // result handling.
            m_OperationSubscribtion = operationObservable.Subscribe(operationObserver);
        }

        /// <summary>
        /// Sends all restore tasks in one service call and returns whether any target already has
        /// data.
        /// </summary>
        private bool CheckTargetObjectExist()
        {
            ObservableCollectionRange<RestoreTaskInfo> objects = ApplicationDataContext.Instance.RestoreTasks;
            bool dataAlreadyExist = DataService.CheckObjectExists(objects);

            return dataAlreadyExist;
        }

        /// <summary>
        /// Rebuilds the progress list from the current operation's tasks. Each task's number is its
        /// one-based position, found through IndexOf, so the same object listed twice gets the
        /// number of its first occurrence.
        /// </summary>
        private static void InitProgressInfoControl(Operation operation)
        {
            ProgressInfoControl.CurrentInstance.TaskList.Clear();
            ProgressInfoControl.CurrentInstance.TotalProgressValue = 0;
            ProgressInfoControl.CurrentInstance.ProgressValue = 0;

            if (operation == ObteZo.ClientInfrastructure.Enums.Operation.SaveToDisk)
            {
                var objects = ApplicationDataContext.Instance.SaveToDiskTasks;

                foreach (var task in objects)
                {
                    ProgressInfoControl.CurrentInstance.TaskList.Add(new TaskInfoItem
                    {
                        TaskNumber = objects.IndexOf(task) + 1,
                        TaskName = Path.Combine(task.Folder, task.DocumentName),
                        TaskStatus = TaskStatus.Waiting
                    });
                }
            }
            else
            {
                var objects = ApplicationDataContext.Instance.RestoreTasks;

                foreach (var task in objects)
                {
                    ProgressInfoControl.CurrentInstance.TaskList.Add(new TaskInfoItem
                    {
                        TaskNumber = objects.IndexOf(task) + 1,
                        TaskName = string.Format("{0} [{1}]", task.OriginalLocation ?? string.Empty, task.ObjectTitle ?? string.Empty),
                        TaskStatus = TaskStatus.Waiting
                    });
                }
            }

            // The first entry needs a non-empty list; ExecuteOperation returns earlier on zero
            // tasks, and any exception here is caught around the call.
            ProgressInfoControl.CurrentInstance.TaskList[0].TaskStatus = TaskStatus.Progress;
            ProgressInfoControl.CurrentInstance.CurrentTask = ProgressInfoControl.CurrentInstance.TaskList[0].TaskName;
            ProgressInfoControl.CurrentInstance.JobCompleted = false;
            ProgressInfoControl.CurrentInstance.IsLastTask = false;
            ProgressInfoControl.CurrentInstance.SetFinishedButtonStatus(false);
        }

        /// <summary>
        /// Each navigation command clears the current parent, so the target view opens at its top
        /// level instead of under a previously selected object.
        /// </summary>
        private void ExecuteShowSiteCollectionViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ShowViewByUrlCommand.Execute("/SiteCollectionView");
        }

        private void ExecuteShowSiteViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ShowViewByUrlCommand.Execute("/WebSiteView");
        }

        private void ExecuteShowListViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            // The list and list item views clear the library flag and the library and document
            // views set it; the site collection, site and folder views leave it unchanged.
            ApplicationDataContext.Instance.IsLibraryOrDocumentView = false;
            ShowViewByUrlCommand.Execute("/ListView");
        }

        private void ExecuteShowLibraryViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ApplicationDataContext.Instance.IsLibraryOrDocumentView = true;
            ShowViewByUrlCommand.Execute("/LibraryView");
        }

        private void ExecuteShowFolderViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ShowViewByUrlCommand.Execute("/FolderView");
        }

        private void ExecuteShowListItemViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ApplicationDataContext.Instance.IsLibraryOrDocumentView = false;
            ShowViewByUrlCommand.Execute("/ListItemView");
        }

        private void ExecuteShowDocumentViewCommand()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
            ApplicationDataContext.Instance.IsLibraryOrDocumentView = true;
            ShowViewByUrlCommand.Execute("/DocumentView");
        }

        /// <summary>
        /// The whole step runs under SyncRoot, like DetachDatabase. The wizard gets true only when
        /// the stored connection string is exactly empty. Its result, even an empty one, is stored
        /// last, after the attached flag and, on an empty result, the disabled state are set.
        /// </summary>
        private void ExecuteDatabaseAttachCommand()
        {
            lock (ApplicationDataContext.Instance.SyncRoot)
            {
                string connectionString = ApplicationDataContext.Instance.ConnectionString == string.Empty
                    ? DialogService.ShowDatabaseWizard(true)
                    : DialogService.ShowDatabaseWizard(false);

                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    IsDatabaseAttached = true;
                }
                else
                {
                    IsDatabaseAttached = false;
                    IsEnabled = false;
                }

                ApplicationDataContext.Instance.ConnectionString = connectionString;
            }
        }

        #endregion

        public ICommand ExploreLogFilesCommand { get; private set; }

        /// <summary>
        /// Opens Windows Explorer at the log directory the helper returns.
        /// </summary>
        private void ExploreLogFiles()
        {
            Process.Start("explorer.exe", DirectoryHelper.GetLogDirectory());
        }
    }
}
