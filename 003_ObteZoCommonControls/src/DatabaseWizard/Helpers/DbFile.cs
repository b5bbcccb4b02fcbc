/*
 * Keeps one database file path both as given and in the local form from Tools.UncToLocalPath, then
 * splits that local form into file name and folder.
 */
using System.IO;
using ObteZo.Framework;

namespace ObteZo.CommonControls.DatabaseWizard.Helpers
{
    internal class DbFile
    {
        public DbFile(string xiFilePath)
        {
            // The raw argument is stored as is, so this value need not actually be a UNC path.
            UncPath = xiFilePath;
            FullPath = Tools.UncToLocalPath(xiFilePath);
            FileName = Path.GetFileName(FullPath);
            Directory = Path.GetDirectoryName(FullPath);
        }

        public string FileName { get; set; }

        public string Directory { get; set; }

        public string FullPath { get; set; }

        public string UncPath { get; set; }
    }
}
