/*
 * Runs RecoveryService in-process against a live farm described by farm.xml and against content
 * databases written as XML .mdf files. Each of these files is registered through an .attached
 * record in the HOST$SQLEXPRESS instance folder under a per-test temporary folder.
 * SHAREPOINT_STANDIN_FARM and SQLSERVER_STANDIN_ROOT point the service at those files, and Dispose
 * clears both variables and deletes the folder. The Site_, List, Item and Folder builders compose
 * the XML with fixed ids from G, so each assertion can name the objects it expects. Connect sets
 * the connection string that later calls read from. Results come back as values, as result files
 * that Read deserializes and thereby deletes, or as updates to a ListItemQueryState.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Microsoft.SharePoint;
using Tools = ObteZo.Framework.Tools;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;
using Xunit;

// The tests share SHAREPOINT_STANDIN_FARM, SQLSERVER_STANDIN_ROOT and the stand-in's farm.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteZo.SharePoint.Service.Tests
{
    /// <summary>
    /// RecoveryService, as the host calls it, on a farm file and a backup content database
    /// attached through the SQL Server stand-in. The backup holds /sites/team with a sub web
    /// "projects" (and its sub web "alpha"); the live site lacks them, some list items and a
    /// document, and has a stale task.
    /// </summary>
    public class RecoveryServiceTests : IDisposable
    {
        /// <summary>
        /// Each id is fixed so that backup and live XML can share objects. Other calls to G (the
        /// web application, the Big and Links lists, and the validation targets) use numbers
        /// outside this set to stay distinct.
        /// </summary>
        private static readonly Guid Db = G(1), Site = G(2), RootWeb = G(3), Announcements = G(4), Welcome = G(5), Meeting = G(6),
            Tasks = G(7), Plan = G(8), Ship = G(9), Docs = G(10), Reports = G(11), Summary = G(12), Notes = G(13),
            Projects = G(14), Plans = G(15), AlphaPlan = G(16), Alpha = G(17), OldTask = G(18), AlienDb = G(19);

        private const string Team = "http://localhost/sites/team";
        /// <summary>
        /// The space is escaped as %20, which is the form the service returns for list and library
        /// URLs.
        /// </summary>
        private const string ReportsUrl = Team + "/Shared%20Documents/Reports";

        /// <summary>
        /// xUnit makes a new instance per test, so every test has its own folder and its own
        /// RecoveryService.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "RecoveryServiceTests." + Guid.NewGuid().ToString("N"));
        private readonly RecoveryService m_Service = new RecoveryService();

        /// <summary>
        /// n, zero-padded to 12 digits, becomes the last group of the GUID; for example, 7 gives a
        /// last group of 000000000007.
        /// </summary>
        private static Guid G(int n) { return new Guid("a0b1c2d3-0000-4000-8000-" + n.ToString("D12")); }

        public RecoveryServiceTests()
        {
            // The folder name HOST$SQLEXPRESS matches the server HOST\SQLEXPRESS used in the XML
            // and the connection string.
            string sql = Path.Combine(m_Folder, "sql", "HOST$SQLEXPRESS");
            Directory.CreateDirectory(sql);
            // The live farm has one web application with the managed paths "" (explicit) and
            // "sites" (wildcard). Its site has only Meeting in Announcements, only the old task in
            // Tasks, an empty Reports folder and no sub webs.
            Write("farm.xml", string.Format(
                "<Farm buildVersion='14.0.7015.1000'><WebApplication id='{0}' name='SharePoint - 80' url='http://localhost/'>" +
                "<Prefix name='' type='ExplicitInclusion'/><Prefix name='sites' type='WildcardInclusion'/>" +
                "<ContentDatabase id='{1}' name='WSS_Content' server='HOST\\SQLEXPRESS'>{2}</ContentDatabase></WebApplication></Farm>",
                G(20), Db, Site_(
                    List(Announcements, "Announcements", "Lists/Announcements", "GenericList", Item(Meeting, 2, "Meeting", 2)) +
                    List(Tasks, "Tasks", "Lists/Tasks", "GenericList", Item(OldTask, 1, "Old task", 9)) +
                    List(Docs, "Shared Documents", "Shared Documents", "DocumentLibrary", Folder(Reports, 1, "Reports", "")), "")));
            // The backup reuses the live content database id Db, while the alien database has a
            // different id, which SetConnectionString reports as alien.
            Attach("backup", Database(Db, 0));
            Attach("alien", Database(AlienDb, 0));
            // The variables are set only after the files they point to have been written.
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_FARM", Path.Combine(m_Folder, "farm.xml"));
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", Path.Combine(m_Folder, "sql"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_FARM", null);
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", null);
            Directory.Delete(m_Folder, true);
        }

        // ---- input ----
        private void Write(string name, string xml) { File.WriteAllText(Path.Combine(m_Folder, name), xml); }

        /// <summary>The database's data file and its record in the SQL Server stand-in's instance folder.</summary>
        private void Attach(string name, string xml)
        {
            Write(name + ".mdf", xml);
            // The record holds just the .mdf path and a line break; the record's name is what a
            // connection string's Initial Catalog refers to.
            File.WriteAllText(Path.Combine(m_Folder, "sql", "HOST$SQLEXPRESS", name + ".attached"), Path.Combine(m_Folder, name + ".mdf") + Environment.NewLine);
        }

        /// <summary>
        /// Builds a content database holding the whole backup site: Welcome and Meeting, Plan and
        /// Ship, summary.txt with two versions in Reports, notes.txt at the library root, and the
        /// projects and alpha sub webs. When bigItems is above zero it also adds a Big list with
        /// that many items.
        /// </summary>
        private static string Database(Guid id, int bigItems)
        {
            var big = new StringBuilder();
            for (int i = 1; i <= bigItems; i++)
                big.Append(Item(Guid.NewGuid(), i, "Entry " + i, 1));
            return string.Format("<ContentDatabase id='{0}' name='WSS_Content' server='HOST\\SQLEXPRESS'>{1}</ContentDatabase>", id, Site_(
                List(Announcements, "Announcements", "Lists/Announcements", "GenericList", Item(Welcome, 1, "Welcome", 1) + Item(Meeting, 2, "Meeting", 2)) +
                List(Tasks, "Tasks", "Lists/Tasks", "GenericList", Item(Plan, 1, "Plan release", 3) + Item(Ship, 2, "Ship release", 4)) +
                List(Docs, "Shared Documents", "Shared Documents", "DocumentLibrary",
                    Folder(Reports, 1, "Reports", string.Format("<File id='{0}' itemId='2' name='summary.txt' author='anna' created='2013-03-01T11:05:00'>" +
                        "<Version label='1.0' createdBy='anna'>First summary</Version><Version label='2.0' createdBy='ben'>Second summary</Version></File>", Summary)) +
                    string.Format("<File id='{0}' itemId='3' name='notes.txt' created='2013-03-02T11:05:00'><Version label='1.0'>Notes</Version></File>", Notes)) +
                (bigItems > 0 ? List(G(30), "Big", "Lists/Big", "GenericList", big.ToString()) : ""),
                string.Format("<Web id='{0}' name='projects' title='Projects' author='ben'>{1}<Web id='{2}' name='alpha' title='Alpha'>{3}</Web></Web>",
                    Projects, List(Plans, "Plans", "Lists/Plans", "GenericList", Item(AlphaPlan, 1, "Alpha plan", 5)), Alpha, List(G(31), "Links", "Lists/Links", "GenericList", ""))));
        }

        private static string Site_(string lists, string webs)
        {
            // The lists and the sub webs both go into the root web RootWeb of the site collection
            // at /sites/team.
            return string.Format("<Site id='{0}' url='/sites/team' owner='admin'><Web id='{1}' title='Team' author='admin'>{2}{3}</Web></Site>", Site, RootWeb, lists, webs);
        }

        private static string List(Guid id, string title, string url, string type, string items)
        {
            return string.Format("<List id='{0}' title='{1}' url='{2}' type='{3}' author='admin'>{4}</List>", id, title, url, type, items);
        }

        private static string Item(Guid id, int itemId, string title, int day)
        {
            // day fills the day of the month of the created timestamp, and D2 pads it, so 9 is
            // written as 09.
            return string.Format("<Item id='{0}' itemId='{1}' title='{2}' created='2013-02-{3:D2}T10:00:00'/>", id, itemId, title, day);
        }

        private static string Folder(Guid id, int itemId, string name, string content)
        {
            return string.Format("<Folder id='{0}' itemId='{1}' name='{2}'>{3}</Folder>", id, itemId, name, content);
        }

        // ---- helpers ----
        private SetConnectionStringResult Connect(string catalog = "backup")
        {
            // The catalog names the .attached record to open, so "backup" reads backup.mdf and
            // "alien" reads alien.mdf.
            return m_Service.SetConnectionString("Data Source=HOST\\SQLEXPRESS;Initial Catalog=" + catalog + ";Integrated Security=True");
        }

        /// <summary>Reads a result file of the service and deletes it, as the client does.</summary>
        private static T Read<T>(string file)
        {
            // Checking first gives a clear failure, because DeserializeObject returns null for a
            // missing file.
            Assert.True(File.Exists(file), "no result file " + file);
            return Tools.DeserializeObject<T>(file);
        }

        private string WriteRequests(params TaskRequest[] requests)
        {
            // The requests are serialized into m_Folder, and the returned file path is what the
            // service expects as input.
            return Tools.SerializeObject(requests, m_Folder);
        }

        private static ListItemQueryState State(int pageSize, string search = null)
        {
            // A fresh CorrelatedId per state lets CancelOperation address one query.
            return new ListItemQueryState { CorrelatedId = Guid.NewGuid(), PageSize = pageSize, SearchCriteria = search };
        }

        private ListItem[] Items(ListItemQueryState state, bool? libraryOnly)
        {
            // The service fills the state's Result and ResultFileName and returns it; the caller's
            // state object is also updated, which the paging loop relies on.
            return Read<ListItem[]>(m_Service.GetAllListItems(state, libraryOnly).ResultFileName);
        }

        private static TaskRequest Request(Guid item, string target)
        {
            // Every request made here places its object under the root web.
            return new TaskRequest { ObjectId = item, ParentWebSiteId = RootWeb, TargetUrl = target };
        }

        // ---- jobs ----
        [Fact]
        public void SetConnectionStringOpensTheBackupAndFlagsAnAlienDatabase()
        {
            SetConnectionStringResult backup = Connect();
            Assert.NotEqual(Guid.Empty, backup.SessionId);
            Assert.False(backup.AlienDatabase);

            SetConnectionStringResult alien = Connect("alien");
            Assert.NotEqual(Guid.Empty, alien.SessionId);
            // Each connection opens its own session, so the two ids differ.
            Assert.NotEqual(backup.SessionId, alien.SessionId);
            Assert.True(alien.AlienDatabase);
        }

        [Fact]
        public void EmptyConnectionStringAndUnknownIdsGiveNothingOrAFault()
        {
            // Before any connection string is set, queries give empty results instead of faults.
            Assert.Empty(m_Service.GetSiteCollections());
            Assert.Equal(string.Empty, m_Service.GetLists(Guid.Empty, null));
            Assert.Null(m_Service.GetAllListItems(State(10), null).ResultFileName);

            Connect();
            Assert.Empty(m_Service.GetWebSites(Guid.NewGuid()));
            // An unknown list or site id surfaces as a WCF fault carrying SharePointExceptionData.
            Assert.Throws<FaultException<SharePointExceptionData>>(() => m_Service.RestoreList(Guid.Empty, RootWeb, Team));
            Assert.Throws<FaultException<SharePointExceptionData>>(() => m_Service.RestoreSiteCollection(Guid.Empty, Team));
            // Error data made from an exception alone names the method that made it.
            Assert.Contains(nameof(EmptyConnectionStringAndUnknownIdsGiveNothingOrAFault), new SharePointExceptionData(new InvalidOperationException()).MethodName);
        }

        [Fact]
        public void SiteCollectionsOfTheBackupWithTheirOriginParent()
        {
            Connect();
            SiteCollection site = Assert.Single(m_Service.GetSiteCollections());
            Assert.Equal(Site, site.Id);
            Assert.Equal(RootWeb, site.RootObjectId);
            Assert.Equal("Team", site.Title);
            Assert.Equal(Team, site.Url);
            // HasChildren is true because the root web has the projects sub web.
            Assert.True(site.HasChildren);

            OriginParentInfo origin = Assert.Single(m_Service.GetSiteCollectionOriginParentInfo(new[] { Site }));
            // A site collection's origin parent is its web application's URL.
            Assert.Equal("http://localhost/", origin.OriginParentUrl);
        }

        [Fact]
        public void WebSitesWithTheirLiveOriginParent()
        {
            Connect();
            WebSite[] webs = m_Service.GetWebSites(Site);
            // The webs come back as the root web, then projects, then its sub web alpha.
            Assert.Equal(new[] { RootWeb, Projects, Alpha }, webs.Select(w => w.Id));
            WebSite projects = webs[1];
            Assert.Equal(Team + "/projects", projects.Url);
            Assert.Equal(RootWeb, projects.Parent.Id);
            Assert.True(projects.IsRestorable);
            // The root web cannot be restored on its own, while a sub web can.
            Assert.False(webs[0].IsRestorable);
            // Guid.Empty as the site id still returns all three webs.
            Assert.Equal(3, m_Service.GetWebSites(Guid.Empty).Length);

            // The root web's site and the sub web's parent exist live; alpha's parent "projects" does not.
            OriginParentInfo[] origins = m_Service.GetWebSiteOriginParentInfo(new[] { RootWeb, Projects, Alpha });
            // An origin parent that does not exist live is reported as an empty string.
            Assert.Equal(new[] { Team, Team, "" }, origins.Select(o => o.OriginParentUrl));
        }

        [Fact]
        public void ListsAndLibrariesWithTheirLiveOriginParent()
        {
            Connect();
            List[] all = Read<List[]>(m_Service.GetLists(RootWeb, null));
            Assert.Equal(new[] { "Announcements", "Tasks", "Shared Documents" }, all.Select(l => l.Title));
            // Guid.Empty with true gives the libraries of every web, which here is only Shared
            // Documents.
            List library = Assert.Single(Read<List[]>(m_Service.GetLists(Guid.Empty, true)));
            Assert.True(library.IsLibrary);
            Assert.Equal(Team + "/Shared%20Documents", library.Url);
            // With false, only non-library lists come back, and they include the sub webs' Plans
            // and Links.
            Assert.Equal(new[] { "Announcements", "Tasks", "Plans", "Links" }, Read<List[]>(m_Service.GetLists(Guid.Empty, false)).Select(l => l.Title));

            OriginParentInfo[] origins = Read<OriginParentInfo[]>(m_Service.GetListOriginParentInfo(new[] { Tasks, Plans }));
            // Tasks lives under the root web, which exists live; Plans lives under projects, which
            // does not.
            Assert.Equal(new[] { Team, "" }, origins.Select(o => o.OriginParentUrl));
        }

        [Fact]
        public void ListItemsArePagedUntilTheLastPage()
        {
            Connect();
            // Eight items in pages of two take at least four calls. The state stays MoreData until
            // the last page, and the call counter stops a query that never completes.
            ListItemQueryState state = State(2);
            var ids = new System.Collections.Generic.List<Guid>();
            int calls = 0;
            do
            {
                ListItem[] page = Items(state, null);
                Assert.True(page.Length <= 2);
                ids.AddRange(page.Select(i => i.Id));
                Assert.True(++calls < 20);
            }
            while (state.Result == TaskResult.MoreData);

            Assert.Equal(TaskResult.Completed, state.Result);
            // Both sides are sorted because the order of the pages is not part of the contract.
            // The Reports folder and both documents count as items, while the empty Links list
            // adds none.
            Assert.Equal(new[] { Welcome, Meeting, Plan, Ship, Reports, Summary, Notes, AlphaPlan }.OrderBy(g => g), ids.OrderBy(g => g));
        }

        [Fact]
        public void SearchCriteriaSelectDocumentsAndItems()
        {
            Connect();
            // The trailing * matches a name prefix, and true restricts the search to libraries.
            ListItem summary = Assert.Single(Items(State(100, "summ*"), true));
            Assert.Equal(Summary, summary.Id);
            Assert.True(summary.IsDocument);
            // Extension carries no leading dot.
            Assert.Equal("txt", summary.Extension);
            Assert.Equal(new[] { "1.0", "2.0" }, summary.Versions.Select(v => v.VersionLabel).OrderBy(v => v));
            // The parent URL keeps the plain space, unlike the escaped library URL returned by
            // GetLists.
            Assert.Equal(Team + "/Shared Documents/Reports", summary.Parent.Url);

            // A quoted term matches in mid-word, so "otes" finds the notes document.
            Assert.Equal(Notes, Assert.Single(Items(State(100, "\"otes\""), true)).Id);
            Assert.Equal(Ship, Assert.Single(Items(State(100, "ship"), false)).Id);
            // Ship release sits in a list, so restricting the search to libraries finds nothing.
            Assert.Empty(Items(State(100, "ship"), true));
        }

        [Fact]
        public void CancelOperationStopsARunningQuery()
        {
            // The big database reuses Db and adds 3000 items, so a single page of 5000 holds the
            // whole query and cancellation has to stop it mid-run.
            Attach("big", Database(Db, 3000));
            Connect("big");
            ListItemQueryState state = State(5000);
            Task<ListItemQueryState> run = Task.Run(() => m_Service.GetAllListItems(state, null));
            // Cancelling repeatedly until the task ends makes a cancel land even if the query has
            // not yet registered its id.
            while (!run.IsCompleted)
                m_Service.CancelOperation(state.CorrelatedId);

            Assert.Equal(TaskResult.Canceled, run.Result.Result);
            // A cancelled query leaves no result file behind.
            Assert.Null(run.Result.ResultFileName);
        }

        [Fact]
        public void ListItemOriginParentIsTheLiveFolder()
        {
            Connect();
            // A request file with a string past the reader's default quota of 8192 characters is read too.
            string requests = WriteRequests(
                new TaskRequest { ObjectId = Summary, ParentWebSiteId = RootWeb, ParentUrl = ReportsUrl },
                new TaskRequest { ObjectId = AlphaPlan, ParentWebSiteId = Projects, ParentUrl = Team + "/projects/Lists/Plans" },
                new TaskRequest { ObjectId = Welcome, ParentWebSiteId = RootWeb, ParentUrl = Team + "/" + new string('x', 9000) });
            OriginParentInfo[] origins = Read<OriginParentInfo[]>(m_Service.GetListItemOriginParentInfo(requests));
            // Results follow the request order. Summary's folder exists live; AlphaPlan's web
            // projects does not; and the made-up long parent URL gives an empty string.
            Assert.Equal(new[] { ReportsUrl, "", "" }, origins.Select(o => o.OriginParentUrl));
        }

        [Fact]
        public void FoldersAndTheChildrenOfAFolder()
        {
            Connect();
            // Reports is the only folder, and it has children because summary.txt sits in it.
            ListItem reports = Assert.Single(Read<ListItem[]>(m_Service.GetAllFolders(State(100)).ResultFileName));
            Assert.Equal(Reports, reports.Id);
            Assert.True(reports.IsFolder);
            Assert.True(reports.HasChildren);

            ListItemQueryState children = m_Service.GetFolderChildren(State(100), Reports);
            Assert.Equal(Summary, Assert.Single(Read<ListItem[]>(children.ResultFileName)).Id);
        }

        [Fact]
        public void RestoreTargetsOfTheLiveFarm()
        {
            Connect();
            WebApplication webApp = Assert.Single(m_Service.GetTargetWebApplications());
            Assert.Equal("http://localhost/", webApp.Url);
            Assert.Equal("SharePoint - 80", webApp.Title);

            // The live site has no sub webs, so its root web is the only target for a sub web.
            WebSite web = Assert.Single(m_Service.GetTargetsForSubWebSite());
            Assert.Equal(RootWeb, web.Id);
            Assert.Equal(Team, web.Url);

            // Only the document library's root folder and its folder take a document.
            Assert.Equal(new[] { Team + "/Shared%20Documents", ReportsUrl }, m_Service.GetTargetsForListItem(Summary, false).Select(t => t.Url));
            // Asked for the folder Reports with true, the same two targets come back, checked here
            // by title.
            Assert.Equal(new[] { "Shared Documents", "Reports" }, m_Service.GetTargetsForListItem(Reports, true).Select(t => t.Title));
        }

        [Fact]
        public void RestoreWebSiteBringsBackTheSubWebWithItsContent()
        {
            Connect();
            Assert.False(m_Service.CheckExistWebSite(new[] { Team + "/projects" }));

            // The sub web is restored under the live team site together with its own sub web and
            // lists.
            Assert.Equal(TaskResult.Completed, m_Service.RestoreWebSite(Projects, Team));

            Assert.True(m_Service.CheckExistWebSite(new[] { Team + "/projects" }));
            Assert.True(m_Service.CheckExistWebSite(new[] { Team + "/projects/alpha" }));
            Assert.True(m_Service.CheckExistList(new[] { Team + "/projects/Lists/Plans" }));
            // After the restore, alpha's origin parent resolves to the live projects web, where
            // before it was empty.
            Assert.Equal(Team + "/projects", Assert.Single(m_Service.GetWebSiteOriginParentInfo(new[] { Alpha })).OriginParentUrl);
        }

        [Fact]
        public void RestoreListReplacesTheListOfTheSameTitle()
        {
            Connect();
            TaskRequest plan = Request(Plan, Team + "/Lists/Tasks");
            // CheckExistListItem looks for the object id at the target URL, and Plan is not yet in
            // the live Tasks list.
            Assert.False(m_Service.CheckExistListItem(new[] { plan }));

            Assert.Equal(TaskResult.Completed, m_Service.RestoreList(Tasks, RootWeb, Team));

            Assert.True(m_Service.CheckExistList(new[] { Team + "/Lists/Tasks" }));
            Assert.True(m_Service.CheckExistListItem(new[] { plan }));
            using (var site = new SPSite(Team))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal(new[] { "Plan release", "Ship release" }, web.Lists.TryGetList("Tasks").GetItems(new SPQuery()).Select(i => i.Title));
        }

        [Fact]
        public void RestoreListItemPutsTheDocumentAndTheItemIntoTheTarget()
        {
            Connect();
            TaskRequest summary = Request(Summary, ReportsUrl);
            TaskRequest welcome = Request(Welcome, Team + "/Lists/Announcements");
            Assert.False(m_Service.CheckExistListItem(new[] { summary }));
            Assert.False(m_Service.CheckExistListItem(new[] { welcome }));
            // Meeting exists in both the backup and the live site, so it is found before any
            // restore.
            Assert.True(m_Service.CheckExistListItem(new[] { Request(Meeting, Team + "/Lists/Announcements") }));

            Assert.Equal(TaskResult.Completed, m_Service.RestoreListItem(Summary, Docs, RootWeb, ReportsUrl));
            Assert.Equal(TaskResult.Completed, m_Service.RestoreListItem(Welcome, Announcements, RootWeb, Team + "/Lists/Announcements"));

            Assert.True(m_Service.CheckExistListItem(new[] { summary }));
            Assert.True(m_Service.CheckExistListItem(new[] { welcome }));
            // The document is restored only into the target folder, not into the library root.
            Assert.False(m_Service.CheckExistListItem(new[] { Request(Summary, Team + "/Shared%20Documents") }));
        }

        [Fact]
        public void CheckTargetsAndValidateSiteCollectionTargets()
        {
            Connect();
            // Each CheckExist call answers true when at least one of the given URLs exists.
            Assert.True(m_Service.CheckExistSiteCollection(new[] { "http://localhost/sites/none", Team }));
            Assert.False(m_Service.CheckExistSiteCollection(new[] { "http://localhost/sites/none" }));
            Assert.True(m_Service.CheckExistWebSite(new[] { "", Team }));
            Assert.False(m_Service.CheckExistWebSite(new[] { "http://localhost/sites/none" }));
            Assert.False(m_Service.CheckExistList(new[] { Team + "/Lists/Plans" }));
            // A list URL under no site collection is an absent list, not an error.
            Assert.False(m_Service.CheckExistList(new[] { "http://localhost/other/Lists/Tasks" }));
            Assert.True(m_Service.CheckExistList(new[] { "http://localhost/other/Lists/Tasks", Team + "/Lists/Tasks" }));

            ValidateTargetResult[] results = m_Service.ValidateTargetSiteCollections(new[]
            {
                new ValidateTargetRequest { TargetUrl = Team, SourceObjectId = Site, RootObjectId = RootWeb },
                new ValidateTargetRequest { TargetUrl = "http://localhost/sites/new", SourceObjectId = G(40), RootObjectId = G(41) },
                new ValidateTargetRequest { TargetUrl = "http://localhost/other/new", SourceObjectId = G(42), RootObjectId = G(43) },
                new ValidateTargetRequest { TargetUrl = "http://localhost/sites/copy", SourceObjectId = Site, RootObjectId = RootWeb }
            });
            // Four targets are validated but three results come back; the free URL under the
            // wildcard "sites" path is the one left out.
            Assert.Equal(3, results.Length);
            Assert.True(results.Single(r => r.TargetUrl == Team).IsTargetExist);
            ValidateTargetResult other = results.Single(r => r.TargetUrl == "http://localhost/other/new");
            Assert.True(other.IsManagedPathMissed);
            // The offered managed paths are the web application's two prefixes from farm.xml.
            Assert.Equal(new[] { "", "sites" }, other.AvailableManagedPathes.Select(p => p.Name));
            ValidateTargetResult copy = results.Single(r => r.TargetUrl == "http://localhost/sites/copy");
            // The copy target reuses the ids of the live team site, so it is reported as already
            // existing under the live URL.
            Assert.True(copy.IsExistWithSameId);
            Assert.Equal(Team, copy.ExistingIdUrl);
        }

        [Fact]
        public void SaveFilesToDiskWritesTheChosenVersion()
        {
            Connect();
            string current = Path.Combine(m_Folder, "current");
            string first = Path.Combine(m_Folder, "first");
            Directory.CreateDirectory(current);
            Directory.CreateDirectory(first);

            // The version label picks the content, and the file is written into the given folder
            // under its own name.
            Assert.Equal(TaskResult.Completed, m_Service.SaveFilesToDisk(RootWeb, "Shared Documents/Reports/summary.txt", current, "2.0"));
            Assert.Equal(TaskResult.Completed, m_Service.SaveFilesToDisk(RootWeb, "Shared Documents/Reports/summary.txt", first, "1.0"));

            Assert.Equal("Second summary", File.ReadAllText(Path.Combine(current, "summary.txt")));
            Assert.Equal("First summary", File.ReadAllText(Path.Combine(first, "summary.txt")));
            // A path with no matching document yields TaskResult.Error instead of an exception.
            Assert.Equal(TaskResult.Error, m_Service.SaveFilesToDisk(RootWeb, "Shared Documents/missing.txt", first, "1.0"));
        }
    }
}
