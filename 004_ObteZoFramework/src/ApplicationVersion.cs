using System.Globalization;

namespace ObteZo.Framework
{
    public class ApplicationVersion
    {
        private const string MAJOR  = @"8";
        private const string MINOR  = @"7";
        private const string PATCH  = "0";
        private const string BUILD  = "2096";

        /// <summary>
        /// The "0." literal adds a zero after MINOR, so this gives "8.70.2096", while kFileVersion
        /// gives "8.7.0.2096".
        /// </summary>
        public const string kVersion     = MAJOR + @"." + MINOR + @"0." + BUILD;
        public const string kFileVersion = MAJOR + @"." + MINOR + @"." + PATCH + @"." + BUILD;
        
        //  
        //  WARNING: Update this value before every commit to TFS
        //
        private const string kBuildDate = "9/24/2018 1:15:56 PM";

        public const string kProductName = @"Granular Restore for Microsoft SharePoint";
        public const string kCopyrightDate = @"© 2018";
        public const string kCompanyName = @"";

        /// <summary>
        /// Gets the Major portion of the software version.
        /// </summary>
        /// <value>
        /// The Major portion of the software version.
        /// </value>
        static public string Major
        {
            get
            {
                return MAJOR;
            }
        }

        /// <summary>
        /// Gets the Minor portion of the software version.
        /// </summary>
        /// <value>
        /// The Minor portion of the software version.
        /// </value>
        static public string Minor
        {
            get
            {
                return MINOR;
            }
        }

        /// <summary>
        /// Gets the Patch portion of the software version.
        /// </summary>
        /// <value>
        /// The Patch portion of the software version.
        /// </value>
        static public string Patch
        {
            get
            {
                return PATCH;
            }
        }

        /// <summary>
        /// Gets the 4-digit Build portion of the software version.
        /// </summary>
        /// <value>
        /// The 4-digit Build portion of the software version.
        /// </value>
        static public string Build
        {
            get
            {
                return BUILD;
            }
        }

        /// <summary>
        /// Gets the date and time on which this build was created, in the Coordinated 
        /// Universal Time (UTC) time zone.
        /// </summary>
        /// <value>
        /// The date and time on which this build was created, in the Coordinated Universal 
        /// Time (UTC) time zone.
        /// </value>
        static public System.DateTime BuildDate
        {
            // AssumeUniversal reads the text as UTC and the parse returns local time, so
            // ToUniversalTime converts it back: "9/24/2018 1:15:56 PM" becomes 13:15:56 UTC.
            get
            {
                return System.DateTime.ParseExact(kBuildDate, "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
            }
        }
    }
}
