using System;
using System.ServiceModel;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Contract.Properties;
using ObteZo.SharePoint.Contract.ServiceContracts;

namespace ObteZo.ClientInfrastructure.Core
{
    /// <summary>
    /// Client side of the recovery service: both members reach the service host through the same
    /// proxy, over the project's named-pipe binding at the contract's service address.
    /// </summary>
    public abstract class DataServiceBase
    {
        protected DataServiceBase()
            : this(new DataServiceProxy())
        {
        }

        protected DataServiceBase(DataServiceProxy xiProxy)
        {
            ECM360DataServiceProxy = xiProxy;
            DataServiceChecker = xiProxy;
        }

        /// <summary>
        /// Browsing, restore targets, restores and save to disk.
        /// </summary>
        protected DataServiceProxy ECM360DataServiceProxy { get; private set; }

        /// <summary>
        /// Opening a content database (SetConnectionString).
        /// </summary>
        protected DataServiceProxy DataServiceChecker { get; private set; }
    }

    /// <summary>
    /// Calls the service contracts' operations. Each call opens its own channel and closes it
    /// afterwards, so a cancel can be sent while a query is running and a faulted call leaves no
    /// broken channel behind. Results the service hands over as temporary XML files (a file path,
    /// or ListItemQueryState.ResultFileName) are read back into arrays; reading deletes the file.
    /// </summary>
    public class DataServiceProxy
    {
        private readonly Func<IContentDatabaseBrowser> m_ContentDatabaseBrowser;
        private readonly Func<ISharePointBrowser> m_SharePointBrowser;
        private readonly Func<ISharePointRecovery> m_SharePointRecovery;

        public DataServiceProxy()
            : this(CreateChannelSource<IContentDatabaseBrowser>(), CreateChannelSource<ISharePointBrowser>(), CreateChannelSource<ISharePointRecovery>())
        {
        }

        /// <summary>
        /// Each function gives a channel (or an implementation) of its contract for one call.
        /// </summary>
        public DataServiceProxy(Func<IContentDatabaseBrowser> xiContentDatabaseBrowser, Func<ISharePointBrowser> xiSharePointBrowser, Func<ISharePointRecovery> xiSharePointRecovery)
        {
            m_ContentDatabaseBrowser = xiContentDatabaseBrowser;
            m_SharePointBrowser = xiSharePointBrowser;
            m_SharePointRecovery = xiSharePointRecovery;
        }

        #region Content database (IContentDatabaseBrowser)

        public SetConnectionStringResult SetConnectionString(string xiConnectionString)
        {
            return Call(m_ContentDatabaseBrowser, c => c.SetConnectionString(xiConnectionString));
        }

        public void CancelOperation(Guid xiOperationId)
        {
            Call(m_ContentDatabaseBrowser, c => { c.CancelOperation(xiOperationId); return true; });
        }

        public SiteCollection[] GetSiteCollections()
        {
            return Call(m_ContentDatabaseBrowser, c => c.GetSiteCollections());
        }

        public OriginParentInfo[] GetSiteCollectionsWithOriginParent(Guid[] xiSiteCollectionIds)
        {
            return Call(m_ContentDatabaseBrowser, c => c.GetSiteCollectionOriginParentInfo(xiSiteCollectionIds));
        }

        public WebSite[] GetWebSites(Guid xiParentSiteCollectionId)
        {
            return Call(m_ContentDatabaseBrowser, c => c.GetWebSites(xiParentSiteCollectionId));
        }

        public OriginParentInfo[] GetWebSiteWithOriginParentInfo(Guid[] xiWebSiteIds)
        {
            return Call(m_ContentDatabaseBrowser, c => c.GetWebSiteOriginParentInfo(xiWebSiteIds));
        }

        public List[] GetLists(Guid xiParentWebId, bool? xiIsLibraryOrListOnly)
        {
            return ReadFile<List>(Call(m_ContentDatabaseBrowser, c => c.GetLists(xiParentWebId, xiIsLibraryOrListOnly)));
        }

        public OriginParentInfo[] GetListsWithOriginParentInfo(Guid[] xiListIds)
        {
            return ReadFile<OriginParentInfo>(Call(m_ContentDatabaseBrowser, c => c.GetListOriginParentInfo(xiListIds)));
        }

