using ObteZo.SharePoint.Contract.Data;

namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// One breadcrumb entry: the view shown (its url, for example "/WebSiteView") and the parent
    /// object it was loaded under (null at the top level).
    /// </summary>
    public class NavigationInfo
    {
        public SharePointObject ParentObject { get; set; }

        public string NavigationUrl { get; set; }
    }
}
