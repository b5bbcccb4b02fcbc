// Stand-in for SharePoint's server object model (not the real library): site collections and webs over the in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A site collection; new SPSite(url) finds the live one whose path holds the URL. Dispose has nothing to free.</summary>
    public class SPSite : IDisposable
    {
        internal readonly XElement Element;
        private readonly string m_RequestedPath;

        internal SPSite(XElement element)
        {
            Element = element;
            m_RequestedPath = StandIn.PathOf(StandIn.Str(element, "url"));
        }

        public SPSite(string requestUrl)
        {
            Element = StandIn.SiteAt(requestUrl, false);
            if (Element == null)
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", requestUrl));
            m_RequestedPath = StandIn.PathOf(requestUrl);
        }

        public Guid ID { get { return StandIn.Id(Element); } }
        public string ServerRelativeUrl { get { return StandIn.PathOf(StandIn.Str(Element, "url")); } }
        public string Url { get { return StandIn.AbsoluteUrl(Element, ServerRelativeUrl); } }
        public SPWeb RootWeb { get { return new SPWeb(Element.Element("Web"), ServerRelativeUrl); } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(Element.Descendants("Web")); } }
        public SPUser Owner { get { return new SPUser(StandIn.Str(Element, "owner")); } }
        public DateTime LastContentModifiedDate { get { return StandIn.Date(Element, "lastContentModified"); } }
        public SPWebApplication WebApplication { get { return SPContentDatabase.For(Element.Parent).WebApplication; } }
        /// <summary>
        /// This value is only stored, and no update here is refused when it is false. SharePoint,
        /// unlike this stub, can reject changes made during a GET request without it. SPWeb's
        /// property below behaves the same way.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public SPRecycleBinItemCollection RecycleBin { get { return new SPRecycleBinItemCollection(); } }

        /// <summary>The deepest web that holds the URL this site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return new SPWeb(StandIn.WebAt(Element, m_RequestedPath, false), m_RequestedPath);
        }

        public SPWeb OpenWeb(string strUrl)
        {
            return OpenWeb(strUrl, true);
        }

        /// <summary>Server-relative, absolute or site-relative URL; a web that is not there comes back with Exists false,
        /// unless requireExactUrl is false, which falls back to the deepest web holding the URL.</summary>
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            string path = strUrl.StartsWith("/") || strUrl.Contains("://") ? StandIn.PathOf(strUrl) : StandIn.Combine(ServerRelativeUrl, StandIn.PathOf(strUrl));
            return new SPWeb(StandIn.WebAt(Element, path, requireExactUrl), path);
        }

        public static bool Exists(Uri url)
        {
            return StandIn.SiteAt(url.AbsoluteUri, true) != null;
        }

        /// <summary>The stand-in keeps no site cache, so there is nothing to invalidate.</summary>
        public static void InvalidateCacheEntry(Uri uri, Guid siteId)
        {
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly XElement m_Element;
        private readonly string m_Path;

        internal SPWeb(XElement element, string path = null)
        {
            m_Element = element;
            m_Path = path;
        }

        internal XElement Element
        {
            get
            {
                if (m_Element == null)
                    throw new FileNotFoundException(string.Format("There is no Web named \"{0}\".", m_Path));
                return m_Element;
            }
        }

        public bool Exists { get { return StandIn.IsAttached(m_Element); } }
        public Guid ID { get { return StandIn.Id(Element); } }
        public string Title { get { return StandIn.Str(Element, "title"); } }
        public string Description { get { return StandIn.Str(Element, "description"); } }
        public string Name { get { return StandIn.Str(Element, "name"); } }
        public string ServerRelativeUrl { get { return StandIn.WebPath(Element); } }
        public string Url { get { return StandIn.AbsoluteUrl(Element, ServerRelativeUrl); } }
        public bool IsRootWeb { get { return Element.Parent.Name == "Site"; } }
        public SPSite Site { get { return new SPSite(StandIn.SiteOf(Element)); } }
        public SPWeb ParentWeb { get { return IsRootWeb ? null : new SPWeb(Element.Parent); } }
        public Guid ParentWebId { get { return IsRootWeb ? Guid.Empty : StandIn.Id(Element.Parent); } }
        public SPUser Author { get { return new SPUser(StandIn.Str(Element, "author")); } }
        public DateTime Created { get { return StandIn.Date(Element, "created"); } }
        public string WebTemplate { get { return StandIn.Str(Element, "webTemplate"); } }
        public int WebTemplateId { get { return StandIn.Int(Element, "webTemplateId", 1); } }
        public short Configuration { get { return (short)StandIn.Int(Element, "configuration"); } }
        public uint Language { get { return (uint)StandIn.Int(Element, "language", 1033); } }
        public SPListCollection Lists { get { return new SPListCollection(Element); } }
        public SPWebCollection Webs { get { return new SPWebCollection(Element.Elements("Web")); } }
        public SPFolder RootFolder { get { return new SPFolder(Element); } }
        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>Changes are made in memory as they happen, so there is nothing left to save.</summary>
        public void Update()
        {
        }

        public void Delete()
        {
            if (IsRootWeb)
                throw new SPException("The root web of a site collection cannot be deleted.");
            if (Element.Elements("Web").Any())
                throw new SPException(string.Format("Error deleting Web site \"{0}\". You can't delete a site that has subsites.", ServerRelativeUrl));
            Element.Remove();
        }

        /// <summary>Server-relative, absolute or web-relative URL to a path of this web.</summary>
        private string PathOf(string url)
        {
            return url.StartsWith("/") || url.Contains("://") ? StandIn.PathOf(url) : StandIn.Combine(ServerRelativeUrl, StandIn.PathOf(url));
        }

        public SPListItem GetListItem(string strUrl)
        {
            XElement found = StandIn.Resolve(Element, PathOf(strUrl));
            if (found == null || !StandIn.IsItem(found))
                throw new FileNotFoundException(string.Format("The list item {0} was not found.", strUrl));
            return new SPListItem(found);
        }

        public SPFolder GetFolder(string strUrl)
        {
            XElement found = StandIn.Resolve(Element, PathOf(strUrl));
            return found != null && (found.Name == "Web" || found.Name == "List" || found.Name == "Folder") ? new SPFolder(found) : new SPFolder(null, strUrl);
        }

        /// <summary>A folder of this web's lists (root folders included) or the web's own root folder.</summary>
        public SPFolder GetFolder(Guid uniqueId)
        {
            if (StandIn.Derived(Element, "rootFolder") == uniqueId)
                return RootFolder;
            foreach (XElement list in Element.Elements("List"))
            {
                if (StandIn.Derived(list, "rootFolder") == uniqueId)
                    return new SPFolder(list);
                XElement folder = list.Descendants("Folder").FirstOrDefault(f => StandIn.Id(f) == uniqueId);
                if (folder != null)
                    return new SPFolder(folder);
            }
            return new SPFolder(null, uniqueId.ToString("B"));
        }

        public SPList GetList(string strUrl)
        {
            string path = PathOf(strUrl);
            XElement list = Element.Elements("List").FirstOrDefault(l => StandIn.Within(path, StandIn.ServerRelativeUrl(l)));
            if (list == null)
                throw new FileNotFoundException(string.Format("The list {0} was not found in the web {1}.", strUrl, ServerRelativeUrl));
            return SPList.Create(list);
        }

        /// <summary>The folder, file, list item or web at the URL.</summary>
        public object GetObject(string strUrl)
        {
            XElement found = StandIn.Resolve(Element, PathOf(strUrl));
            if (found == null)
                throw new FileNotFoundException(string.Format("The object {0} was not found.", strUrl));
            if (found.Name == "Web")
                return new SPWeb(found);
            if (found.Name == "List" || found.Name == "Folder")
                return new SPFolder(found);
            return found.Name == "File" ? (object)new SPFile(found) : new SPListItem(found);
        }

        /// <summary>
        /// The body is empty, unlike SharePoint, where disposing an SPWeb releases the unmanaged
        /// resources it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<XElement> m_Webs;

        internal SPWebCollection(IEnumerable<XElement> webs) { m_Webs = webs.ToList(); }

        public int Count { get { return m_Webs.Count; } }

        public SPWeb this[int index] { get { return new SPWeb(m_Webs[index]); } }

        public IEnumerator<SPWeb> GetEnumerator() { return m_Webs.Select(w => new SPWeb(w)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly List<XElement> m_Lists;

        internal SPListCollection(XElement web) { m_Lists = web.Elements("List").ToList(); }

        public int Count { get { return m_Lists.Count; } }

        /// <summary>
        /// fetchMetadata is ignored, and the list comes back the same either way, unlike
        /// SharePoint, where false skips loading some of the list's metadata.
        /// </summary>
        public SPList GetList(Guid uniqueID, bool fetchMetadata)
        {
            XElement list = m_Lists.FirstOrDefault(l => StandIn.Id(l) == uniqueID);
            if (list == null)
                throw new SPException(string.Format("List {0} does not exist.", uniqueID.ToString("B")));
            return SPList.Create(list);
        }

        public SPList TryGetList(string listTitle)
        {
            XElement list = m_Lists.FirstOrDefault(l => StandIn.Str(l, "title").Equals(listTitle, StandIn.Ic));
            return list == null ? null : SPList.Create(list);
        }

        public IEnumerator<SPList> GetEnumerator() { return m_Lists.Select(SPList.Create).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
