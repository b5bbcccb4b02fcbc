/*
 * Defines the WCF service contract for walking a SharePoint content database from site collections
 * down to web sites, lists, list items and folders, and for fetching origin parent info for each
 * of these kinds of object. Every operation except CancelOperation declares
 * SharePointExceptionData as a typed fault, so clients can catch
 * FaultException<SharePointExceptionData>.
 */
using System;
using System.ServiceModel;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;

namespace ObteZo.SharePoint.Contract.ServiceContracts
{
    [ServiceContract]
    public interface IContentDatabaseBrowser
    {
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        SetConnectionStringResult SetConnectionString(string xiConnectionString);

        /// <summary>
        /// One-way, so the client returns once the message is sent, gets no confirmation, and
        /// cannot receive a fault, which is why no FaultContract is declared.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelOperation(Guid operationId);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        SiteCollection[] GetSiteCollections();
        
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        OriginParentInfo[] GetSiteCollectionOriginParentInfo(Guid[] siteCollectionIds);
   
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        WebSite[] GetWebSites(Guid xiParentSiteCollectionId);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        OriginParentInfo[] GetWebSiteOriginParentInfo(Guid[] webSiteIds);

        /// <summary>
        /// Returns a plain string rather than a typed array, so the contract leaves the format of
        /// the lists to the service; the nullable flag lets callers send null.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        string GetLists(Guid xiParentWebId, bool? xiIsLibraryOrListOnly);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        string GetListOriginParentInfo(Guid[] listIds);

        /// <summary>
        /// WCF serializes the state argument, so changes the service makes reach the caller only
        /// through the returned ListItemQueryState, not through the object passed in.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        ListItemQueryState GetAllListItems(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        string GetListItemOriginParentInfo(string xiTaskRequests);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        ListItemQueryState GetAllFolders(ListItemQueryState xioListItemQueryState);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        ListItemQueryState GetFolderChildren(ListItemQueryState xioListItemQueryState, Guid xiFolderId);
    }
}
