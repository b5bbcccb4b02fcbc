// Stand-in for SharePoint's server object model (not the real library): lists, list items and CAML queries with paging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(XElement element) { Element = element; }

        /// <summary>Document and picture libraries come back as their own types, as callers compare GetType().</summary>
        internal static SPList Create(XElement element)
        {
            switch (StandIn.Str(element, "type"))
            {
                case "DocumentLibrary": return new SPDocumentLibrary(element);
                case "PictureLibrary": return new SPPictureLibrary(element);
                default: return new SPList(element);
            }
        }

        public Guid ID { get { return StandIn.Id(Element); } }
        public string Title { get { return StandIn.Str(Element, "title"); } }
        public string Description { get { return StandIn.Str(Element, "description"); } }
        public SPUser Author { get { return new SPUser(StandIn.Str(Element, "author")); } }
        public DateTime Created { get { return StandIn.Date(Element, "created"); } }
        public SPFolder RootFolder { get { return new SPFolder(Element); } }
        public string ParentWebUrl { get { return StandIn.WebPath(StandIn.WebOf(Element)); } }
        public SPWeb ParentWeb { get { return new SPWeb(StandIn.WebOf(Element)); } }
        public int ItemCount { get { return StandIn.Items(Element, true).Count(); } }
        public bool Hidden { get { return StandIn.Bool(Element, "hidden"); } }
        public bool HasExternalDataSource { get { return StandIn.Bool(Element, "external"); } }
        public bool AllowDeletion { get { return StandIn.Bool(Element, "allowDeletion", true); } }
        public bool IsThrottled { get { return StandIn.Bool(Element, "throttled") && EnableThrottling; } }
        public bool EnableThrottling { get { return StandIn.Bool(Element, "enableThrottling", true); } set { Element.SetAttributeValue("enableThrottling", value ? "true" : "false"); } }
        public Guid TemplateFeatureId { get { string id = StandIn.Str(Element, "templateFeatureId"); return id.Length == 0 ? Guid.Empty : Guid.Parse(id); } }

        public SPBaseType BaseType
        {
            get
            {
                string type = StandIn.Str(Element, "type");
                return type == "DocumentLibrary" || type == "PictureLibrary" ? SPBaseType.DocumentLibrary
                    : type == "DiscussionBoard" ? SPBaseType.DiscussionBoard : SPBaseType.GenericList;
            }
        }

        public SPListTemplateType BaseTemplate
        {
            get
            {
                string type = StandIn.Str(Element, "type");
                int byType = type == "DocumentLibrary" ? 101 : type == "PictureLibrary" ? 109 : type == "DiscussionBoard" ? 108 : 100;
                return (SPListTemplateType)StandIn.Int(Element, "baseTemplate", byType);
            }
        }

        public SPListItemCollection Folders
        {
            get { return new SPListItemCollection(Element.Descendants("Folder").OrderBy(f => StandIn.Int(f, "itemId")), null); }
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            XElement item = StandIn.Items(Element, true).FirstOrDefault(i => StandIn.Id(i) == uniqueId);
            if (item == null)
                throw new ArgumentException("Value does not fall within the expected range.", "uniqueId");
            return new SPListItem(item);
        }

        /// <summary>
        /// Items of the query's folder (or the list), all levels with Scope="RecursiveAll", else
        /// the folder's own children; filtered by the CAML Where, by ID, RowLimit at a time after
        /// the position's p_ID.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement container = query.Folder != null && query.Folder.Exists && StandIn.ListOf(query.Folder.Element) == Element ? query.Folder.Element : Element;
            // Only Scope="RecursiveAll" is recognised. Scope="Recursive", which in SharePoint
            // returns the files of all subfolders, is treated here like no scope at all and gives
            // only the folder's own children.
            bool recursive = (query.ViewAttributes ?? string.Empty).IndexOf("Scope=\"RecursiveAll\"", StandIn.Ic) >= 0;
            // Only the Where element of the query is read. An OrderBy is ignored, and items always
            // come in ascending ID order, whereas SharePoint sorts by the query's OrderBy.
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            int after = query.ListItemCollectionPosition == null ? 0 : query.ListItemCollectionPosition.LastId;

            List<XElement> matching = StandIn.Items(container, recursive)
                .Where(i => where == null || where.Elements().All(c => Caml.Matches(c, i)))
                .OrderBy(i => StandIn.Int(i, "itemId"))
                .Where(i => StandIn.Int(i, "itemId") > after)
                .ToList();
            List<XElement> page = query.RowLimit == 0 || query.RowLimit >= matching.Count ? matching : matching.Take((int)query.RowLimit).ToList();
            SPListItemCollectionPosition next = page.Count < matching.Count
                ? new SPListItemCollectionPosition("Paged=TRUE&p_ID=" + StandIn.Int(page.Last(), "itemId").ToString(CultureInfo.InvariantCulture))
                : null;
            return new SPListItemCollection(page, next);
        }

        public void Delete()
        {
            if (!AllowDeletion)
                throw new SPException(string.Format("The list {0} cannot be deleted.", Title));
            Element.Remove();
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(XElement element) : base(element) { }
    }

    public class SPPictureLibrary : SPDocumentLibrary
    {
        internal SPPictureLibrary(XElement element) : base(element) { }
    }

    /// <summary>An Item (generic list item), Folder or File element.</summary>
    public class SPListItem
    {
        internal readonly XElement Element;

        internal SPListItem(XElement element) { Element = element; }

        public int ID { get { return StandIn.Int(Element, "itemId"); } }
        public Guid UniqueId { get { return StandIn.Id(Element); } }
        public string Name { get { return StandIn.LeafName(Element); } }
        public string Url { get { return StandIn.WebRelativeUrl(Element); } }
        public SPList ParentList { get { return SPList.Create(StandIn.ListOf(Element)); } }
        public SPWeb Web { get { return new SPWeb(StandIn.WebOf(Element)); } }
        public SPFile File { get { return Element.Name == "File" ? new SPFile(Element) : null; } }
        public SPFolder Folder { get { return Element.Name == "Folder" ? new SPFolder(Element) : null; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(); } }
        public SPListItemVersionCollection Versions { get { return new SPListItemVersionCollection(this); } }
        public SPFileSystemObjectType FileSystemObjectType { get { return Element.Name == "Folder" ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File; } }

        public string Title
        {
            get
            {
                XAttribute title = Element.Attribute("title");
                return title != null ? title.Value : Element.Name == "Folder" ? Name : null;
            }
        }

        public string DisplayName
        {
            get
            {
                if (Element.Name == "File")
                    return System.IO.Path.GetFileNameWithoutExtension(Name);
                if (Element.Name == "Folder")
                    return Name;
                return string.IsNullOrEmpty(Title) ? SPResource.GetString("NoTitle") : Title;
            }
        }

        /// <summary>
        /// This is always one of three built-in ids chosen by the element's kind, never a custom
        /// content type such as a SharePoint item can have.
        /// </summary>
        public SPContentTypeId ContentTypeId
        {
            get
            {
                return Element.Name == "File" ? SPBuiltInContentTypeId.Document
                    : Element.Name == "Folder" ? SPBuiltInContentTypeId.Folder : SPBuiltInContentTypeId.Item;
            }
        }

        /// <summary>The fields the stand-in knows: Title, FileLeafRef, FSObjType, Created and ID.</summary>
        public object this[string fieldName]
        {
            get
            {
                switch (fieldName)
                {
                    case "Title": return Title;
                    case "FileLeafRef": return Name;
                    case "FSObjType": return Element.Name == "Folder" ? 1 : 0;
                    case "Created": return StandIn.Date(Element, "created");
                    case "ID": return ID;
                    // Any other field throws here, even one that every SharePoint item has, such
                    // as Modified.
                    default: throw new ArgumentException(string.Format("Field {0} does not exist.", fieldName));
                }
            }
        }

        public void Delete()
        {
            Element.Remove();
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<XElement> m_Items;

        internal SPListItemCollection(IEnumerable<XElement> items, SPListItemCollectionPosition position)
        {
            m_Items = items.ToList();
            ListItemCollectionPosition = position;
        }

        public int Count { get { return m_Items.Count; } }

        public SPListItem this[int index] { get { return new SPListItem(m_Items[index]); } }

        public SPListItemCollectionPosition ListItemCollectionPosition { get; private set; }

        public IEnumerator<SPListItem> GetEnumerator() { return m_Items.Select(i => new SPListItem(i)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Paging info of the form "Paged=TRUE&amp;p_ID=n": the next page starts after item n.</summary>
    public class SPListItemCollectionPosition
    {
        public SPListItemCollectionPosition(string pagingInfo) { PagingInfo = pagingInfo; }

        public string PagingInfo { get; private set; }

        internal int LastId
        {
            get
            {
                string id = (PagingInfo ?? string.Empty).Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2 && p[0] == "p_ID").Select(p => p[1]).FirstOrDefault();
                return id == null ? 0 : int.Parse(id, CultureInfo.InvariantCulture);
            }
        }
    }

    public class SPQuery
    {
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
        public string Query { get; set; }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    /// <summary>Evaluates the CAML the callers build: And, Or, Eq, Contains, BeginsWith on known fields.</summary>
    internal static class Caml
    {
        internal static bool Matches(XElement node, XElement item)
        {
            switch (node.Name.LocalName)
            {
                // And and Or accept any number of children here, whereas SharePoint's CAML takes
                // exactly two.
                case "And": return node.Elements().All(c => Matches(c, item));
                case "Or": return node.Elements().Any(c => Matches(c, item));
                case "Eq":
                case "Contains":
                case "BeginsWith":
                    XElement valueElement = node.Element("Value");
                    string type = StandIn.Str(valueElement, "Type");
                    string value = valueElement.Value.Trim();
                    string field = FieldValue(node.Element("FieldRef"), item, type, valueElement);
                    if (node.Name == "Contains")
                        return field.IndexOf(value, StandIn.Ic) >= 0;
                    if (node.Name == "BeginsWith")
                        return field.StartsWith(value, StandIn.Ic);
                    return field.Equals(value, StandIn.Ic);
                // Every other operator, such as Neq, Gt, Lt, Leq or IsNull, throws here, although
                // SharePoint's CAML supports them.
                default:
                    throw new SPException(string.Format("The query element {0} is not supported by the stand-in.", node.Name));
            }
        }

        private static string FieldValue(XElement fieldRef, XElement item, string type, XElement value)
        {
            string name = StandIn.Str(fieldRef, "Name");
            if (name.Length == 0)
            {
                Guid id = Guid.Parse(StandIn.Str(fieldRef, "ID"));
                if (!SPBuiltInFieldId.Names.TryGetValue(id, out name))
                    throw new SPException(string.Format("Field {0} does not exist.", id.ToString("B")));
            }
            object field = new SPListItem(item)[name];
            if (type == "DateTime")
            {
                string iso = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)field);
                return StandIn.Bool(value, "IncludeTimeValue") ? iso : iso.Substring(0, 10) + value.Value.Trim().Substring(10);
            }
            return Convert.ToString(field, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