        /// <summary>
        /// The requests go to the service as a temporary file too; the service deletes it.
        /// </summary>
        public OriginParentInfo[] GetListItemsWithOriginParentInfo(TaskRequest[] xiTaskRequests)
        {
            string requestFile = Tools.SerializeObject(xiTaskRequests, DirectoryHelper.GetTmpDirectory());
            return ReadFile<OriginParentInfo>(Call(m_ContentDatabaseBrowser, c => c.GetListItemOriginParentInfo(requestFile)));
        }

        public ListItem[] GetListItems(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly)
        {
            return ReadState(xioListItemQueryState, Call(m_ContentDatabaseBrowser, c => c.GetAllListItems(xioListItemQueryState, xiLibraryOnly)));
        }

        public ListItem[] GetFolders(ListItemQueryState xioListItemQueryState)
        {
            return ReadState(xioListItemQueryState, Call(m_ContentDatabaseBrowser, c => c.GetAllFolders(xioListItemQueryState)));
        }

        public ListItem[] GetListItemsByFolder(ListItemQueryState xioListItemQueryState, Guid xiFolderId)
        {
            return ReadState(xioListItemQueryState, Call(m_ContentDatabaseBrowser, c => c.GetFolderChildren(xioListItemQueryState, xiFolderId)));
        }

        #endregion

        #region Restore targets (ISharePointBrowser)

        public WebApplication[] GetWebApplications()
        {
            return Call(m_SharePointBrowser, c => c.GetTargetWebApplications());
        }

        /// <summary>
        /// Targets for a sub web site: the live webs.
        /// </summary>
        public WebSite[] GetSiteCollectionsAndWebsites()
        {
            return Call(m_SharePointBrowser, c => c.GetTargetsForSubWebSite());
        }

        /// <summary>
        /// Targets for a list: the live webs, as for a sub web site.
        /// </summary>
        public WebSite[] GetWebsites()
        {
            return GetSiteCollectionsAndWebsites();
        }

        public SharePointObject[] GetListsAndFolders(Guid xiSourceListItemId, bool xiIsFolder)
        {
            return Call(m_SharePointBrowser, c => c.GetTargetsForListItem(xiSourceListItemId, xiIsFolder));
        }

        #endregion

        #region Restore and save (ISharePointRecovery)

        /// <summary>
        /// Restores the site collection at xiTargetUrl, the full URL of the new site collection.
        /// The service always overwrites and keeps no navigation options, so the flags and the
        /// parent web have no counterpart in the contract.
        /// </summary>
        public TaskResult RestoreSiteCollection(Guid xiSiteCollectionId, Guid xiParentWebSiteId, string xiTargetUrl,
            bool xiOverwriteIfPresent, bool xiMaintainInContainerNav, bool xiMaintainAtSourceLocation)
        {
            return Call(m_SharePointRecovery, c => c.RestoreSiteCollection(xiSiteCollectionId, xiTargetUrl));
        }

        /// <summary>
        /// Restores the web under the target web xiTargetLocation (the service adds the web's own
        /// name). xiNewUrl, the URL the web gets there, and the flags have no counterpart in the
        /// contract.
        /// </summary>
        public TaskResult RestoreWebSite(Guid xiWebSiteId, Guid xiParentWebSiteId, string xiTargetLocation,
            bool xiOverwriteIfPresent, bool xiMaintainInContainerNav, bool xiMaintainAtSourceLocation,
            bool xiOriginParentChanged, bool xiIsValid, string xiNewUrl)
        {
            return Call(m_SharePointRecovery, c => c.RestoreWebSite(xiWebSiteId, xiTargetLocation));
        }

        /// <summary>
        /// Restores the list of the source web xiParentWebSiteId into the target web
        /// xiTargetLocation.
        /// </summary>
        public TaskResult RestoreList(Guid xiListId, Guid xiParentWebSiteId, string xiTargetLocation,
            bool xiOverwriteIfPresent, bool xiMaintainInContainerNav, bool xiMaintainAtSourceLocation,
            bool xiOriginParentChanged, bool xiIsValid, string xiNewUrl)
        {
            return Call(m_SharePointRecovery, c => c.RestoreList(xiListId, xiParentWebSiteId, xiTargetLocation));
        }

