using System;
using System.Collections.Generic;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.SharePoint.Contract.Data;

namespace ObteZo.ClientInfrastructure.Interfaces
{
    /// <summary>
    /// Defines methods which affect the model directly
    /// </summary>
    public interface IDataService
    {
        #region Generic web-site method to configure instance.

        /// <summary>
        /// Sets the connection string for accessing the data.
        /// </summary>
        /// <param name="xiConnectionString">
        /// The connection string.
        /// </param>
        /// <returns>
        /// A connection attempt result
        /// </returns>
        SetConnectionStringResult SetConnectionString(string xiConnectionString);

        #endregion

        #region Sharepoint Web Application.

        #region Site Collection.

        /// <summary>
        /// Gets list of site collections.
        /// </summary>
        /// <returns>
        /// A list of SharePoint site collection items.
        /// </returns>
        SiteCollection[] GetSiteCollections();

        /// <summary>
        /// Gets list of site collections asynchronously.
        /// </summary>
        /// <returns>
        /// A list of SharePoint site collection items.
        /// </returns>
        IObservable<SiteCollection[]> GetSiteCollectionsAsync();

        /// <summary>
        /// Gets parent information for site collection (web application and database) asynchronously.
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of site collections</param>
        /// <returns>List of parent objects including the web application and databse</returns>
        IObservable<OriginParentInfo[]> GetSiteCollectionOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks);
        
        /// <summary>
        /// Gets parent information for site collection (web application and database).
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of site collections</param>
        /// <returns>List of parent objects including the web application and database</returns>
        OriginParentInfo[] GetSiteCollectionOriginParentInfo(RestoreTaskInfo[] restoreTasks);

        #endregion

        #region Web Site

        /// <summary>
        /// Gets list of web sites.
        /// </summary>
        /// <param name="parent">
        /// The parent.
        /// </param>
        /// <returns>
        /// A list of SharePoint web site items.
        /// </returns>
        IObservable<WebSite[]> GetWebSitesAsync(SharePointObject parent);

