/*
 * Defines the WCF contract that returns target objects: web applications, web sites for a sub web
 * site, and SharePoint objects for a given source list item or folder. Each operation can fail
 * with a SharePointExceptionData fault.
 */
using System;
using System.ServiceModel;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;

namespace ObteZo.SharePoint.Contract.ServiceContracts
{
    [ServiceContract]
    public interface ISharePointBrowser
    {
        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        WebApplication[] GetTargetWebApplications();

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        WebSite[] GetTargetsForSubWebSite();

        [OperationContract]
        [FaultContract(typeof(SharePointExceptionData))]
        SharePointObject[] GetTargetsForListItem(Guid sourceListItemId, bool isFolder);
    }
}
