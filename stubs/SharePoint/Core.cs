// Stand-in for SharePoint's server object model (not the real library): security scope, errors, resources, ids and enums.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The stand-in checks no permissions, so elevated code simply runs in the caller's context.
    /// </summary>
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        private static bool s_CatchAccessDeniedException = true;

        public static bool CatchAccessDeniedException
        {
            get { return s_CatchAccessDeniedException; }
            set { s_CatchAccessDeniedException = value; }
        }

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }

        /// <summary>
        /// Entering this scope leaves CatchAccessDeniedException unchanged in this stub, whereas
        /// SharePoint turns it off for the scope and Dispose restores the old value.
        /// </summary>
        public sealed class SuppressAccessDeniedRedirectInScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>Errors of the object model; ErrorCode is the HRESULT (E_FAIL unless given).</summary>
    public class SPException : ExternalException
    {
        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, int errorCode) : base(message, errorCode)
        {
        }
    }

    public static class SPResource
    {
        private static readonly Dictionary<string, string> s_Strings = new Dictionary<string, string> { { "NoTitle", "(no title)" } };

        /// <summary>
        /// Only NoTitle has text in this stub, so any other name comes back as given instead of as
        /// SharePoint's resource string.
        /// </summary>
        public static string GetString(string name, params object[] values)
        {
            string text;
            return s_Strings.TryGetValue(name, out text) ? string.Format(CultureInfo.CurrentCulture, text, values) : name;
        }
    }

    public class SPUser
    {
        internal SPUser(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public class SPFieldUserValue
    {
        internal SPFieldUserValue(string name) { User = string.IsNullOrEmpty(name) ? null : new SPUser(name); }

        public SPUser User { get; private set; }
    }

    /// <summary>Content type ids are hexadecimal paths: a child id starts with its parent's id.</summary>
    public struct SPContentTypeId
    {
        private readonly string m_Id;

        public SPContentTypeId(string id) { m_Id = id; }

        public bool IsChildOf(SPContentTypeId id)
        {
            return m_Id != null && id.m_Id != null && m_Id.StartsWith(id.m_Id, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() { return m_Id; }
    }

    public static class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
    }

    /// <summary>Ids of the fields the stand-in knows (its own values), with their internal names.</summary>
    public static class SPBuiltInFieldId
    {
        public static readonly Guid FSObjType = new Guid("5f0a3b6e-2c41-4f0e-9d1b-7a1c0e6f3a01");
        public static readonly Guid Title = new Guid("5f0a3b6e-2c41-4f0e-9d1b-7a1c0e6f3a02");
        public static readonly Guid FileLeafRef = new Guid("5f0a3b6e-2c41-4f0e-9d1b-7a1c0e6f3a03");
        public static readonly Guid Created = new Guid("5f0a3b6e-2c41-4f0e-9d1b-7a1c0e6f3a04");

        internal static readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string>
        {
            { FSObjType, "FSObjType" }, { Title, "Title" }, { FileLeafRef, "FileLeafRef" }, { Created, "Created" }
        };
    }

    public class SPFieldCollection
    {
        /// <summary>
        /// Reports the four known field ids for every collection, rather than the fields the list
        /// actually has as in SharePoint.
        /// </summary>
        public bool Contains(Guid fieldId) { return SPBuiltInFieldId.Names.ContainsKey(fieldId); }
    }

    /// <summary>Deletes in the stand-in are permanent, so the recycle bin stays empty.</summary>
    public class SPRecycleBinItemCollection
    {
        public int Count { get { return 0; } }

        public SPRecycleBinType BinType { get { return SPRecycleBinType.SiteRecycleBin; } }

        public void MoveAllToSecondStage()
        {
        }

        public void DeleteAll()
        {
        }
    }

    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1, DiscussionBoard = 3 }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, DiscussionBoard = 108, PictureLibrary = 109 }

    public enum SPFileSystemObjectType { File = 0, Folder = 1 }

    public enum SPOpenBinaryOptions { None = 0, Unprotected = 2 }

    public enum SPRecycleBinType { RecycleBin, SiteRecycleBin }

    public enum SPFileLevel { Published = 1, Draft = 2 }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtIn)
        {
            return dtIn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
