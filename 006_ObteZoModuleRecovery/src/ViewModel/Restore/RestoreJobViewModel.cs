// ReSharper disable CheckNamespace

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security;
using System.ServiceModel;
using System.Windows;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.ModuleRecovery.Views.Restore;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;
using ObteZo.SharePoint.Resources;
using ObteZo.Framework;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.ModuleRecovery.ViewModel.Restore
{
    /// <summary>
    /// View model for the restore job window. It turns the chosen source objects into
    /// RestoreTaskInfo rows and asks the data service for each object's original parent location to
    /// prefill targets. It lets the user remove rows or pick targets, and on completion it copies
    /// the rows into ApplicationDataContext.Instance.RestoreTasks.
    /// </summary>
    public class RestoreJobViewModel : NotificationObject
    {
        // Ref
        protected readonly IEventAggregator EventAggregator;
        protected readonly IDataService DataService;
        protected readonly IDialogService DialogService;

        // Ivar
        private ObservableCollectionRange<RestoreTaskInfo> m_Data;
        private ICommand m_CompleteConfigurationCommand;
        private ICommand m_RemoveTaskCommand;
        private ICommand m_SelectTargetCommand;
        private bool m_IsCompleted;
        private Window m_View;
        private bool m_Busy;

        /// <summary>
        /// In the designer the constructor returns early, so no services are resolved, no commands
        /// exist and Data stays null.
        /// </summary>
        public RestoreJobViewModel()
        {
            DependencyObject xiDependencyObject = new DependencyObject();
            if (DesignerProperties.GetIsInDesignMode(xiDependencyObject))
            {
                return;
            }

            IServiceLocator locator = ServiceLocator.Current;
            EventAggregator = locator.GetInstance<IEventAggregator>();
            DataService = locator.GetInstance<IDataService>();
            DialogService = locator.GetInstance<IDialogService>();
            Busy = false;
            InitCommands();
            // Clearing the shared RestoreTasks list here means a job that closes without
            // completing leaves it empty rather than holding tasks from an earlier run.
            ApplicationDataContext.Instance.RestoreTasks.Clear();

            Data = new ObservableCollectionRange<RestoreTaskInfo>();
            // Every add, remove or reset of the rows re-raises IsValid, so anything bound to it is
            // re-evaluated after each row change.
            Data.CollectionChanged += Data_CollectionChanged;
        }

        private void Data_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(() => IsValid);
        }

        /// <summary>
        /// Commands are created once, in the constructor. RemoveTask and SelectTarget receive the
        /// row they act on as the command parameter.
        /// </summary>
        private void InitCommands()
        {
            CompleteConfigurationCommand = new DelegateCommand(ExecuteCompleteConfigurationCommand);
            RemoveTaskCommand = new DelegateCommand<RestoreTaskInfo>(ExecuteRemoveTaskCommand);
            SelectTargetCommand = new DelegateCommand<RestoreTaskInfo>(ExecuteSelectTargetCommand);
        }

        #region Public Properties

        /// <summary>
        /// Replacing the collection raises both Data and IsValid, because validity depends on the
        /// new rows.
        /// </summary>
        public ObservableCollectionRange<RestoreTaskInfo> Data
        {
            get { return m_Data; }
            private set
            {
                if (m_Data != value)
                {
                    m_Data = value;
                    RaisePropertyChanged(() => Data);
                    RaisePropertyChanged(() => IsValid);
                }
            }
        }


        /// <summary>
        /// True only when there is at least one task and every task has a non-blank TargetLocation.
        /// For example, three tasks with one empty target give false, and an empty list gives
        /// false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (Data.Count > 0)
                {
                    return !Data.Any(t => string.IsNullOrWhiteSpace(t.TargetLocation));
                }
                return false;
            }
        }

        /// <summary>
        /// Raises a change only when the value actually differs, so repeated sets to the same value
        /// are silent.
        /// </summary>
        public bool Busy
        {
            get { return m_Busy; }
            set
            {
                if (m_Busy != value)
                {
                    m_Busy = value;
                    RaisePropertyChanged(() => Busy);
                }
            }
        }

        #endregion

        /// <summary>
        /// Builds one RestoreTaskInfo per entry in ApplicationDataContext.Instance.SourceObjects,
        /// copying identity and location fields. The target starts empty, and the parent id and
        /// parent URL fall back to Guid.Empty and an empty string for objects without a parent. The
        /// sending window is kept for the target dialog's owner and for the close-button calls.
        /// </summary>
        public void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            m_View = sender as Window;
            ObservableCollectionRange<SharePointObject> xiSourceObjects = ApplicationDataContext.Instance.SourceObjects;
            var restoreTasks = xiSourceObjects.Select(o =>
                                                          {
                                                              RestoreTaskInfo taskInfo =
                                                                  new RestoreTaskInfo();
                                                              taskInfo.ObjectTitle = o.Title;
                                                              taskInfo.ObjectDescription = o.Description;
                                                              taskInfo.ObjectId = o.Id;
                                                              taskInfo.RootObjectId = o.RootObjectId;
                                                              taskInfo.ParentObjectId = o.Parent == null
                                                                                            ? Guid.Empty
                                                                                            : o.Parent.Id;
                                                              // Both branches yield o.ListId, so the list id is
                                                              // copied unchanged.
                                                              taskInfo.ListId = o.ListId == Guid.Empty ? Guid.Empty : o.ListId;
                                                              taskInfo.IsRootWeb = o.IsRootWebSite;
                                                              taskInfo.IsFolder = o.IsFolder;
                                                              taskInfo.ParentWebSiteId = o.ParentWebId;
                                                              taskInfo.OriginalLocation = o.Url;
                                                              taskInfo.RelativeUrl = o.RelativeUrl;
                                                              taskInfo.TargetLocation = String.Empty;
                                                              // ObjectType stores the runtime type of the source
                                                              // object. GetParentInfo and the target dialog pick
                                                              // their service calls by comparing against it.
                                                              taskInfo.ObjectType = o.GetType();
                                                              taskInfo.ParentUrl = o.Parent == null ? String.Empty : o.Parent.Url;
                                                              return taskInfo;
                                                          }).ToArray();
            LoadData(restoreTasks);
        }

        /// <summary>
        /// Prefills targets asynchronously, with Busy set before subscribing and cleared on
        /// completion or error. On success, each task's TargetLocation becomes the OriginParentUrl
        /// of the result entry with the same ObjectId, or empty if none matches. A null result adds
        /// no rows at all.
        /// </summary>
        public void LoadData(RestoreTaskInfo[] xiRestoreTasks)
        {
            var observer = Observer.Create<OriginParentInfo[]>(result =>
                                                                   {
                                                                       if (result != null)
                                                                       {
                                                                           foreach (var taskInfo in xiRestoreTasks)
                                                                           {
                                                                               OriginParentInfo parentInfo =
                                                                                   result.FirstOrDefault(o => o.ObjectId == taskInfo.ObjectId);
                                                                               // ReSharper disable ConditionIsAlwaysTrueOrFalse
                                                                               taskInfo.TargetLocation = parentInfo != null
                                                                                                             ? parentInfo.OriginParentUrl
                                                                                                             : String.Empty;
                                                                               //ReSharper restore ConditionIsAlwaysTrueOrFalse
                                                                           }
                                                                           // Rows are added only after their targets are set,
                                                                           // so the IsValid raised by this add already sees the
                                                                           // prefilled targets.
                                                                           Data.AddRange(xiRestoreTasks);
                                                                       }
                                                                       // The close button is enabled once the load ends,
                                                                       // both here and in the error handler.
                                                                       UI.EnableCloseButton(m_View);
                                                                   }, ex =>
                                                                          {
                                                                              String message = ex.Message;
                                                                              // For a SharePoint fault, the message carried in the
                                                                              // fault detail replaces the generic exception
                                                                              // message shown in the error dialog.
                                                                              if (ex is FaultException<SharePointExceptionData>)
                                                                              {
                                                                                  message = (ex as FaultException<SharePointExceptionData>).Detail.Message;
                                                                              }
                                                                              Busy = false;
                                                                              DialogService.ShowErrorDialog(message, MessageResource.OperationErrorCaption, MessageBoxButton.OK);
                                                                              UI.EnableCloseButton(m_View);
                                                                          }
                                                                          , () =>
                                                                            {
                                                                                Busy = false;
                                                                            });
            Busy = true;
            GetParentInfo(xiRestoreTasks).SubscribeSafe(observer);
        }


        /// <summary>
        /// The service call is chosen from the first task's ObjectType only, so every task in the
        /// array goes to that one call. An empty array makes First throw, and a type other than the
        /// four handled yields null.
        /// </summary>
        private IObservable<OriginParentInfo[]> GetParentInfo(RestoreTaskInfo[] xiRestoreTasks)
        {
            IObservable<OriginParentInfo[]> xiResult = null;
            Type xiObjectType = xiRestoreTasks.First().ObjectType;
            
            if (xiObjectType == typeof(SiteCollection))
            {
                xiResult = DataService.GetSiteCollectionOriginParentInfoAsync(xiRestoreTasks);
            }
            else if (xiObjectType == typeof(WebSite))
            {
                xiResult = DataService.GetWebSiteOriginParentInfoAsync(xiRestoreTasks);
            }
            else if (xiObjectType == typeof (List))
            {
                xiResult = DataService.GetListOriginParentInfoAsync(xiRestoreTasks);
            }
            else if (xiObjectType == typeof (ListItem))
            {
                xiResult = DataService.GetListItemOriginParentInfoAsync(xiRestoreTasks);
            }

            return xiResult;
        }

        /// <summary>
        /// On close, DialogResult mirrors the completed flag, so the caller sees true only if the
        /// complete command ran before the window closed.
        /// </summary>
        public void OnViewClosing(object xiSender, CancelEventArgs xiEventArgs)
        {
            Window xiView = xiSender as Window;
            if (xiView != null)
            {
                xiView.DialogResult = m_IsCompleted;
            }
        }


        /// <summary>
        /// The command setters raise change notification, though each command is assigned once, in
        /// InitCommands.
        /// </summary>
        public ICommand CompleteConfigurationCommand
        {
            get { return m_CompleteConfigurationCommand; }
            set
            {
                if (m_CompleteConfigurationCommand != value)
                {
                    m_CompleteConfigurationCommand = value;
                    RaisePropertyChanged(() => CompleteConfigurationCommand);
                }
            }
        }

        /// <summary>
        /// Replaces the shared RestoreTasks with the current rows and marks the job completed. It
        /// does not close the window; the closing handler later turns the flag into DialogResult.
        /// </summary>
        private void ExecuteCompleteConfigurationCommand()
        {
            ApplicationDataContext.Instance.RestoreTasks.Clear();
            ApplicationDataContext.Instance.RestoreTasks.AddRange(Data);
            m_IsCompleted = true;
        }

        public ICommand RemoveTaskCommand
        {
            get { return m_RemoveTaskCommand; }
            set
            {
                if (m_RemoveTaskCommand != value)
                {
                    m_RemoveTaskCommand = value;
                    RaisePropertyChanged(() => RemoveTaskCommand);
                }
            }
        }

        /// <summary>
        /// Removing a row raises CollectionChanged, which in turn re-raises IsValid.
        /// </summary>
        private void ExecuteRemoveTaskCommand(RestoreTaskInfo restoreTaskInfo)
        {
            Data.Remove(restoreTaskInfo);
        }

        public ICommand SelectTargetCommand
        {
            get { return m_SelectTargetCommand; }
            set
            {
                if (m_SelectTargetCommand != value)
                {
                    m_SelectTargetCommand = value;
                    RaisePropertyChanged(() => SelectTargetCommand);
                }
            }
        }

        /// <summary>
        /// Opens the target picker owned by the job window. The dialog writes the chosen URL into
        /// the task it was given, and Data.Refresh runs only when ShowDialog returns true; a false
        /// or null result skips it.
        /// </summary>
        private void ExecuteSelectTargetCommand(RestoreTaskInfo xiRestoreTaskInfo)
        {
            SelectTargetDialog selectTargetDialog = new SelectTargetDialog(m_View, xiRestoreTaskInfo);
            bool? selected = selectTargetDialog.ShowDialog();
            if (selected.GetValueOrDefault() && selected.HasValue)
            {
                Data.Refresh();
            }
        }
    }
}
