using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.SharePoint;
using System.Text;

namespace ObteZo.SharePoint.Extensions
{
    /// <summary>
    /// SharePoint object extensions.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class FileVersionExtensions
    {
        /// <summary>
        /// The BuildCanonicalId extension method for SPListItemVersion.
        /// </summary>
        /// <param name="xiListItemVersion">The SPListItemVersion.</param>
        /// <returns>The canonical version ID.</returns>
        public static string BuildCanonicalId(this SPListItemVersion xiListItemVersion)
        {
            // Gives "web:{webGuid}:file:{url}:fi:{VersionId}", with the version number written in
            // the invariant culture so the identifier does not depend on the machine's locale.
            var result = FileVersionExtensions.AppendId(FileVersionExtensions.GetListItemCanonicalId(xiListItemVersion),
                "fi",
                xiListItemVersion.VersionId.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// The BuildCanonicalId extension method for SPFileVersion.
        /// </summary>
        /// <param name="xiFileVersion">The SPFileVersion.</param>
        /// <returns>The canonical version ID.</returns>
        public static string BuildCanonicalId(this SPFileVersion xiFileVersion)
        {
            // Same shape as the list item version id, for example
            // "web:{guid}:file:Docs/a.docx:fi:512".
            var result = FileVersionExtensions.AppendId(FileVersionExtensions.GetFileCanonicalId(xiFileVersion),
                            "fi", xiFileVersion.ID.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// Gets the canonical ID of the specified SPListItemVersion.
        /// </summary>
        /// <param name="xiListItemVersion">The SPListItemVersion object.</param>
        /// <returns>The canonical ID.</returns>
        public static string GetListItemCanonicalId(SPListItemVersion xiListItemVersion)
        {
            // The url here is the version's own url, not the current file url.
            return FileVersionExtensions.AppendId(FileVersionExtensions.GetWebCanonicalId(xiListItemVersion.ListItem.Web), "file", xiListItemVersion.Url);
        }

        /// <summary>
        /// Gets the canonical ID of the specified SPFileVersion.
        /// </summary>
        /// <param name="xiFileVersion">The SPFileVersion object.</param>
        /// <returns>The canonical ID.</returns>
        public static string GetFileCanonicalId(SPFileVersion xiFileVersion)
        {
            return FileVersionExtensions.AppendId(FileVersionExtensions.GetWebCanonicalId(xiFileVersion.File.Web), "file", xiFileVersion.Url);
        }

        /// <summary>
        /// Gets the canonical ID of the specified SPFile.
        /// </summary>
        /// <param name="xiFile">The SPFile object.</param>
        /// <returns>The canonical ID.</returns>
        public static string GetFileCanonicalId(SPFile xiFile)
        {
            return FileVersionExtensions.AppendId(FileVersionExtensions.GetWebCanonicalId(xiFile.Web), "file", xiFile.Url);
        }

        /// <summary>
        /// Gets the canonical ID of the web.
        /// </summary>
        /// <param name="xiWeb">The web.</param>
        /// <returns>The canonical ID.</returns>
        public static string GetWebCanonicalId(SPWeb xiWeb)
        {
            // The "D" format gives the hyphenated 36-character GUID, so the result always starts
            // with "web:".
            return FileVersionExtensions.AppendId(string.Empty, "web", xiWeb.ID.ToString("D"));
        }

        /// <summary>
        /// Joins non-empty parts with ':' onto an existing id. An empty part, or an empty result
        /// overall, throws ArgumentException, so an empty url or version number fails instead of
        /// producing a malformed id.
        /// </summary>
        private static string AppendId(string xiId, params string[] xiParts)
        {
            var sb = new StringBuilder(xiId);
            for (int i = 0; i < xiParts.Length; i++)
            {
                if (string.IsNullOrEmpty(xiParts[i]))
                    throw new ArgumentException();
                // No separator goes before the first part when the base is empty, so "" plus
                // "web","x" gives "web:x".
                if (sb.Length > 0)
                    sb.Append(':');
                sb.Append(xiParts[i]);
            }

            if (sb.Length == 0)
                throw new ArgumentException();

            return sb.ToString();
        }
    }
}
