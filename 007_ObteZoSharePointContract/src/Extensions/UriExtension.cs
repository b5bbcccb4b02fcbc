/*
 * Extends Uri with a check against an assembly's compiled resources and with joining path
 * segments.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace ObteZo.SharePoint.Contract.Extensions
{
    public static class UriExtension
    {
        /// <summary>
        /// Looks in the "&lt;assembly name&gt;.g" resource set for the current culture, falling
        /// back to parent cultures, and reports whether the URI ends with any key, ignoring case.
        /// </summary>
        public static bool ResourceExists(this Uri uri, Assembly assembly)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string assemblyNameG = assembly.GetName().Name + ".g";
            var resourceManager = new ResourceManager(assemblyNameG, assembly);
            try
            {
                var resourceSet = resourceManager.GetResourceSet(culture, true, true).Cast<DictionaryEntry>().Select(r => r.Key);
                return resourceSet.Any(r => uri.ToString().EndsWith(r.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
        }

        public static Uri Append(this Uri uri, params string[] paths)
        {
            Uri output = null;
            if (uri.IsAbsoluteUri)
            {
                output = new Uri(paths.Aggregate(uri.AbsoluteUri,
                    (current, path) =>
                        string.Format("{0}/{1}", current.TrimEnd(PartsDelimiter[0]), path.TrimStart(PartsDelimiter[0]))));
            }
            else
            {
                output = new Uri(paths.Aggregate(uri.OriginalString,
                    (current, path) =>
                        string.Format("{0}/{1}", current.TrimEnd(PartsDelimiter[0]), path.TrimStart(PartsDelimiter[0]))),
                    UriKind.Relative);
            }
            return output;
        }

        public static string PartsDelimiter { get { return "/"; } }
    }
}
