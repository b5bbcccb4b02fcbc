// Stand-in for SharePoint's server object model (not the real library): folders, files and their versions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A Folder element, a list's root folder (List element) or a web's root folder (Web element); Exists is false for none.</summary>
    public class SPFolder
    {
        private readonly XElement m_Element;
        private readonly string m_Url;

        internal SPFolder(XElement element, string url = null)
        {
            m_Element = element;
            m_Url = url;
        }

        internal XElement Element { get { return m_Element; } }

        /// <summary>A web's root folder, or a folder that is not there: neither is in a list.</summary>
        private bool IsWebRoot { get { return m_Element == null || m_Element.Name == "Web"; } }

        public bool Exists { get { return StandIn.IsAttached(m_Element); } }
        public string Name { get { return m_Element == null ? m_Url.Split('/').Last() : IsWebRoot ? string.Empty : StandIn.LeafName(m_Element); } }
        public string Url { get { return m_Element == null ? m_Url : IsWebRoot ? string.Empty : StandIn.WebRelativeUrl(m_Element); } }
        /// <summary>A web's root folder ends with "/", so a web-relative URL can follow it directly.</summary>
        public string ServerRelativeUrl { get { string url = StandIn.ServerRelativeUrl(m_Element); return IsWebRoot && !url.EndsWith("/") ? url + "/" : url; } }
        public Guid UniqueId { get { return m_Element.Name == "Folder" ? StandIn.Id(m_Element) : StandIn.Derived(m_Element, "rootFolder"); } }
        public Guid ParentListId { get { return IsWebRoot ? Guid.Empty : StandIn.Id(StandIn.ListOf(m_Element)); } }
        public SPWeb ParentWeb { get { return new SPWeb(StandIn.WebOf(m_Element)); } }
        public int ItemCount { get { return IsWebRoot ? 0 : StandIn.Items(m_Element, false).Count(); } }

        public SPFolder ParentFolder
        {
            get
            {
                if (IsWebRoot)
                    return null;
                return new SPFolder(m_Element.Name == "List" ? StandIn.WebOf(m_Element) : m_Element.Parent);
            }
        }

        public SPDocumentLibrary DocumentLibrary
        {
            get { return IsWebRoot ? null : SPList.Create(StandIn.ListOf(m_Element)) as SPDocumentLibrary; }
        }
    }

    public class SPFile
    {
        public enum SPCheckOutType { Online, Offline, None }

        internal readonly XElement Element;

        internal SPFile(XElement element) { Element = element; }

        /// <summary>Version elements oldest first; a file without any has one empty version 1.0.</summary>
        internal List<XElement> VersionElements
        {
            get
            {
                List<XElement> versions = Element.Elements("Version").ToList();
                return versions.Count > 0 ? versions : new List<XElement> { null };
            }
        }

        internal static byte[] Content(XElement version)
        {
            return Encoding.UTF8.GetBytes(version == null ? string.Empty : version.Value);
        }

        public string Name { get { return StandIn.LeafName(Element); } }
        public string Url { get { return StandIn.WebRelativeUrl(Element); } }
        public bool Exists { get { return StandIn.IsAttached(Element); } }
        public long Length { get { return Content(VersionElements.Last()).Length; } }
        public DateTime TimeCreated { get { return StandIn.Date(Element, "created"); } }
        public SPUser Author { get { return new SPUser(StandIn.Str(Element, "author")); } }
        public SPFolder ParentFolder { get { return new SPFolder(Element.Parent); } }
        public SPWeb Web { get { return new SPWeb(StandIn.WebOf(Element)); } }
        /// <summary>
        /// Only Online or None comes back here: a file is never reported Offline, though SharePoint
        /// gives Offline for a file checked out to a local drafts folder.
        /// </summary>
        public SPCheckOutType CheckOutType { get { return StandIn.Bool(Element, "checkedOut") ? SPCheckOutType.Online : SPCheckOutType.None; } }
        public SPFileVersionCollection Versions { get { return new SPFileVersionCollection(this); } }

        /// <summary>
        /// openOptions is ignored, unlike SharePoint, where the options change how the content is
        /// opened. The stream is always read-only over the text of the last version element.
        /// </summary>
        public Stream OpenBinaryStream(SPOpenBinaryOptions openOptions)
        {
            return new MemoryStream(Content(VersionElements.Last()), false);
        }
    }

    /// <summary>The earlier versions of a file (the current one is the file itself).</summary>
    public class SPFileVersionCollection
    {
        private readonly SPFile m_File;

        internal SPFileVersionCollection(SPFile file) { m_File = file; }

        public SPFileVersion GetVersionFromID(int iVersionId)
        {
            List<XElement> versions = m_File.VersionElements;
            XElement version = versions.Take(versions.Count - 1).FirstOrDefault(v => SPListItemVersion.IdOf(v) == iVersionId);
            return version == null ? null : new SPFileVersion(m_File, version);
        }
    }

    public class SPFileVersion
    {
        private readonly XElement m_Version;

        internal SPFileVersion(SPFile file, XElement version)
        {
            File = file;
            m_Version = version;
        }

        public SPFile File { get; private set; }
        public int ID { get { return SPListItemVersion.IdOf(m_Version); } }
        public string Url { get { return string.Format(CultureInfo.InvariantCulture, "_vti_history/{0}/{1}", ID, File.Url); } }
        public int Size { get { return SPFile.Content(m_Version).Length; } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(SPFile.Content(m_Version), false);
        }
    }

    /// <summary>A file's versions, or the single version 1.0 of an item or folder.</summary>
    public class SPListItemVersionCollection : IEnumerable<SPListItemVersion>
    {
        private readonly List<SPListItemVersion> m_Versions;

        internal SPListItemVersionCollection(SPListItem item)
        {
            List<XElement> versions = item.File != null ? item.File.VersionElements : new List<XElement> { null };
            m_Versions = versions.Select((v, i) => new SPListItemVersion(item, v, i == versions.Count - 1)).ToList();
        }

        public int Count { get { return m_Versions.Count; } }

        public IEnumerator<SPListItemVersion> GetEnumerator() { return m_Versions.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPListItemVersion
    {
        private readonly XElement m_Version;

        internal SPListItemVersion(SPListItem item, XElement version, bool isCurrent)
        {
            ListItem = item;
            m_Version = version;
            IsCurrentVersion = isCurrent;
        }

        /// <summary>Label "major.minor" gives the id major * 512 + minor.</summary>
        internal static int IdOf(XElement version)
        {
            string[] parts = (version == null ? "1.0" : StandIn.Str(version, "label")).Split('.');
            return int.Parse(parts[0], CultureInfo.InvariantCulture) * 512 + (parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0);
        }

        public SPListItem ListItem { get; private set; }
        public bool IsCurrentVersion { get; private set; }
        public int VersionId { get { return IdOf(m_Version); } }
        public string VersionLabel { get { return m_Version == null ? "1.0" : StandIn.Str(m_Version, "label"); } }
        public string Url { get { return IsCurrentVersion ? ListItem.Url : string.Format(CultureInfo.InvariantCulture, "_vti_history/{0}/{1}", VersionId, ListItem.Url); } }
        public DateTime Created { get { return m_Version == null || m_Version.Attribute("created") == null ? StandIn.Date(ListItem.Element, "created") : StandIn.Date(m_Version, "created"); } }
        public SPFileLevel Level { get { return VersionId % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft; } }

        public SPFieldUserValue CreatedBy
        {
            get { return new SPFieldUserValue(m_Version == null || m_Version.Attribute("createdBy") == null ? StandIn.Str(ListItem.Element, "author") : StandIn.Str(m_Version, "createdBy")); }
        }
    }
}
