// Stand-in for SharePoint's server object model (not the real library): the farm and content databases as XML held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Loads the farm from the XML file named by SHAREPOINT_STANDIN_FARM and answers the path
    /// questions the object model asks of it. Elements: Farm > WebApplication (Prefix,
    /// JobDefinition, ContentDatabase) > Site > Web (nested Webs) > List > Folder / File / Item,
    /// File > Version. A content database file (.mdf) holds one ContentDatabase element.
    /// </summary>
    internal static class StandIn
    {
        internal const string FarmVariable = "SHAREPOINT_STANDIN_FARM";
        internal const string SqlRootVariable = "SQLSERVER_STANDIN_ROOT";
        internal const StringComparison Ic = StringComparison.OrdinalIgnoreCase;

        private static readonly object s_Sync = new object();
        private static string s_Path;
        private static XElement s_Farm;

        /// <summary>
        /// The live farm, loaded once per process (again when the variable names another file);
        /// null when the variable is not set, as on a machine that is joined to no farm.
        /// </summary>
        internal static XElement Farm
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(FarmVariable);
                lock (s_Sync)
                {
                    if (string.IsNullOrEmpty(path))
                        return null;
                    if (s_Farm == null || s_Path != path)
                    {
                        s_Farm = Prepare(XDocument.Load(path).Root);
                        s_Path = path;
                    }
                    return s_Farm;
                }
            }
        }

        /// <summary>Writes one attribute of the farm root back to the farm file, leaving the rest of the file as it is.</summary>
        internal static void PersistFarmAttribute(string name, string value)
        {
            if (Farm == null)
                return;
            XDocument document = XDocument.Load(s_Path, LoadOptions.PreserveWhitespace);
            document.Root.SetAttributeValue(name, value);
            var settings = new XmlWriterSettings { OmitXmlDeclaration = document.Declaration == null, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(s_Path, settings))
                document.Save(writer);
        }

        /// <summary>Numbers the items that carry no itemId, after the highest one of their list, in document order.</summary>
        internal static XElement Prepare(XElement root)
        {
            foreach (XElement list in root.DescendantsAndSelf("List"))
            {
                int max = Items(list, true).Select(e => Int(e, "itemId")).DefaultIfEmpty(0).Max();
                foreach (XElement item in Items(list, true).Where(e => e.Attribute("itemId") == null).ToList())
                    item.SetAttributeValue("itemId", ++max);
            }
            return root;
        }

        // ---- attributes ----
        internal static string Str(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? string.Empty : a.Value;
        }

        internal static Guid Id(XElement e) { return Guid.Parse(Str(e, "id")); }

        internal static int Int(XElement e, string name, int byDefault = 0)
        {
            string s = Str(e, name);
            return s.Length == 0 ? byDefault : int.Parse(s, CultureInfo.InvariantCulture);
        }

        internal static bool Bool(XElement e, string name, bool byDefault = false)
        {
            string s = Str(e, name);
            return s.Length == 0 ? byDefault : bool.Parse(s);
        }

        internal static DateTime Date(XElement e, string name)
        {
            string s = Str(e, name);
            return s.Length == 0 ? DateTime.MinValue : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>A fixed id made from another one, for objects the XML does not name (root folders).</summary>
        internal static Guid Derived(XElement e, string what)
        {
            string given = Str(e, what + "Id");
            if (given.Length > 0)
                return Guid.Parse(given);
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Id(e).ToString("N") + what)));
        }

        // ---- paths: "/a/b", unescaped, no trailing slash, "/" for the root ----
        internal static string PathOf(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "/";
            string path = url.Contains("://") ? new Uri(url).LocalPath : Uri.UnescapeDataString(url);
            return "/" + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        internal static bool Within(string path, string prefix)
        {
            return prefix == "/" || path.Equals(prefix, Ic) || path.StartsWith(prefix + "/", Ic);
        }

        internal static string Rest(string path, string prefix)
        {
            return prefix == "/" ? path.Substring(1) : path.Length == prefix.Length ? string.Empty : path.Substring(prefix.Length + 1);
        }

        internal static string Combine(string path, string relative)
        {
            relative = relative.Trim('/');
            return relative.Length == 0 ? path : path == "/" ? "/" + relative : path + "/" + relative;
        }

        // ---- the tree ----
        internal static bool IsItem(XElement e) { return e.Name == "Item" || e.Name == "Folder" || e.Name == "File"; }

        internal static IEnumerable<XElement> Items(XElement container, bool recursive)
        {
            return (recursive ? container.Descendants() : container.Elements()).Where(IsItem);
        }

        internal static bool IsAttached(XElement e) { return e != null && e.Parent != null; }

        internal static XElement WebOf(XElement e) { return e.AncestorsAndSelf("Web").First(); }
        internal static XElement ListOf(XElement e) { return e.AncestorsAndSelf("List").FirstOrDefault(); }
        internal static XElement SiteOf(XElement e) { return e.AncestorsAndSelf("Site").First(); }

        internal static string WebPath(XElement web)
        {
            return web.Parent.Name == "Site" ? PathOf(Str(web.Parent, "url")) : Combine(WebPath(web.Parent), Str(web, "name"));
        }

        internal static string LeafName(XElement e)
        {
            if (e.Name == "Item")
                return Int(e, "itemId") + "_.000";
            if (e.Name == "List")
                return Str(e, "url").Trim('/').Split('/').Last();
            return Str(e, "name");
        }

        /// <summary>URL of a list, folder, file or item relative to its web ("Shared Documents/a.txt").</summary>
        internal static string WebRelativeUrl(XElement e)
        {
            return e.Name == "List" ? Str(e, "url").Trim('/') : WebRelativeUrl(e.Parent) + "/" + LeafName(e);
        }

        internal static string ServerRelativeUrl(XElement e)
        {
            return e.Name == "Web" ? WebPath(e) : Combine(WebPath(WebOf(e)), WebRelativeUrl(e));
        }

        /// <summary>Absolute URL: the web application's address followed by the server-relative path.</summary>
        internal static string AbsoluteUrl(XElement e, string path)
        {
            XElement site = SiteOf(e);
            string webApp = Administration.SPContentDatabase.For(site.Parent).WebApplication.GetResponseUri(Administration.SPUrlZone.Default).AbsoluteUri.TrimEnd('/');
            return path == "/" ? webApp : webApp + path;
        }

        /// <summary>The web of the site at exactly this path, or (not exact) the deepest web that holds it.</summary>
        internal static XElement WebAt(XElement site, string path, bool exact)
        {
            XElement best = null;
            int length = -1;
            foreach (XElement web in site.Descendants("Web"))
            {
                string webPath = WebPath(web);
                if (exact ? webPath.Equals(path, Ic) : Within(path, webPath) && webPath.Length > length)
                {
                    best = web;
                    length = webPath.Length;
                }
            }
            return best;
        }

        /// <summary>The web itself, or the list, folder, file or item of the web at this server-relative path; null when none.</summary>
        internal static XElement Resolve(XElement web, string path)
        {
            string webPath = WebPath(web);
            if (path.Equals(webPath, Ic))
                return web;
            if (!Within(path, webPath))
                return null;
            string rest = "/" + Rest(path, webPath);
            foreach (XElement list in web.Elements("List"))
            {
                string listPath = "/" + Str(list, "url").Trim('/');
                if (!Within(rest, listPath))
                    continue;
                XElement current = list;
                foreach (string part in Rest(rest, listPath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    current = current.Elements().Where(IsItem).FirstOrDefault(c => LeafName(c).Equals(part, Ic));
                    if (current == null)
                        return null;
                }
                return current;
            }
            return null;
        }

        // ---- farm lookups ----
        internal static IEnumerable<XElement> LiveSites(IEnumerable<XElement> contentDatabases)
        {
            return contentDatabases.Elements("Site").Where(s => !Bool(s, "deleted"));
        }

        internal static XElement WebApplicationAt(Uri uri)
        {
            XElement farm = Farm;
            if (farm == null)
                return null;
            return farm.Elements("WebApplication").FirstOrDefault(w =>
                Uri.Compare(new Uri(Str(w, "url")), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, Ic) == 0);
        }

        /// <summary>The live site collection of the farm whose path is the longest one holding the URL; null when none.</summary>
        internal static XElement SiteAt(string url, bool exact)
        {
            XElement webApp = WebApplicationAt(new Uri(url));
            if (webApp == null)
                return null;
            string path = PathOf(url);
            return LiveSites(webApp.Elements("ContentDatabase"))
                .Where(s => exact ? PathOf(Str(s, "url")).Equals(path, Ic) : Within(path, PathOf(Str(s, "url"))))
                .OrderByDescending(s => PathOf(Str(s, "url")).Length)
                .FirstOrDefault();
        }

        /// <summary>An explicit inclusion equal to the path, or a wildcard inclusion equal to its parent part.</summary>
        internal static bool IsManagedPath(XElement webApp, string path)
        {
            string name = path.Trim('/');
            string parent = name.Contains("/") ? name.Substring(0, name.LastIndexOf('/')) : null;
            return webApp.Elements("Prefix").Any(p =>
                (Str(p, "type") == "ExplicitInclusion" && Str(p, "name").Trim('/').Equals(name, Ic)) ||
                (Str(p, "type") == "WildcardInclusion" && parent != null && Str(p, "name").Trim('/').Equals(parent, Ic)));
        }

        internal static void Log(string file, string line)
        {
            if (!string.IsNullOrEmpty(file))
                File.AppendAllText(file, string.Format(CultureInfo.InvariantCulture, "[{0:u}] {1}{2}", DateTime.Now, line, Environment.NewLine));
        }
    }
}
