/*
 * Drives DataServiceProxy against an IContentDatabaseBrowser that writes its results as XML files
 * in a temporary folder created for each test, and returns their paths. The proxy gets three
 * factories: the first yields the browser and the other two return null. The tests check that the
 * proxy reads the files back into arrays and removes a page's result file. They also check that it
 * copies the paging fields of each returned ListItemQueryState into the object the caller passed
 * in. The last test calls DataService's private query methods through reflection with no parent,
 * to show that Guid.Empty reaches the browser.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObteZo.ClientInfrastructure.Core;
using ObteZo.Framework;
using ObteZo.ModuleRecovery.Services;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.ServiceContracts;
using Xunit;
using Assert = Xunit.Assert;

namespace ObteZo.Client.Tests
{
    /// <summary>
    /// The client proxy against a content database browser that answers as the service does:
    /// results in temporary XML files, the query state handed back as a new object.
    /// </summary>
    public class DataServiceProxyTests : IDisposable
    {
        private readonly string m_Temp = Path.Combine(Path.GetTempPath(), "proxytests-" + Guid.NewGuid().ToString("N"));
        private readonly FileBrowser m_Browser;
        private readonly DataServiceProxy m_Proxy;

        public DataServiceProxyTests()
        {
            m_Browser = new FileBrowser(m_Temp);
            m_Proxy = new DataServiceProxy(() => m_Browser, () => null, () => null);
        }

        public void Dispose()
        {
            // Directory.Delete throws when the directory is missing, so its existence is checked
            // first.
            if (Directory.Exists(m_Temp))
            {
                Directory.Delete(m_Temp, true);
            }
        }

        [Fact]
        public void GetListItems_ReadsThePageAndCopiesTheResumePositionIntoTheCallersState()
        {
            // A new state has no CollectionPosition, so FileBrowser.Page treats this call as the
            // first page. It returns two names, MoreData, the position "Paged=TRUE&p_ID=2" and
            // EndOfList false.
            var state = new ListItemQueryState { CorrelatedId = Guid.NewGuid(), PageSize = 2 };

            // The browser answers with a new state object; the asserts below check that its fields
            // landed in this same instance.
            ListItem[] page = m_Proxy.GetListItems(state, true);

            Assert.Equal(new[] { "a.docx", "b.docx" }, page.Select(i => i.DocumentName).ToArray());
            Assert.Equal(TaskResult.MoreData, state.Result);
            Assert.Equal("Paged=TRUE&p_ID=2", state.CollectionPosition);
            Assert.Equal(m_Browser.ListId, state.ListId);
            Assert.False(state.EndOfList);
            // The page's result file no longer exists once the proxy has read it.
            Assert.False(File.Exists(m_Browser.LastFile));

            // The next page starts from the copied position and ends the list.
            ListItem[] next = m_Proxy.GetListItemsByFolder(state, Guid.NewGuid());

            // The copied position is now non-empty, so Page returns the last page: "c.docx",
            // Completed, EndOfList true and an empty position.
            Assert.Equal(new[] { "c.docx" }, next.Select(i => i.DocumentName).ToArray());
            Assert.Equal(TaskResult.Completed, state.Result);
            Assert.True(state.EndOfList);
        }

        [Fact]
        public void FileResults_AreReadBackAndNoFileGivesAnEmptyArray()
        {
            Guid webId = Guid.NewGuid();
            // The browser writes one list and copies the given web id into its ParentWebId.
            List[] lists = m_Proxy.GetLists(webId, true);
            Assert.Equal(webId, lists.Single().ParentWebId);

            // The requests travel to the service as a file and the answer comes back as one.
            Guid itemId = Guid.NewGuid();
            // FileBrowser deserializes the request argument with Tools.DeserializeObject and
            // writes one OriginParentInfo per TaskRequest, carrying its ObjectId and ParentUrl
            // across.
            OriginParentInfo[] origins = m_Proxy.GetListItemsWithOriginParentInfo(new[] { new TaskRequest { ObjectId = itemId, ParentUrl = "http://live/sites/a" } });
            Assert.Equal(itemId, origins.Single().ObjectId);
            Assert.Equal("http://live/sites/a", origins.Single().OriginParentUrl);

            // An empty path is what the service returns when no database is open.
            Assert.Empty(m_Proxy.GetListsWithOriginParentInfo(new[] { Guid.NewGuid() }));
        }

        [Fact]
        public void RibbonBrowsing_WithNoParentAsksTheServiceForEveryWebAndList()
        {
            // The ribbon's web site, list and library commands clear the current parent.
            var service = new DataService(m_Proxy);

            // The null is wrapped in an array because a bare null would be taken as the params
            // array itself rather than as one argument. The site's Guid.Empty shows that the
            // missing parent reached the browser as an empty id.
            Assert.Equal(Guid.Empty, Query<WebSite>(service, "GetWebSites", new object[] { null }).Single().SiteCollectionId);
            Assert.Equal(Guid.Empty, Query<List>(service, "GetLists", null, true).Single().ParentWebId);
        }

        /// <summary>
        /// The query that GetWebSitesAsync and GetListsAsync run on a background thread; their
        /// delivery on the dispatcher needs WPF's, which Mono's WindowsBase does not implement.
        /// </summary>
        private static T[] Query<T>(DataService xiService, string xiMethod, params object[] xiArgs)
        {
            // The method is looked up by name among non-public instance members; Invoke returns
            // object, which is cast to the element array type.
            return (T[])typeof(DataService).GetMethod(xiMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(xiService, xiArgs);
        }

        /// <summary>
        /// Writes its answers to files as the service does; a query state is answered with a copy,
        /// as it arrives over WCF.
        /// </summary>
        private class FileBrowser : IContentDatabaseBrowser
        {
            private readonly string m_Folder;

            public FileBrowser(string xiFolder)
            {
                m_Folder = xiFolder;
                // The list id is fixed per browser, so every page in a test reports the same
                // ListId.
                ListId = Guid.NewGuid();
            }

            public Guid ListId { get; private set; }

            /// <summary>
            /// Holds the path of the most recent result file, so a test can check that the proxy
            /// removed it.
            /// </summary>
            public string LastFile { get; private set; }

            public string GetLists(Guid xiParentWebId, bool? xiIsLibraryOrListOnly)
            {
                return Write(new[] { new List { Id = Guid.NewGuid(), ParentWebId = xiParentWebId, IsLibrary = xiIsLibraryOrListOnly == true } });
            }

            public string GetListOriginParentInfo(Guid[] listIds)
            {
                // Returns an empty path to mean there is no result; the proxy turns this into an
                // empty array.
                return string.Empty;
            }

            public string GetListItemOriginParentInfo(string xiTaskRequests)
            {
                TaskRequest[] requests = Tools.DeserializeObject<TaskRequest[]>(xiTaskRequests);
                return Write(requests.Select(r => new OriginParentInfo { ObjectId = r.ObjectId, OriginParentUrl = r.ParentUrl }).ToArray());
            }

            public ListItemQueryState GetAllListItems(ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly)
            {
                return Page(xioListItemQueryState, "a.docx", "b.docx");
            }

            public ListItemQueryState GetFolderChildren(ListItemQueryState xioListItemQueryState, Guid xiFolderId)
            {
                return Page(xioListItemQueryState, "c.docx");
            }

            /// <summary>
            /// Builds the answer as a new object that copies CorrelatedId and sets ListId, so the
            /// caller sees the result only if the proxy copies the fields back. With no position,
            /// the answer is the first page with MoreData; with any position, it is the last page,
            /// Completed with EndOfList, whatever names are passed.
            /// </summary>
            private ListItemQueryState Page(ListItemQueryState xiState, params string[] xiNames)
            {
                bool first = string.IsNullOrEmpty(xiState.CollectionPosition);
                return new ListItemQueryState
                {
                    CorrelatedId = xiState.CorrelatedId,
                    ListId = ListId,
                    EndOfList = !first,
                    CollectionPosition = first ? "Paged=TRUE&p_ID=2" : string.Empty,
                    Result = first ? TaskResult.MoreData : TaskResult.Completed,
                    ResultFileName = Write(xiNames.Select(n => new ListItem { Id = Guid.NewGuid(), DocumentName = n, IsDocument = true }).ToArray())
                };
            }

            private string Write<T>(T[] xiItems)
            {
                // Tools.SerializeObject writes into m_Folder and returns the path, which is both
                // recorded and returned as the answer.
                LastFile = Tools.SerializeObject(xiItems, m_Folder);
                return LastFile;
            }

            /// <summary>
            /// Members outside these tests throw NotSupportedException, so any call to them fails
            /// the test; GetWebSites instead echoes its parent id for the ribbon test.
            /// </summary>
            public SetConnectionStringResult SetConnectionString(string xiConnectionString) { throw new NotSupportedException(); }
            public void CancelOperation(Guid operationId) { throw new NotSupportedException(); }
            public SiteCollection[] GetSiteCollections() { throw new NotSupportedException(); }
            public OriginParentInfo[] GetSiteCollectionOriginParentInfo(Guid[] siteCollectionIds) { throw new NotSupportedException(); }
            public WebSite[] GetWebSites(Guid xiParentSiteCollectionId) { return new[] { new WebSite { SiteCollectionId = xiParentSiteCollectionId } }; }
            public OriginParentInfo[] GetWebSiteOriginParentInfo(Guid[] webSiteIds) { throw new NotSupportedException(); }
            public ListItemQueryState GetAllFolders(ListItemQueryState xioListItemQueryState) { throw new NotSupportedException(); }
        }
    }
}
