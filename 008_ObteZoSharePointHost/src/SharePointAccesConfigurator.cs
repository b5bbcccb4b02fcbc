/*
 * Sets the farm content service's remote administrator access flag under elevated privileges and
 * persists it; if there is no content service nothing is written or logged.
 */
using ObteZo.Framework;
using ObteZo.SharePoint.Service;
using ObteZo.SharePoint.Contract.ServiceContracts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ObteZo.SharePoint.Host
{
    static class SharePointAccesConfigurator
    {
        public static void SetRemoteAdministratorAccessDenied(bool xiIsDenied)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService xlContentService = SPWebService.ContentService;

                if (xlContentService != null)
                {
                    xlContentService.RemoteAdministratorAccessDenied = xiIsDenied;
                    // Update persists the change; without it the new value stays only on this
                    // object.
                    xlContentService.Update();

                    Singleton<Logger>.Instance.LogTrace(@"Remote administrator access denied: " + xiIsDenied);
                }
            });
        }
    }
}
