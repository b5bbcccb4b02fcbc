/*
 * Defines the WCF contract for restoring SharePoint content: site collections, web sites, lists
 * and list items are restored to a target URL, target site collections can be validated, existence
 * of URLs or items can be checked, and files can be saved to disk. Every operation declares
 * SharePointExceptionData as its typed fault.
 */
using System;
using System.ServiceModel;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;

namespace ObteZo.SharePoint.Contract.ServiceContracts
{
    [ServiceContract]
    public interface ISharePointRecovery
    {
        /// <summary>
        /// Returns a TaskResult instead of void, so the outcome comes back as data unless the
        /// service raises a fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        TaskResult RestoreSiteCollection(Guid sourceSiteCollectionId, string targetUrl);
        
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        TaskResult RestoreWebSite(Guid sourceWeSiteId, string targetUrl);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        TaskResult RestoreList(Guid sourceListId, Guid sourceWeSiteId, string targetWebSiteUrl);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        TaskResult RestoreListItem(Guid sourceListItemId, Guid sourceListId, Guid sourceWeSiteId, string targetWebSiteUrl);

        /// <summary>
        /// Takes a batch of URLs but returns one bool, so the result alone does not tell the caller
        /// which URL matched; the other CheckExist operations share this shape.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        bool CheckExistSiteCollection(string[] siteCollectionUrls);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        ValidateTargetResult[] ValidateTargetSiteCollections(ValidateTargetRequest[] validateTargetRequests);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        bool CheckExistWebSite(string[] websiteUrls);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        bool CheckExistList(string[] listUrls);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        bool CheckExistListItem(TaskRequest[] taskRequests);

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        TaskResult SaveFilesToDisk(Guid xiWeSiteId, string xiListItemUrl, string xiFolder, string xiVersionLabel);
    }
}
