/*
 * Declares a site collection recovery operation that adds nothing to RecoveryOperation.
 */
namespace ObteZo.SharePoint.Service.DataOperation
{
    public sealed class SiteCollectionRecoveryOperation : RecoveryOperation
    {
        public SiteCollectionRecoveryOperation()
        {
        }
    }
}
