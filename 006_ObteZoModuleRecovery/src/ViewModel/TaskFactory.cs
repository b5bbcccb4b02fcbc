/*
 * Runs the queued save-to-disk or restore tasks held in ApplicationDataContext on a background
 * task and reports each TaskResult to an IObserver<TaskResult>. TaskSubscribe creates the runner,
 * which starts work immediately in its constructor, and hands it back as an IDisposable. Dispose
 * only sets a flag that is checked before each task, so a task already running still finishes.
 * CurrentOperation selects the branch: save-to-disk forwards every result, while restore accepts
 * only Completed or CompletedWithWarnings and ends with OnError on anything else.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.ClientInfrastructure.Enums;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Resources;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.ModuleRecovery.ViewModel
{
    public class TaskFactory : IDisposable
    {
        #region Private members

        /// <summary>
        /// Written by Dispose on the caller's thread and read by the background loop before each
        /// task.
        /// </summary>
        private bool m_CancelRequested;

        #endregion

        #region Constructors

        internal TaskFactory(object taskObserver)
        {
            // The observer travels as the task's state object and is cast to IObserver<TaskResult>
            // on the background thread.
            Task.Factory.StartNew(TaskGenerator, taskObserver);
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            m_CancelRequested = true;
        }

        #endregion

        #region Private method

        private void TaskGenerator(object observer)
        {
            IObserver<TaskResult> taskObserver = (IObserver<TaskResult>)observer;

            if (ApplicationDataContext.Instance.CurrentOperation == Operation.SaveToDisk)
            {
                ObservableCollectionRange<SaveToDiskTaskInfo> saveToDiskTasks = ApplicationDataContext.Instance.SaveToDiskTasks;
                try
                {
                    foreach (SaveToDiskTaskInfo task in saveToDiskTasks)
                    {
                        // A cancelled run returns without calling OnCompleted or OnError, so the
                        // observer gets no final notification.
                        if (m_CancelRequested)
                            return;
                        TaskResult result = ServiceLocator.Current.GetInstance<IDataService>().SaveFileToDisk(task);
                        taskObserver.OnNext(result);
                    }
                    taskObserver.OnCompleted();
                }
                catch (Exception ex)
                {
                    taskObserver.OnError(ex);
                }
            }
            else
            {
                ObservableCollectionRange<RestoreTaskInfo> restoreTasks = ApplicationDataContext.Instance.RestoreTasks;
                // The first task's ObjectType decides which restore call is used for every task in
                // the list.
                Type sourceType = restoreTasks[0].ObjectType;
                try
                {
                    foreach (RestoreTaskInfo task in restoreTasks)
                    {
                        if (m_CancelRequested)
                            return;
                        TaskResult result = InvokeRestoreOperation(sourceType, task);
                        if (result == TaskResult.Completed || result == TaskResult.CompletedWithWarnings)
                        {
                            taskObserver.OnNext(result);
                        }
                        else
                        {                            
                            // Throwing here lands in the catch below, so the first failed restore
                            // skips the remaining tasks and is reported through OnError.
                            throw new Exception(MessageResource.OperationErrorText);
                        }
                    }
                    taskObserver.OnCompleted();
                }
                catch (Exception ex)
                {
                    taskObserver.OnError(ex);
                }
            }
        }

        /// <summary>
        /// Matches exact types only; a subclass or any other type raises InvalidOperationException
        /// naming the type.
        /// </summary>
        private static TaskResult InvokeRestoreOperation(Type sourceType, RestoreTaskInfo task)
        {            
            IServiceLocator locator = ServiceLocator.Current;
            IDataService service = locator.GetInstance<IDataService>();
            
            TaskResult result;
            if (sourceType == typeof(SiteCollection))
            {
                result = service.RestoreSiteCollection(task);
            }
            else if (sourceType == typeof(WebSite))
            {
                result = service.RestoreWebSite(task);
            }
            else if (sourceType == typeof(List))
            {
                result = service.RestoreList(task);
            }
            else if (sourceType == typeof(ListItem))
            {
                result = service.RestoreListItem(task);
            }
            else
            {
                throw new InvalidOperationException(string.Format(MessageResource.ErrorSourceObjectIsNotValid_1, sourceType));
            }

            return result;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Disposing the returned object requests cancellation of the running loop.
        /// </summary>
        public static IDisposable TaskSubscribe(object taskObserver)
        {
            var taskFactory = new TaskFactory(taskObserver);
            return taskFactory;
        }

        #endregion
    }
}
