// Stand-in for SharePoint's server object model (not the real library): farm, web applications, content databases, backup and restore, deleted sites and timer jobs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration.Backup;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default }

    public enum SPPrefixType { WildcardInclusion, ExplicitInclusion }

    public enum SPRunningJobStatus { Succeeded, Failed }

    /// <summary>SPFarm.Local is null when SHAREPOINT_STANDIN_FARM names no farm file.</summary>
    public class SPFarm
    {
        private readonly XElement m_Farm;

        private SPFarm(XElement farm) { m_Farm = farm; }

        public static SPFarm Local
        {
            get
            {
                XElement farm = StandIn.Farm;
                return farm == null ? null : new SPFarm(farm);
            }
        }

        public Version BuildVersion
        {
            get { string version = StandIn.Str(m_Farm, "buildVersion"); return new Version(version.Length == 0 ? "14.0.0.0" : version); }
        }
    }

    public class SPWebService
    {
        private readonly XElement m_Farm;

        private SPWebService(XElement farm) { m_Farm = farm; }

        public static SPWebService ContentService
        {
            get
            {
                XElement farm = StandIn.Farm;
                return farm == null ? null : new SPWebService(farm);
            }
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return m_Farm.Elements("WebApplication").Select(SPWebApplication.For).ToList(); }
        }

        public bool RemoteAdministratorAccessDenied
        {
            get { return StandIn.Bool(m_Farm, "remoteAdministratorAccessDenied", true); }
            set { m_Farm.SetAttributeValue("remoteAdministratorAccessDenied", value ? "true" : "false"); }
        }

        /// <summary>Saves the setting into the farm file, as the farm configuration keeps it.</summary>
        public void Update()
        {
            StandIn.PersistFarmAttribute("remoteAdministratorAccessDenied", RemoteAdministratorAccessDenied ? "true" : "false");
        }
    }

    public class SPWebApplication
    {
        internal readonly XElement Element;
        private readonly List<SPJobHistory> m_JobHistory = new List<SPJobHistory>();

        private SPWebApplication(XElement element) { Element = element; }

        /// <summary>One object per web application element, so its job history lasts.</summary>
        internal static SPWebApplication For(XElement element)
        {
            SPWebApplication result = element.Annotation<SPWebApplication>();
            if (result == null)
            {
                result = new SPWebApplication(element);
                element.AddAnnotation(result);
            }
            return result;
        }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            XElement element = StandIn.WebApplicationAt(requestUri);
            return element == null ? null : For(element);
        }

        public Guid Id { get { return StandIn.Id(Element); } }
        public string Name { get { return StandIn.Str(Element, "name"); } }
        public string DisplayName { get { string name = StandIn.Str(Element, "displayName"); return name.Length > 0 ? name : Name; } }
        public SPSiteCollection Sites { get { return new SPSiteCollection(Element.Elements("ContentDatabase"), this); } }
        public IEnumerable<SPContentDatabase> ContentDatabases { get { return Element.Elements("ContentDatabase").Select(SPContentDatabase.For).ToList(); } }
        public SPPrefixCollection Prefixes { get { return new SPPrefixCollection(Element.Elements("Prefix")); } }
        public SPJobDefinitionCollection JobDefinitions { get { return new SPJobDefinitionCollection(Element.Elements("JobDefinition").Select(j => new SPJobDefinition(this, j))); } }

        /// <summary>
        /// The history lives only in memory on this annotated web application object, whereas
        /// SharePoint keeps job history in the configuration database.
        /// </summary>
        public IEnumerable<SPJobHistory> JobHistoryEntries
        {
            get { lock (m_JobHistory) return m_JobHistory.ToList(); }
        }

        /// <summary>
        /// The zone is ignored here: every zone gives the one url attribute with a trailing slash,
        /// while SharePoint returns the zone's own alternate access mapping URL.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            string url = StandIn.Str(Element, "url");
            return new Uri(url.EndsWith("/") ? url : url + "/");
        }

        /// <summary>The deleted site collections with this id that are still kept.</summary>
        public SPDeletedSiteCollection GetDeletedSites(Guid siteId)
        {
            return new SPDeletedSiteCollection(this, Element.Elements("ContentDatabase").Elements("Site")
                .Where(s => StandIn.Bool(s, "deleted") && !StandIn.Bool(s, "gradualDelete") && StandIn.Id(s) == siteId));
        }

        internal void AddHistory(SPJobHistory entry)
        {
            lock (m_JobHistory) m_JobHistory.Add(entry);
        }
    }

    public class SPContentDatabase
    {
        internal readonly XElement Element;
        private readonly Guid m_Id;
        private readonly string m_ConnectionString;
        private XElement m_Outside;

        private SPContentDatabase(XElement element, Guid id, string connectionString)
        {
            Element = element;
            m_Id = id;
            m_ConnectionString = connectionString;
            element.AddAnnotation(this);
        }

        /// <summary>The object of a content database element of the farm (made once).</summary>
        internal static SPContentDatabase For(XElement element)
        {
            SPContentDatabase result = element.Annotation<SPContentDatabase>();
            if (result != null)
                return result;
            var connection = new SqlConnectionStringBuilder { DataSource = StandIn.Str(element, "server"), InitialCatalog = StandIn.Str(element, "name"), IntegratedSecurity = true };
            return new SPContentDatabase(element, StandIn.Id(element), connection.ConnectionString);
        }

        /// <summary>
        /// Opens a database that no web application uses: the instance folder under
        /// SQLSERVER_STANDIN_ROOT ("\" in the name as "$"), "&lt;catalog&gt;.attached" there, and the
        /// primary data file named on its first line, which holds a ContentDatabase element. The
        /// object gets a new Id; the database's own id stays in the non-public DatabaseId.
        /// </summary>
        public static SPContentDatabase CreateUnattachedContentDatabase(SqlConnectionStringBuilder connectionString)
        {
            string root = Environment.GetEnvironmentVariable(StandIn.SqlRootVariable);
            string server = connectionString.DataSource;
            string folder = string.IsNullOrEmpty(root) || string.IsNullOrEmpty(server) ? null : Path.Combine(root, server.Replace('\\', '$'));
            if (folder == null || !Directory.Exists(folder))
                throw new SPException(string.Format("Cannot connect to the database server \"{0}\".", server));
            string attached = Path.Combine(folder, connectionString.InitialCatalog + ".attached");
            string dataFile = File.Exists(attached) ? File.ReadAllLines(attached, Encoding.UTF8).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) : null;
            if (dataFile == null || !File.Exists(dataFile))
                throw new SPException(string.Format("Cannot open database \"{0}\" on \"{1}\".", connectionString.InitialCatalog, server));
            XElement database = StandIn.Prepare(XDocument.Load(dataFile).Root);
            if (database.Name != "ContentDatabase")
                throw new SPException(string.Format("The database \"{0}\" is not a content database.", connectionString.InitialCatalog));
            return new SPContentDatabase(database, Guid.NewGuid(), connectionString.ConnectionString);
        }

        public Guid Id { get { return m_Id; } }

        internal Guid DatabaseId { get { return StandIn.Id(Element); } }

        public string DatabaseConnectionString { get { return m_ConnectionString; } }

        public SPSiteCollection Sites { get { return new SPSiteCollection(new[] { Element }, Element.Parent == null ? null : WebApplication); } }

        /// <summary>Its web application; for an unattached database the one that holds a database of the same id, else a web application of its own outside the farm.</summary>
        public SPWebApplication WebApplication
        {
            get
            {
                if (Element.Parent != null)
                    return SPWebApplication.For(Element.Parent);
                XElement farm = StandIn.Farm;
                XElement attached = farm == null ? null : farm.Elements("WebApplication").Elements("ContentDatabase").FirstOrDefault(d => StandIn.Id(d) == DatabaseId);
                if (attached != null)
                    return SPWebApplication.For(attached.Parent);
                if (m_Outside == null)
                    m_Outside = new XElement("WebApplication", new XAttribute("id", Guid.Empty), new XAttribute("name", string.Empty), new XAttribute("url", "http://unattached-content-database/"));
                return SPWebApplication.For(m_Outside);
            }
        }
    }

    /// <summary>The live site collections of some content databases; restore needs the web application that owns them.</summary>
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<XElement> m_Databases;
        private readonly SPWebApplication m_WebApplication;

        internal SPSiteCollection(IEnumerable<XElement> databases, SPWebApplication webApplication)
        {
            m_Databases = databases.ToList();
            m_WebApplication = webApplication;
        }

        public int Count { get { return StandIn.LiveSites(m_Databases).Count(); } }

        /// <summary>Writes the site collection at the URL's path to a backup file.</summary>
        public void Backup(string strSiteUrl, string strFilename, bool bOverwrite)
        {
            string path = StandIn.PathOf(strSiteUrl);
            XElement site = LiveSiteAt(path);
            if (site == null)
                throw new FileNotFoundException(string.Format("The site collection {0} was not found.", strSiteUrl));
            if (File.Exists(strFilename) && !bOverwrite)
                throw new SPException(string.Format("The file {0} already exists.", strFilename));
            SiteBackupFile.Write(site, strFilename);
        }

        /// <summary>Restores a backup file as the site collection at the URL, keeping its ids.</summary>
        public void Restore(string strSiteUrl, string strFilename, bool bOverwrite)
        {
            if (m_WebApplication == null || m_Databases.Count == 0)
                throw new InvalidOperationException("Site collections can only be restored into a web application of the farm.");
            string path = StandIn.PathOf(strSiteUrl);
            if (!StandIn.IsManagedPath(m_WebApplication.Element, path))
                throw new SPException(string.Format("The URL {0} is not under a managed path of the web application.", strSiteUrl));
            XElement site = SiteBackupFile.Read(strFilename);
            XElement existing = LiveSiteAt(path);
            if (existing != null && !bOverwrite)
                throw new SPException(string.Format("Another site already exists at {0}.", strSiteUrl));
            if (existing != null)
                existing.Remove();
            if (m_Databases.Elements("Site").Any(s => StandIn.Id(s) == StandIn.Id(site)))
                throw new SPException(string.Format("A site collection with the id {0} already exists in the web application.", StandIn.Id(site)));
            site.SetAttributeValue("url", path);
            m_Databases.OrderBy(d => d.Elements("Site").Count()).First().Add(site);
        }

        private XElement LiveSiteAt(string path)
        {
            return StandIn.LiveSites(m_Databases).FirstOrDefault(s => StandIn.PathOf(StandIn.Str(s, "url")).Equals(path, StandIn.Ic));
        }

        public IEnumerator<SPSite> GetEnumerator() { return StandIn.LiveSites(m_Databases).ToList().Select(s => new SPSite(s)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPDeletedSiteCollection : IEnumerable<SPDeletedSite>
    {
        private readonly List<SPDeletedSite> m_Sites;

        internal SPDeletedSiteCollection(SPWebApplication webApplication, IEnumerable<XElement> sites)
        {
            m_Sites = sites.Select(s => new SPDeletedSite(webApplication, s)).ToList();
        }

        public IEnumerator<SPDeletedSite> GetEnumerator() { return m_Sites.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A site collection marked deleted="true" in its content database.</summary>
    public class SPDeletedSite
    {
        private readonly SPWebApplication m_WebApplication;
        private readonly XElement m_Site;

        internal SPDeletedSite(SPWebApplication webApplication, XElement site)
        {
            m_WebApplication = webApplication;
            m_Site = site;
        }

        public string Path { get { return StandIn.PathOf(StandIn.Str(m_Site, "url")); } }

        public void Restore()
        {
            if (m_WebApplication.Sites.Any(s => s.ServerRelativeUrl.Equals(Path, StandIn.Ic)))
                throw new SPException(string.Format("Another site already exists at {0}.", Path));
            m_Site.SetAttributeValue("deleted", null);
        }

        /// <summary>Marks the site for the gradual delete job, which removes it.</summary>
        public void Delete()
        {
            m_Site.SetAttributeValue("gradualDelete", "true");
        }
    }

    public class SPPrefixCollection : IEnumerable<SPPrefix>
    {
        private readonly List<SPPrefix> m_Prefixes;

        internal SPPrefixCollection(IEnumerable<XElement> prefixes)
        {
            m_Prefixes = prefixes.Select(p => new SPPrefix(StandIn.Str(p, "name"), (SPPrefixType)Enum.Parse(typeof(SPPrefixType), StandIn.Str(p, "type")))).ToList();
        }

        public int Count { get { return m_Prefixes.Count; } }

        public IEnumerator<SPPrefix> GetEnumerator() { return m_Prefixes.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPPrefix
    {
        internal SPPrefix(string name, SPPrefixType type)
        {
            Name = name;
            PrefixType = type;
        }

        public string Name { get; private set; }
        public SPPrefixType PrefixType { get; private set; }
    }

    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly List<SPJobDefinition> m_Jobs;

        internal SPJobDefinitionCollection(IEnumerable<SPJobDefinition> jobs) { m_Jobs = jobs.ToList(); }

        public IEnumerator<SPJobDefinition> GetEnumerator() { return m_Jobs.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A timer job of a web application. The stand-in knows the work of "job-site-deletion"
    /// (removing the site collections marked for gradual delete); any other job fails.
    /// </summary>
    public class SPJobDefinition
    {
        private readonly SPWebApplication m_WebApplication;
        private readonly XElement m_Job;

        internal SPJobDefinition(SPWebApplication webApplication, XElement job)
        {
            m_WebApplication = webApplication;
            m_Job = job;
        }

        public string Name { get { return StandIn.Str(m_Job, "name"); } }
        public Guid Id { get { return StandIn.Id(m_Job); } }

        /// <summary>
        /// The work runs synchronously inside this call, and its history entry exists on return,
        /// whereas SharePoint's RunNow only schedules the job for the timer service to run later.
        /// </summary>
        public void RunNow()
        {
            DateTime start = DateTime.UtcNow;
            SPRunningJobStatus status = SPRunningJobStatus.Failed;
            if (Name == "job-site-deletion")
            {
                foreach (XElement site in m_WebApplication.Element.Elements("ContentDatabase").Elements("Site").Where(s => StandIn.Bool(s, "gradualDelete")).ToList())
                    site.Remove();
                status = SPRunningJobStatus.Succeeded;
            }
            m_WebApplication.AddHistory(new SPJobHistory(Id, start, status));
        }
    }

    public class SPJobHistory
    {
        internal SPJobHistory(Guid jobDefinitionId, DateTime startTime, SPRunningJobStatus status)
        {
            JobDefinitionId = jobDefinitionId;
            StartTime = startTime;
            Status = status;
        }

        public Guid JobDefinitionId { get; private set; }
        public DateTime StartTime { get; private set; }
        public SPRunningJobStatus Status { get; private set; }
    }
}

namespace Microsoft.SharePoint.Administration.Backup
{
    /// <summary>The stand-in's backup file: one Site element with all its content.</summary>
    internal static class SiteBackupFile
    {
        internal static void Write(XElement site, string file)
        {
            new XDocument(new XElement("SiteBackup", new XElement(site))).Save(file);
        }

        internal static XElement Read(string file)
        {
            return new XElement(XDocument.Load(file).Root.Element("Site"));
        }
    }
}