        /// <summary>
        /// Restores the item of list xiListId in the source web xiParentWebSiteId into the target
        /// folder xiTargetLocation.
        /// </summary>
        public TaskResult RestoreListItem(Guid xiListItemId, Guid xiListId, Guid xiParentWebSiteId, string xiTargetLocation,
            bool xiOverwriteIfPresent, bool xiMaintainInContainerNav, bool xiMaintainAtSourceLocation,
            bool xiOriginParentChanged, bool xiIsValid, string xiNewUrl, bool xiRestoreSecurity)
        {
            return Call(m_SharePointRecovery, c => c.RestoreListItem(xiListItemId, xiListId, xiParentWebSiteId, xiTargetLocation));
        }

        public bool CheckExistSiteCollection(string[] xiSiteCollectionUrls)
        {
            return Call(m_SharePointRecovery, c => c.CheckExistSiteCollection(xiSiteCollectionUrls));
        }

        public bool CheckExistWebSite(string[] xiWebSiteUrls)
        {
            return Call(m_SharePointRecovery, c => c.CheckExistWebSite(xiWebSiteUrls));
        }

        public bool CheckExistList(string[] xiListUrls)
        {
            return Call(m_SharePointRecovery, c => c.CheckExistList(xiListUrls));
        }

        public bool CheckExistListItem(TaskRequest[] xiTaskRequests)
        {
            return Call(m_SharePointRecovery, c => c.CheckExistListItem(xiTaskRequests));
        }

        public ValidateTargetResult[] ValidateSiteCollectionTargets(ValidateTargetRequest[] xiValidateTargetRequests)
        {
            return Call(m_SharePointRecovery, c => c.ValidateTargetSiteCollections(xiValidateTargetRequests));
        }

        /// <summary>
        /// Writes the document xiListItemUrl (relative to the web xiWebSiteId) at version
        /// xiVersionLabel into xiFolder.
        /// </summary>
        public TaskResult SaveFileToDisk(Guid xiWebSiteId, string xiListItemUrl, string xiFolder, string xiVersionLabel)
        {
            return Call(m_SharePointRecovery, c => c.SaveFilesToDisk(xiWebSiteId, xiListItemUrl, xiFolder, xiVersionLabel));
        }

        #endregion

        #region Helpers

        private static Func<TChannel> CreateChannelSource<TChannel>()
        {
            ChannelFactory<TChannel> factory = null;
            return () =>
            {
                if (factory == null)
                {
                    factory = new ChannelFactory<TChannel>(BindingFactory.CreateBinding(), new EndpointAddress(Settings.Default.AddressSharePointRecoveryService));
                }
                return factory.CreateChannel();
            };
        }

        private static TResult Call<TChannel, TResult>(Func<TChannel> xiChannelSource, Func<TChannel, TResult> xiOperation)
        {
            TChannel channel = xiChannelSource();
            var communicationObject = channel as ICommunicationObject;
            try
            {
                TResult result = xiOperation(channel);
                if (communicationObject != null)
                {
                    communicationObject.Close();
                }
                return result;
            }
            catch
            {
                if (communicationObject != null)
                {
                    communicationObject.Abort();
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the array from the service's result file; no file gives an empty array.
        /// </summary>
        private static T[] ReadFile<T>(string xiFileName)
        {
            return Tools.DeserializeObject<T[]>(xiFileName) ?? new T[0];
        }

        /// <summary>
        /// Copies the returned state's result and resume position (site collection, web, list,
        /// end-of-list flag, paging position) and total back into the caller's state, which the
        /// caller keeps using for the next page, then reads the items from the state's result file.
        /// </summary>
        private static ListItem[] ReadState(ListItemQueryState xioCallerState, ListItemQueryState xiReturnedState)
        {
            if (xiReturnedState == null)
            {
                return new ListItem[0];
            }
            xioCallerState.Result = xiReturnedState.Result;
            xioCallerState.SiteCollectionId = xiReturnedState.SiteCollectionId;
            xioCallerState.WebSiteId = xiReturnedState.WebSiteId;
            xioCallerState.ListId = xiReturnedState.ListId;
            xioCallerState.CollectionPosition = xiReturnedState.CollectionPosition;
            xioCallerState.EndOfList = xiReturnedState.EndOfList;
            xioCallerState.TotalNumber = xiReturnedState.TotalNumber;
            return ReadFile<ListItem>(xiReturnedState.ResultFileName);
        }

        #endregion
    }
}
