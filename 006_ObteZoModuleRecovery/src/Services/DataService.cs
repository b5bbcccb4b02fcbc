/*
 * Connects the recovery module to a remote data service so it can list site collections, webs,
 * lists, folders and items, look up original parent information, check restore targets, and run
 * restore and save-to-disk tasks. Most calls forward to ECM360DataServiceProxy through one of two
 * wrappers. The sync wrapper only logs and rethrows. The async-guarded wrapper also shares the
 * m_AsyncGuard flag, so one such call runs per instance at a time and a call that arrives
 * meanwhile gets its default value instead. The ...Async methods run the same work on a background
 * thread through Rx ToAsync and deliver the result on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using ObteZo.ClientInfrastructure.Core;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Extensions;

namespace ObteZo.ModuleRecovery.Services
{
	/// <summary>
	/// MEF hands this class to any importer of the IDataService contract.
	/// </summary>
	[System.ComponentModel.Composition.Export(typeof(IDataService))]
	public class DataService : DataServiceBase, IDataService
	{
		/// <summary>
		/// MEF builds the part with this parameterless constructor because no constructor is marked
		/// for importing.
		/// </summary>
		public DataService()
		{
		}

		/// <summary>
		/// Calls the given proxy instead of the service's channels.
		/// </summary>
		public DataService(DataServiceProxy xiProxy)
			: base(xiProxy)
		{
		}

		#region IDataService Members

		public SetConnectionStringResult SetConnectionString(string xiConnectionString)
		{
			// The call goes to DataServiceChecker rather than the proxy, but it still holds the
			// shared guard, so it returns null if another guarded call is running.
			return DoAsyncGuardedOperation(() => DataServiceChecker.SetConnectionString(xiConnectionString), (ex) => Singleton<Logger>.Instance.LogException(ex, "Setting connection string failed."), null);
		}

		public IObservable<SiteCollection[]> GetSiteCollectionsAsync()
		{
			// Unlike the other Async methods, this passes the proxy method straight to ToAsync, so
			// it skips the guard and the logging; a failure reaches subscribers only as OnError.
			var asyncMethod = Observable.ToAsync(ECM360DataServiceProxy.GetSiteCollections);

			// The delegate returned by ToAsync starts the work as soon as it is invoked, not on
			// subscribe, and a late subscriber still receives the cached result.
			var obs = asyncMethod().ObserveOnDispatcher();
			return obs;
		}

		public SiteCollection[] GetSiteCollections()
		{
			// Returns null, not an empty array, when another guarded call holds the flag.
			return
				DoAsyncGuardedOperation(ECM360DataServiceProxy.GetSiteCollections,
					(ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving site collections failed."), null);
		}

		public IObservable<OriginParentInfo[]> GetSiteCollectionOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks)
		{
			// The work runs through the guarded sync method below, so a busy guard yields a null
			// array in OnNext, and an exception rethrown by the wrapper arrives as OnError.
			var asyncMethod = Observable.ToAsync<RestoreTaskInfo[], OriginParentInfo[]>(GetSiteCollectionOriginParentInfo);

			var obs = asyncMethod(restoreTasks).ObserveOnDispatcher();
			return obs;
		}

		public OriginParentInfo[] GetSiteCollectionOriginParentInfo(RestoreTaskInfo[] restoreTasks)
		{
			// Only the ObjectIds are sent; with no handler given, failures are rethrown without
			// being logged.
			return DoAsyncGuardedOperation(
				() =>
				ECM360DataServiceProxy.GetSiteCollectionsWithOriginParent(
					restoreTasks.Select(t => t.ObjectId).ToArray()));
		}

		public IObservable<WebSite[]> GetWebSitesAsync(SharePointObject parent)
		{
			var asyncMethod = Observable.ToAsync<SharePointObject, WebSite[]>(GetWebSites);

			var obs = asyncMethod(parent).ObserveOnDispatcher();
			return obs;
		}

		private WebSite[] GetWebSites(SharePointObject parent)
		{
			// A null parent sends Guid.Empty as the parent id instead of failing.
			return DoAsyncGuardedOperation(
				() =>
				ECM360DataServiceProxy.GetWebSites(parent == null ? Guid.Empty : parent.Id),
					(ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving web sites failed."), null);
		}

		public IObservable<OriginParentInfo[]> GetWebSiteOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks)
		{
			var asyncMethod = Observable.ToAsync<RestoreTaskInfo[], OriginParentInfo[]>(GetWebSiteOriginParentInfo);

			var obs = asyncMethod(restoreTasks).ObserveOnDispatcher();
			return obs;
		}

		public OriginParentInfo[] GetWebSiteOriginParentInfo(RestoreTaskInfo[] restoreTasks)
		{
			return DoAsyncGuardedOperation(
				() =>
				ECM360DataServiceProxy.GetWebSiteWithOriginParentInfo(
					restoreTasks.Select(t => t.ObjectId).ToArray()));
		}

		public IObservable<List[]> GetListsAsync(SharePointObject parentWeb, bool? xiLibraryOnly)
		{
			var asyncMethod = Observable.ToAsync<SharePointObject, bool?, List[]>(GetLists);

			var obs = asyncMethod(parentWeb, xiLibraryOnly).ObserveOnDispatcher();
			return obs;
		}

		private List[] GetLists(SharePointObject parentWeb, bool? xiLibraryOnly)
		{
			// As with webs, a null parentWeb is sent as Guid.Empty, and xiLibraryOnly is passed
			// through unchanged, including null.
			return DoAsyncGuardedOperation(
				() =>
				ECM360DataServiceProxy.GetLists(parentWeb == null ? Guid.Empty : parentWeb.Id, xiLibraryOnly),
					(ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving lists failed."), null);
		}

		public IObservable<OriginParentInfo[]> GetListOriginParentInfoAsync(RestoreTaskInfo[] xiRestoreTasks)
		{
			var asyncMethod = Observable.ToAsync<RestoreTaskInfo[], OriginParentInfo[]>(GetListOriginParentInfo);

			var obs = asyncMethod(xiRestoreTasks).ObserveOnDispatcher();
			return obs;
		}

		public OriginParentInfo[] GetListOriginParentInfo(RestoreTaskInfo[] xiRestoreTasks)
		{
			return DoAsyncGuardedOperation(
				() => ECM360DataServiceProxy.GetListsWithOriginParentInfo(
					xiRestoreTasks.Select(t => t.ObjectId).ToArray()), (ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving lists' original parent info failed."), null);
		}

		public IObservable<ListItem[]> GetListItemsAsync(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly)
		{
			var asyncMethod = Observable.ToAsync<ListItemQueryState, bool?, ListItem[]>(GetListItems);

			var obs = asyncMethod(xioListItemQueryState, xiLibraryOnly).ObserveOnDispatcher();
			return obs;
		}

		public ListItem[] GetListItems(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly)
		{
			// Item, folder and folder-child queries use the unguarded wrapper, so they never
			// return null for a busy flag and can run alongside a guarded call.
			return DoSyncGuardedOperation(
				() => ECM360DataServiceProxy.GetListItems(xioListItemQueryState, xiLibraryOnly), (ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving list items failed."), null);
		}

		public IObservable<OriginParentInfo[]> GetListItemOriginParentInfoAsync(RestoreTaskInfo[] xiRestoreTasks)
		{
			var asyncMethod = Observable.ToAsync<RestoreTaskInfo[], OriginParentInfo[]>(GetListItemOriginParentInfo);

			var obs = asyncMethod(xiRestoreTasks).ObserveOnDispatcher();
			return obs;
		}

		private OriginParentInfo[] GetListItemOriginParentInfo(RestoreTaskInfo[] xiRestoreTasks)
		{
			// Items need more than their id to be located, so each task is turned into a
			// TaskRequest that carries its parent object, parent web and parent URL.
			return DoAsyncGuardedOperation(
				() =>
				ECM360DataServiceProxy.GetListItemsWithOriginParentInfo(
					xiRestoreTasks.Select(t =>
											new TaskRequest
												{
													ObjectId = t.ObjectId,
													ParentObjectId = t.ParentObjectId,
													ParentWebSiteId = t.ParentWebSiteId,
													ParentUrl = t.ParentUrl
												})
						.ToArray()), (ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving list items' original parent info failed."), null);
		}

		public IObservable<ListItem[]> GetFoldersAsync(ListItemQueryState xioListItemQueryState)
		{
			var asyncMethod = Observable.ToAsync<ListItemQueryState, ListItem[]>(GetFolders);

			var obs = asyncMethod(xioListItemQueryState).ObserveOnDispatcher();
			return obs;
		}

		public ListItem[] GetFolders(ListItemQueryState xioListItemQueryState)
		{
			return DoSyncGuardedOperation(
				() => ECM360DataServiceProxy.GetFolders(xioListItemQueryState), (ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving folders failed."), null);
		}

		public IObservable<ListItem[]> GetFolderChildrenAsync(ListItemQueryState xioListItemQueryState, Guid folderId)
		{
			var asyncMethod = Observable.ToAsync<ListItemQueryState, Guid, ListItem[]>(GetFolderChildren);

			var obs = asyncMethod(xioListItemQueryState, folderId).ObserveOnDispatcher();
			return obs;
		}

		public ListItem[] GetFolderChildren(ListItemQueryState xioListItemQueryState, Guid xiParentFolderId)
		{
			// xiParentFolderId is passed on as the folder whose direct children are wanted,
			// together with the shared query state.
			return DoSyncGuardedOperation(
				() => ECM360DataServiceProxy.GetListItemsByFolder(xioListItemQueryState, xiParentFolderId), (ex) => Singleton<Logger>.Instance.LogException(ex, "Retrieving folder's children failed."), null);
		}

		public ValidateTargetResult[] ValidateSiteCollectionTargets(ValidateTargetRequest[] validationRequests)
		{
			// With no handler, a failure is rethrown without logging, and a busy guard returns
			// null.
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.ValidateSiteCollectionTargets(validationRequests));
		}

		public TaskResult SaveFileToDisk(SaveToDiskTaskInfo saveToDiskTask)
		{
			// Returns default(TaskResult), which is Error, when the call is skipped by the guard.
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.SaveFileToDisk(saveToDiskTask.ParentWebSiteId, saveToDiskTask.Url, saveToDiskTask.Folder, saveToDiskTask.Version.Version), default(TaskResult));
		}

		public TaskResult RestoreSiteCollection(RestoreTaskInfo restoreTask)
		{
			// A site collection is sent one full target URL built from TargetLocation plus the
			// whole RelativeUrl, while webs, lists and items get the target and the last segment
			// as separate arguments.
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.RestoreSiteCollection(
				restoreTask.ObjectId,
				restoreTask.ParentWebSiteId,
				GetFullRelativeUrlPath(restoreTask),
				restoreTask.OverwriteIfPresent, restoreTask.MaintainInContainerNav, restoreTask.MaintainAtSourceLocation), default(TaskResult));
		}

		private static string GetLastSegment(RestoreTaskInfo t)
		{
			// Keeps only the text after the last slash of RelativeUrl; for "sites/old/docs" that
			// is "docs", which is appended to TargetLocation. With no slash, LastIndexOf gives -1,
			// so the whole RelativeUrl is used.
			return new Uri(t.TargetLocation).Append(t.RelativeUrl.Substring(t.RelativeUrl.LastIndexOf("/", System.StringComparison.Ordinal) + 1)).AbsoluteUri;
		}

		private static string GetFullRelativeUrlPath(RestoreTaskInfo t)
		{
			// new Uri throws UriFormatException unless TargetLocation is an absolute URI, and a
			// null RelativeUrl fails here; both happen inside the guarded lambda, so they surface
			// as the call's exception.
			return new Uri(t.TargetLocation).Append(t.RelativeUrl).AbsoluteUri;
		}


		public TaskResult RestoreWebSite(RestoreTaskInfo restoreTask)
		{
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.RestoreWebSite(
				restoreTask.ObjectId,
				restoreTask.ParentWebSiteId,
				restoreTask.TargetLocation,
				restoreTask.OverwriteIfPresent,
				restoreTask.MaintainInContainerNav,
				restoreTask.MaintainAtSourceLocation,
				restoreTask.OriginParentChangedInContext,
				restoreTask.IsValid,
				GetLastSegment(restoreTask)), default(TaskResult));
		}

		public TaskResult RestoreList(RestoreTaskInfo restoreTask)
		{
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.RestoreList(
				restoreTask.ObjectId,
				restoreTask.ParentWebSiteId,
				restoreTask.TargetLocation,
				restoreTask.OverwriteIfPresent,
				restoreTask.MaintainInContainerNav,
				restoreTask.MaintainAtSourceLocation,
				restoreTask.OriginParentChangedInContext,
				restoreTask.IsValid,
				GetLastSegment(restoreTask)), default(TaskResult));
		}

		public TaskResult RestoreListItem(RestoreTaskInfo restoreTask)
		{
			// Only item restores pass ListId and RestoreSecurity in addition to the fields shared
			// with web and list restores.
			return DoAsyncGuardedOperation(() => ECM360DataServiceProxy.RestoreListItem(
				restoreTask.ObjectId,
				restoreTask.ListId,
				restoreTask.ParentWebSiteId,
				restoreTask.TargetLocation,
				restoreTask.OverwriteIfPresent,
				restoreTask.MaintainInContainerNav,
				restoreTask.MaintainAtSourceLocation,
				restoreTask.OriginParentChangedInContext,
				restoreTask.IsValid,
				GetLastSegment(restoreTask),
				restoreTask.RestoreSecurity), default(TaskResult));
		}

		public WebApplication[] GetTargetWebApplications()
		{
			return
				DoAsyncGuardedOperation(ECM360DataServiceProxy.GetWebApplications);
		}

		public WebSite[] GetTargetsForSubSite()
		{
			return DoAsyncGuardedOperation(ECM360DataServiceProxy.GetSiteCollectionsAndWebsites);
		}

		public WebSite[] GetTargetsForList()
		{
			return DoAsyncGuardedOperation(ECM360DataServiceProxy.GetWebsites);
		}

		public SharePointObject[] GetTargetsForListItem(Guid listItemId, bool isFolder)
		{
			// The two branches differ only in the flag they pass, so the call gets isFolder as its
			// second argument.
			return DoAsyncGuardedOperation(() => isFolder
													? (SharePointObject[])ECM360DataServiceProxy.GetListsAndFolders(listItemId, true)
													: ECM360DataServiceProxy.GetListsAndFolders(listItemId, false));
		}

		/// <summary>
		/// Asks the service whether the targets already hold the objects, by the first task's
		/// type as the restore run does: site collections and lists at their full target URL,
		/// webs at their new URL under the target, items in the target folder.
		/// </summary>
		public bool CheckObjectExists(IEnumerable<RestoreTaskInfo> restoreTasks)
		{
			// Materialising once means a deferred sequence is enumerated only here and not again
			// inside the lambda.
			RestoreTaskInfo[] tasks = restoreTasks.ToArray();
			// An empty request answers false without contacting the service.
			if (tasks.Length == 0)
				return false;

			// The first task alone picks the check used for every task, so a mixed batch is
			// checked as the first task's type.
			Type objectType = tasks[0].ObjectType;
			return DoAsyncGuardedOperation(() =>
			{
				if (objectType == typeof(SiteCollection))
					return ECM360DataServiceProxy.CheckExistSiteCollection(tasks.Select(GetFullRelativeUrlPath).ToArray());
				if (objectType == typeof(WebSite))
					return ECM360DataServiceProxy.CheckExistWebSite(tasks.Select(GetLastSegment).ToArray());
				if (objectType == typeof(List))
					return ECM360DataServiceProxy.CheckExistList(tasks.Select(GetFullRelativeUrlPath).ToArray());
				// Any type other than the three above is checked as a list item, and TargetUrl is
				// filled here, unlike in the origin lookup.
				return ECM360DataServiceProxy.CheckExistListItem(tasks.Select(t => new TaskRequest
																		{
																			ObjectId = t.ObjectId,
																			ParentObjectId = t.ParentObjectId,
																			ParentWebSiteId = t.ParentWebSiteId,
																			ParentUrl = t.ParentUrl,
																			TargetUrl = t.TargetLocation
																		}).ToArray());
			}, (ex) => Singleton<Logger>.Instance.LogException(ex, "Checking restore targets failed."), false);
		}

		/// <summary>
		/// Asks the service to stop the query with this correlation id. Not guarded, so it runs
		/// while the query it cancels is still going.
		/// </summary>
		public void CancelOperation(Guid operationId)
		{
			// The lambda returns true only to fit Func<T>; the value is discarded, and a failure
			// is logged and rethrown to the caller.
			DoSyncGuardedOperation(() =>
			{
				ECM360DataServiceProxy.CancelOperation(operationId);
				return true;
			}, (ex) => Singleton<Logger>.Instance.LogException(ex, "Cancelling operation failed."), false);
		}

		#endregion

		/// <summary>
		/// 0 means free and 1 means a guarded call is in progress; one flag is shared by every
		/// async-guarded method on this instance.
		/// </summary>
		private int m_AsyncGuard;

		private T DoSyncGuardedOperation<T>(Func<T> operation, T defaultValue = default(T))
		{
			return DoSyncGuardedOperation(operation, (ex) => { }, defaultValue);
		}

		/// <summary>
		/// On failure the handler runs and the exception is rethrown, so callers see the exception
		/// and never receive defaultValue from this path.
		/// </summary>
		private T DoSyncGuardedOperation<T>(Func<T> operation, Action<Exception> onException, T defaultValue = default(T))
		{
			var result = defaultValue;

			try
			{
				result = operation();
			}
			catch (Exception ex)
			{
				onException(ex);
				throw;
			}

			return result;
		}

		private T DoAsyncGuardedOperation<T>(Func<T> operation, T defaultValue = default(T))
		{
			return DoAsyncGuardedOperation(operation, (ex) => { }, defaultValue);
		}

		/// <summary>
		/// defaultValue is returned only when the flag is already taken; success returns the
		/// operation's result and failure rethrows.
		/// </summary>
		private T DoAsyncGuardedOperation<T>(Func<T> operation, Action<Exception> onException, T defaultValue = default(T))
		{
			var result = defaultValue;

			// Only one guarded call runs at a time. If another guarded call is already in
			// progress, this one skips the operation and returns defaultValue without logging. The
			// check and the set are one atomic step, so of two threads only one enters.
			if (Interlocked.CompareExchange(ref m_AsyncGuard, 1, 0) == 0)
			{
				try
				{
					try
					{
						result = operation();
					}
					catch (Exception ex)
					{
						// The handler runs while the flag is still held, so a slow logger delays
						// the next guarded call.
						onException(ex);
						throw;
					}
				}
				finally
				{
					// Releasing in finally frees the flag after success, after a rethrown failure,
					// and even if the handler itself throws; without this, every later guarded
					// call would return its default.
					Interlocked.Exchange(ref m_AsyncGuard, 0);
				}
			}

			return result;
		}
	}
}
