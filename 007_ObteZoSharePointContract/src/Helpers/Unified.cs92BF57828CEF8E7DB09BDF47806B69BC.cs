/*
 * Builds the tool's working paths: a root folder under the machine-wide application data folder,
 * with tmp and logs folders beneath it, and names for log, export and backup files keyed by an
 * upper-case Guid. The three directory getters create their folder on demand and rethrow any
 * creation failure. The name builders never create files, but calling one that uses a directory
 * getter can create that folder.
 */
namespace ObteZo.SharePoint.Contract.Helpers 
{
    using System;
    using System.IO;

    public static class DirectoryHelper
    {
        #region Constants
        private const string kBackupExtension = ".bak";
        private const string kSiteCollectionString = "SiteCollection";
        private const string kExportFileExtension = ".cmp";
        private const string kExportLogExtension = ".log";
        private const string kExportBaseLogFileName = "Export";
        private const string kImportBaseLogFileName = "Import";
        #endregion

        #region Public Methods
        /// <summary>
        /// Checks and creates the folder on every call rather than caching it; CreateDirectory also
        /// makes any missing parents.
        /// </summary>
        public static string GetAuxRootDirectory()
        {
            string strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObteZoTool");

            if (!Directory.Exists(strPath))
            {
                try
                {
                    Directory.CreateDirectory(strPath);
                }
                catch (Exception)
                {
                    strPath = String.Empty;
                    throw;
                }
            }

            return strPath;
        }

        public static string GetTmpDirectory()
        {
            string strPath = Path.Combine(GetAuxRootDirectory(), @"tmp");

            if (!Directory.Exists(strPath))
            {
                try
                {
                    Directory.CreateDirectory(strPath);
                }
                catch (Exception)
                {
                    strPath = String.Empty;
                    throw;
                }
            }

            return strPath;
        }

        public static string GetLogDirectory()
        {
            string strPath = Path.Combine(GetAuxRootDirectory(), @"logs");

            if (!Directory.Exists(strPath))
            {
                try
                {
                    Directory.CreateDirectory(strPath);
                }
                catch (Exception)
                {
                    strPath = String.Empty;
                    throw;
                }
            }

            return strPath;
        }

        /// <summary>
        /// The id's default Guid text is upper-cased: export for
        /// 0f8fad5b-d9cb-469f-a165-70867728950e gives
        /// Export-0F8FAD5B-D9CB-469F-A165-70867728950E.log in the logs folder, and false gives the
        /// Import prefix.
        /// </summary>
        public static string GetLogFile(Guid xiId, bool xiExport)
        {
            string strFile = Path.Combine(GetLogDirectory(), String.Format("{0}-{1}{2}", xiExport ? kExportBaseLogFileName : kImportBaseLogFileName, xiId.ToString().ToUpper(),kExportLogExtension));

            return strFile;
        }

        /// <summary>
        /// Unlike the getters above, this per-id folder under tmp is only named here, not created.
        /// </summary>
        public static string GetExportDirectory(Guid xiId)
        {
            string strPath = Path.Combine(GetTmpDirectory(), xiId.ToString().ToUpper());

            return strPath;
        }

        /// <summary>
        /// Returns a bare file name with no folder, sharing the Export prefix with export log names
        /// but ending in .cmp.
        /// </summary>
        public static string GetExportFileName(Guid xiId)
        {
            string strFile = String.Format("{0}-{1}{2}", kExportBaseLogFileName, xiId.ToString().ToUpper(), kExportFileExtension);

            return strFile;
        }

        public static string GetBackupFileName(Guid xiId, string xiTitle)
        {
            // Both separator characters become underscores so a title cannot add subfolders; title
            // sites/hr yields {ID}-SiteCollection-sites_hr.bak, and a null or empty title gives
            // {ID}-SiteCollection-.bak.
            string strName = !String.IsNullOrEmpty(xiTitle) ? xiTitle.Replace(System.IO.Path.AltDirectorySeparatorChar, '_').Replace(System.IO.Path.DirectorySeparatorChar, '_') : string.Empty;
            string strFile = String.Format("{0}-{1}-{2}{3}", xiId.ToString().ToUpper(), kSiteCollectionString, strName, kBackupExtension);
            strFile = Path.Combine(GetTmpDirectory(), strFile);

            return strFile;
        }
        #endregion
    }
}
