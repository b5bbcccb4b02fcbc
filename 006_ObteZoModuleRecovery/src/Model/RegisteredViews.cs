/*
 * Holds string constants naming the module's registered views, each written as the view name with
 * a leading slash, so callers share one spelling per view.
 */
namespace ObteZo.ModuleRecovery.Model
{
    internal static class RegisteredViews
    {
        public const string SiteCollectionView = "/SiteCollectionView";
        public const string WebSiteView = "/WebSiteView";
        public const string ListView = "/ListView";
        public const string LibraryView = "/LibraryView";
        public const string ListItemView = "/ListItemView";
        public const string DocumentView = "/DocumentView";
        public const string FolderView = "/FolderView";
    }
}
