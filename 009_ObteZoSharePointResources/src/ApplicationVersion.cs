/*
 * Holds fixed version, product and build constants, and turns the stored build-time text into a
 * UTC DateTime.
 */
namespace ObteZo.SharePoint.Resources
{
    using System;
    using System.Globalization;

    public class ApplicationVersion
    {
        private const string MAJOR = "8";
        private const string MINOR = "7";
        private const string PATCH = "0";
        private const string BUILD = "2096";

        /// <summary>
        /// Reads as MAJOR, then MINOR and PATCH run together ("7" + "0" = "70"), then BUILD.
        /// kFileVersion keeps all four parts separate.
        /// </summary>
        public const string kVersion           = "8.70.2096";
        public const string kFileVersion       = "8.7.0.2096";

        private const string kBuildDate        = "9/24/2018 1:15:56 PM";

        public const string kProductName       = "Granular Restore for Microsoft SharePoint";
        public const string kCopyrightDate     = "\u00A9 2018";
        public const string kCompanyName       = "";

        public static DateTime BuildDate {
            get {
                // The invariant culture makes the month-first pattern parse the same under any
                // locale. AssumeUniversal treats the text as UTC but yields local time, so
                // ToUniversalTime converts it back to UTC.
                return DateTime.ParseExact(
                    kBuildDate, "M/d/yyyy h:mm:ss tt",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
            }
        }
    }
}
