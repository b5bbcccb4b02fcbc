// Stand-in for SharePoint's content deployment API (not the real library): export packages as XML files and import them into the in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Deployment
{
    public enum SPDeploymentObjectType { Site, Web, List, Folder, File }

    public enum SPIncludeVersions { CurrentVersion, All }

    /// <summary>What an import does with an object of the same URL already at the target.</summary>
    public enum SPUpdateVersions { Overwrite, Ignore }

    public class SPExportObject
    {
        public Guid Id { get; set; }
        public SPDeploymentObjectType Type { get; set; }
        public string Url { get; set; }
    }

    public class SPExportObjectCollection : IEnumerable<SPExportObject>
    {
        private readonly List<SPExportObject> m_Objects = new List<SPExportObject>();

        public void Add(SPExportObject exportObject) { m_Objects.Add(exportObject); }

        public IEnumerator<SPExportObject> GetEnumerator() { return m_Objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPExportSettings
    {
        public SPExportSettings() { ExportObjects = new SPExportObjectCollection(); }

        public string SiteUrl { get; set; }
        public SPContentDatabase UnattachedContentDatabase { get; set; }
        public string FileLocation { get; set; }
        public string BaseFileName { get; set; }
        public string LogFilePath { get; set; }
        /// <summary>
        /// Defaults to CurrentVersion here, because this enum has no LastMajor, which is
        /// SharePoint's default.
        /// </summary>
        public SPIncludeVersions IncludeVersions { get; set; }
        public SPExportObjectCollection ExportObjects { get; private set; }
    }

    /// <summary>
    /// Copies each export object with all it holds into the package file FileLocation\BaseFileName,
    /// from the unattached database when one is set, else from the live farm.
    /// </summary>
    public sealed class SPExport : IDisposable
    {
        private readonly SPExportSettings m_Settings;

        public SPExport(SPExportSettings settings) { m_Settings = settings; }

        public void Run()
        {
            string sitePath = StandIn.PathOf(m_Settings.SiteUrl);
            XElement site = m_Settings.UnattachedContentDatabase == null
                ? StandIn.SiteAt(m_Settings.SiteUrl, false)
                : StandIn.LiveSites(new[] { m_Settings.UnattachedContentDatabase.Element })
                    .Where(s => StandIn.Within(sitePath, StandIn.PathOf(StandIn.Str(s, "url"))))
                    .OrderByDescending(s => StandIn.Str(s, "url").Length).FirstOrDefault();
            if (site == null)
                throw new FileNotFoundException(string.Format("The site {0} was not found.", m_Settings.SiteUrl));

            StandIn.Log(m_Settings.LogFilePath, "Export of " + m_Settings.SiteUrl + " started.");
            var package = new XElement("ExportPackage");
            foreach (SPExportObject exportObject in m_Settings.ExportObjects)
            {
                XElement source = Find(site, exportObject);
                XElement copy = new XElement(source);
                if (m_Settings.IncludeVersions == SPIncludeVersions.CurrentVersion)
                {
                    foreach (XElement file in copy.DescendantsAndSelf("File"))
                        file.Elements("Version").Reverse().Skip(1).Remove();
                }
                XElement parent = source.Name == "Site" || source.Parent.Name == "Site" ? null : source.Parent;
                package.Add(new XElement("Object", new XAttribute("type", exportObject.Type), new XAttribute("sourceUrl", StandIn.ServerRelativeUrl(source)),
                    new XAttribute("parentUrl", parent == null ? string.Empty : StandIn.ServerRelativeUrl(parent)), copy));
                StandIn.Log(m_Settings.LogFilePath, string.Format("Exported {0} {1}.", exportObject.Type, StandIn.ServerRelativeUrl(source)));
            }
            Directory.CreateDirectory(m_Settings.FileLocation);
            // The package is one uncompressed XML file named exactly BaseFileName, whereas
            // SharePoint writes compressed .cmp package files.
            new XDocument(package).Save(Path.Combine(m_Settings.FileLocation, m_Settings.BaseFileName));
            StandIn.Log(m_Settings.LogFilePath, "Export completed.");
        }

        /// <summary>By id (files and list items both count as File), else by URL.</summary>
        private static XElement Find(XElement site, SPExportObject exportObject)
        {
            XElement found;
            if (exportObject.Id != Guid.Empty)
            {
                IEnumerable<XElement> candidates = exportObject.Type == SPDeploymentObjectType.Site ? new[] { site }
                    : exportObject.Type == SPDeploymentObjectType.File ? site.Descendants().Where(e => e.Name == "File" || e.Name == "Item")
                    : site.Descendants(exportObject.Type.ToString());
                found = candidates.FirstOrDefault(e => StandIn.Id(e) == exportObject.Id);
            }
            else
            {
                string path = StandIn.PathOf(exportObject.Url);
                XElement web = StandIn.WebAt(site, path, false);
                found = web == null ? null : StandIn.Resolve(web, path);
            }
            if (found == null)
                throw new SPException(string.Format("The {0} {1} was not found.", exportObject.Type, exportObject.Id != Guid.Empty ? exportObject.Id.ToString("B") : exportObject.Url));
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class SPImportSettings
    {
        public string SiteUrl { get; set; }
        public string FileLocation { get; set; }
        public string BaseFileName { get; set; }
        public string LogFilePath { get; set; }
        public bool RetainObjectIdentity { get; set; }
        /// <summary>
        /// Defaults to Overwrite here, because this enum has no Append, which is SharePoint's
        /// default and adds the imported file versions to an existing file.
        /// </summary>
        public SPUpdateVersions UpdateVersions { get; set; }
    }

    public class SPImportObject
    {
        internal SPImportObject(XElement packageObject)
        {
            Type = (SPDeploymentObjectType)Enum.Parse(typeof(SPDeploymentObjectType), StandIn.Str(packageObject, "type"));
            SourceUrl = StandIn.Str(packageObject, "sourceUrl");
            TargetParentUrl = StandIn.Str(packageObject, "parentUrl");
            Content = packageObject.Elements().First();
        }

        internal XElement Content { get; private set; }
        public SPDeploymentObjectType Type { get; private set; }
        public string SourceUrl { get; private set; }

        /// <summary>Server-relative URL of the web (for webs and lists) or folder the object goes into; its original parent unless changed.</summary>
        public string TargetParentUrl { get; set; }
    }

    public class SPImportObjectCollection : IEnumerable<SPImportObject>
    {
        private readonly List<SPImportObject> m_Objects;

        internal SPImportObjectCollection(IEnumerable<SPImportObject> objects) { m_Objects = objects.ToList(); }

        public IEnumerator<SPImportObject> GetEnumerator() { return m_Objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPDeploymentEventArgs : EventArgs
    {
        internal SPDeploymentEventArgs(SPImportObjectCollection rootObjects) { RootObjects = rootObjects; }

        public SPImportObjectCollection RootObjects { get; private set; }
    }

    /// <summary>
    /// Puts the package's objects into the live site collection at SiteUrl, under each root
    /// object's TargetParentUrl. Without RetainObjectIdentity every object gets a new id; items
    /// get the next item ids of their new list.
    /// </summary>
    public sealed class SPImport : IDisposable
    {
        private readonly SPImportSettings m_Settings;

        public SPImport(SPImportSettings settings) { m_Settings = settings; }

        public event EventHandler<SPDeploymentEventArgs> Started;

        public void Run()
        {
            XElement package = XDocument.Load(Path.Combine(m_Settings.FileLocation, m_Settings.BaseFileName)).Root;
            XElement site = StandIn.SiteAt(m_Settings.SiteUrl, false);
            if (site == null)
                throw new FileNotFoundException(string.Format("The site {0} was not found.", m_Settings.SiteUrl));

            StandIn.Log(m_Settings.LogFilePath, "Import into " + m_Settings.SiteUrl + " started.");
            var roots = new SPImportObjectCollection(package.Elements("Object").Select(o => new SPImportObject(o)));
            if (Started != null)
                Started(this, new SPDeploymentEventArgs(roots));
            foreach (SPImportObject root in roots)
                Place(site, root);
            StandIn.Log(m_Settings.LogFilePath, "Import completed.");
        }

        private void Place(XElement site, SPImportObject root)
        {
            XElement content = new XElement(root.Content);
            string parentPath = StandIn.PathOf(root.TargetParentUrl);
            XElement web = StandIn.WebAt(site, parentPath, false);
            XElement parent = web == null ? null : StandIn.Resolve(web, parentPath);
            bool isContainer = content.Name == "Web" || content.Name == "List";
            if (parent == null || (isContainer ? parent.Name != "Web" : parent.Name != "List" && parent.Name != "Folder"))
                throw new SPException(string.Format("The target {0} cannot hold the {1} {2}.", root.TargetParentUrl, root.Type, root.SourceUrl));

            XElement existing = content.Name == "Item" ? null : parent.Elements(content.Name).FirstOrDefault(e => Key(e).Equals(Key(content), StandIn.Ic));
            if (existing != null && m_Settings.UpdateVersions == SPUpdateVersions.Ignore)
            {
                StandIn.Log(m_Settings.LogFilePath, string.Format("Skipped {0} {1}: it exists at the target.", root.Type, root.SourceUrl));
                return;
            }
            if (existing != null)
                existing.Remove();

            List<XElement> withIds = content.DescendantsAndSelf().Where(e => e.Attribute("id") != null).ToList();
            if (m_Settings.RetainObjectIdentity)
            {
                if (withIds.Any(e => site.Descendants(e.Name).Any(s => StandIn.Id(s) == StandIn.Id(e))))
                    throw new SPException(string.Format("An object of {0} already exists with the same id.", root.SourceUrl));
            }
            else
            {
                foreach (XElement e in withIds)
                {
                    e.SetAttributeValue("id", Guid.NewGuid());
                    e.SetAttributeValue("rootFolderId", null);
                }
            }
            if (StandIn.IsItem(content))
            {
                int max = StandIn.Items(StandIn.ListOf(parent), true).Select(i => StandIn.Int(i, "itemId")).DefaultIfEmpty(0).Max();
                foreach (XElement item in content.DescendantsAndSelf().Where(StandIn.IsItem))
                    item.SetAttributeValue("itemId", ++max);
            }
            parent.Add(content);
            StandIn.Log(m_Settings.LogFilePath, string.Format("Imported {0} {1} into {2}.", root.Type, root.SourceUrl, parentPath));
        }

        private static string Key(XElement e)
        {
            return e.Name == "List" ? StandIn.Str(e, "url").Trim('/') : StandIn.Str(e, "name");
        }

        public void Dispose()
        {
        }
    }
}