        /// <summary>
        /// Gets parent and origin details for crawled web sites
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of crawled web sites</param>
        /// <returns>List of web sites parents and origin</returns>
        IObservable<OriginParentInfo[]> GetWebSiteOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks);

        /// <summary>
        /// Gets parent and origin details for crawled web sites
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of crawled web sites</param>
        /// <returns>List of web sites parents and origin</returns>
        OriginParentInfo[] GetWebSiteOriginParentInfo(RestoreTaskInfo[] restoreTasks);
        
        #endregion

        #region List

        /// <summary>
        /// Gets list of lists.
        /// </summary>
        /// <param name="parentWeb">
        /// The parent web.
        /// </param>
        /// <param name="isLibraryOnly">
        /// The is library only.
        /// </param>
        /// <returns>
        /// A list of SharePoint list items.
        /// </returns>
        IObservable<List[]> GetListsAsync(SharePointObject parentWeb, bool? isLibraryOnly);

        /// <summary>
        /// Gets parent and origin information for crawled lists.
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of crawled lists</param>
        /// <returns>List of list parents and origin</returns>
        IObservable<OriginParentInfo[]> GetListOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks);
        
        /// <summary>
        /// Gets list of list parents and origin
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of crawled lists</param>
        /// <returns>List of list parents and origin</returns>
        OriginParentInfo[] GetListOriginParentInfo(RestoreTaskInfo[] restoreTasks);
       
        #endregion 

        #region List Item

        /// <summary>
        /// Gets list of items.
        /// </summary>
        /// <param name="xioListItemQueryState">
        /// The list item query state.
        /// </param>
        /// <param name="xiLibraryOnly">
        /// The library only.
        /// </param>
        /// <returns>
        /// A list of SharePoint item items.
        /// </returns>
        IObservable<ListItem[]> GetListItemsAsync(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly);

        ///<summary>
        /// Get list of items
        ///</summary>
        /// <param name="xioListItemQueryState">
        /// The list item query state.
        /// </param>
        /// <param name="xiLibraryOnly">
        /// The library only.
        /// </param>
        ///<returns>
        /// A list of SharePoint item items
        ///</returns>
        ListItem[] GetListItems(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly);
        
        /// <summary>
        /// Gets origin and parent information for crawled list items.
        /// </summary>
        /// <remarks>
        /// This will validate database connectivity if online.
        /// </remarks>
        /// <param name="restoreTasks">List of crawled list items</param>
        /// <returns>List of item parents and origin</returns>
        IObservable<OriginParentInfo[]> GetListItemOriginParentInfoAsync(RestoreTaskInfo[] restoreTasks);
        
        /// <summary>
        /// Gets list of folders.
        /// </summary>
        /// <param name="xioListItemQueryState">
        /// The list item query state.
        /// </param>
        /// <returns>
        /// A list of SharePoint item items.
        /// </returns>
        IObservable<ListItem[]> GetFoldersAsync(ListItemQueryState xioListItemQueryState);

        /// <summary>
        /// Gets list of folders.
        /// </summary>
        /// <param name="xioListItemQueryState">
        /// The list item query state.
        /// </param>
        /// <returns>
        /// A list of SharePoint item items.
        /// </returns>
        ListItem[] GetFolders(ListItemQueryState xioListItemQueryState);

        /// <summary>
        /// Gets folder children.
        /// </summary>
        /// <param name="xioListItemQueryState">
        /// The list item query state.
        /// </param>
        /// <param name="xiFolderId">
        /// The folder id.
        /// </param>
        /// <returns>
        /// A list of SharePoint item items.
        /// </returns>
        IObservable<ListItem[]> GetFolderChildrenAsync(ListItemQueryState xioListItemQueryState, Guid xiFolderId);

        /// <summary>
        /// Gets folder children.
        /// </summary>
        /// <param name="xioListItemQueryState">
        /// Th list item query state.
        /// </param>
        /// <param name="xiFolderId">
        /// The folder id.
        /// </param>
        /// <returns>
        /// A list of SharePoint item items.
        /// </returns>
        ListItem[] GetFolderChildren(ListItemQueryState xioListItemQueryState, Guid xiFolderId);

        #endregion 

        #endregion 
    
        #region Restore Targets
        
        /// <summary>
        /// Gets list of valid targets for web application.
        /// </summary>
        /// <returns>
        /// A list target web application items.
        /// </returns>
        WebApplication[] GetTargetWebApplications();
        
        /// <summary>
        /// Gets list of valid targets for web site.
        /// </summary>
        /// <returns>
        /// A list target web site items.
        /// </returns>
        WebSite[] GetTargetsForSubSite();
        
        /// <summary>
        /// Gets list of valid targets for list.
        /// </summary>
        /// <returns>
        /// A list target site collection (web site) items.
        /// </returns>
        WebSite[] GetTargetsForList();
        
        /// <summary>
        /// Gets list of valid targets for list item.
        /// </summary>
        /// <param name="listItemId">
        /// The list Item Id.
        /// </param>
        /// <param name="isFolder">
        /// The is Folder.
        /// </param>
        /// <returns>
        /// A list target list item (folder) items.
        /// </returns>
        SharePointObject[] GetTargetsForListItem(Guid listItemId, bool isFolder);
       
        /// <summary>
        /// Restores File to disk.
        /// </summary>
        /// <param name="saveToDiskTask">
        /// The task.
        /// </param>
        /// <returns>
        /// A task result.
        /// </returns>
        TaskResult SaveFileToDisk(SaveToDiskTaskInfo saveToDiskTask);
        
        #endregion 
    
        #region Restore 
        
        /// <summary>
        /// Restores a site collection.
        /// </summary>
        /// <param name="restoreTask">
        /// The restore task.
        /// </param>
        /// <returns>
        /// A task result.
        /// </returns>
        TaskResult RestoreSiteCollection(RestoreTaskInfo restoreTask);
        
        /// <summary>
        /// Restores a web site.
        /// </summary>
        /// <param name="restoreTask">
        /// The restore task.
        /// </param>
        /// <returns>
        /// A task result.
        /// </returns>
        TaskResult RestoreWebSite(RestoreTaskInfo restoreTask);
        
        /// <summary>
        /// Restores a list.
        /// </summary>
        /// <param name="restoreTask">
        /// The restore task.
        /// </param>
        /// <returns>
        /// A task result.
        /// </returns>
        TaskResult RestoreList(RestoreTaskInfo restoreTask);
        
        /// <summary>
        /// Restores a list item.
        /// </summary>
        /// <param name="restoreTask">
        /// The restore task.
        /// </param>
        /// <returns>
        /// A task result.
        /// </returns>
        TaskResult RestoreListItem(RestoreTaskInfo restoreTask);
        
        /// <summary>
        /// Is Object already exists.
        /// </summary>
        /// <param name="restoreTasks">
        /// The restore tasks.
        /// </param>
        /// <returns>
        /// A true if exists. Otherwise, A false.
        /// </returns>
        bool CheckObjectExists(IEnumerable<RestoreTaskInfo> restoreTasks);
        
        /// <summary>
        /// Validates selection of involved of exist of each object from a compatible Sharepoint VM.
        /// </summary>
        /// <param name="validationRequests">
        /// Give list of involved of validation request.
        /// </param>
        /// <returns>
        /// A list of validation results
        /// </returns>
        ValidateTargetResult[] ValidateSiteCollectionTargets(ValidateTargetRequest[] validationRequests);

        #endregion

        #region Operation Management
            /// <summary>
            /// Cancels an operation by its Id
            /// </summary>
            /// <param name="operationId"></param>
            void CancelOperation(Guid operationId);
        #endregion
    }
}
