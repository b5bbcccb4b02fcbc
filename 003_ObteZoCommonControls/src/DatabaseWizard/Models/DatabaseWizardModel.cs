using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ObteZo.CommonControls.DatabaseWizard.Helpers;
using ObteZo.Framework;

namespace ObteZo.CommonControls.DatabaseWizard.Models
{
    /// <summary>
    /// Shared static state that carries the chosen server and database files between wizard steps.
    /// </summary>
    internal static class DatabaseWizardModel
    {
        // Indicator whether selected database is attached
        public static bool IsDbAttached { get; set; }
        // Name of selected database
        public static string DbName { get; set; }
        // Error details that may occur during backup/database lookup/attach/detach
        public static string ErrorDetails { get; set; }

        // List containing DbFile objects of files from currently open file
        public static List<DbFile> CurrentDbFiles { get; set; }
        // List containing DbFile objects of files from attached database
        public static List<DbFile> AttachedDbFiles { get; set; }

        // SQL instance that current datbase belongs to
        public static SqlInstance CurrentSqlInstance { get; set; }
        // SQL instance that attached datbase belongs to
        public static SqlInstance AttachedSqlInstance { get; set; }

        // Indicator whether attach BLOB database option is enabled or disabled
        public static bool IsDatabaseBLOB { get; set; }
        // Path to BLOB database
        public static string DatabaseBLOBPath { get; set; }

        // Connection string for Database Manager component
        public static string ConnectionString
        {
            get
            {
                // An empty string is returned while no database is attached.
                string connectionString = String.Empty;
                // If attached database is located
                if (IsDbAttached)
                {
                    SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder();
                    stringBuilder.DataSource = AttachedSqlInstance.Name;
                    // SQL login puts the user name and password into the connection string;
                    // Windows login uses integrated security only.
                    stringBuilder.IntegratedSecurity = (AttachedSqlInstance.AuthenticationMode == SmoAuthenticationMode.WindowsAuthentication);
                    stringBuilder.InitialCatalog = DbName;
                    if (!stringBuilder.IntegratedSecurity)
                    {
                        stringBuilder.UserID = AttachedSqlInstance.UserName;
                        stringBuilder.Password = AttachedSqlInstance.Password;
                    }
                    connectionString = stringBuilder.ConnectionString;
                }
                return connectionString;
            }
        }

        /// <summary>
        /// Attaches current database to it's original SQL instance location.
        /// </summary>
        /// <returns>SmoResult containing flags and return values of database attaching</returns>
        public static SmoResult AttachDb()
        {
            Smo smo = Smo.Instance;
            smo.IsAttachBLOBDatabase = IsDatabaseBLOB;
            smo.DatabaseBLOBPath = DatabaseBLOBPath;
            // The attach uses the local form of every file path.
            List<string> filePaths = CurrentDbFiles.Select(f => f.FullPath).ToList();
            // If UNC-based path exists
            if (!String.IsNullOrEmpty(CurrentDbFiles[0].UncPath))
            {
                // Example: a first file at \\host\share\db.mdf gives the remote folder
                // \\host\share.
                smo.RemoteFolder = System.IO.Path.GetDirectoryName(CurrentDbFiles[0].UncPath);
            }
            // If Windows authentication exists
            if (CurrentSqlInstance.AuthenticationMode == SmoAuthenticationMode.WindowsAuthentication)
            {
                return smo.AttachDatabaseWindows(CurrentSqlInstance.Name, filePaths);
            }
            else
            {
                // The password comes from CurrentSqlInstance, which the server step fills in only
                // when the connection test passes.
                return smo.AttachDatabaseSql(CurrentSqlInstance.Name, CurrentSqlInstance.UserName, CurrentSqlInstance.Password, filePaths);
            }
        }
        /// <summary>
        /// Detaches current database from it's current SQL instance location.
        /// </summary>
        /// <returns>SmoResult containing flags and return values of database detaching</returns>
        public static SmoResult DetachDb()
        {
            Smo smo = Smo.Instance;
            // If Windows authentication exists
            if (AttachedSqlInstance.AuthenticationMode == SmoAuthenticationMode.WindowsAuthentication)
            {
                // Detach uses AttachedSqlInstance, not CurrentSqlInstance, so it reaches the
                // server where the database was attached.
                return smo.DetachDatabaseWindows(AttachedSqlInstance.Name);
            }
            else
            {
                return smo.DetachDatabaseSql(AttachedSqlInstance.Name, AttachedSqlInstance.UserName, AttachedSqlInstance.Password);
            }
        }
    }
}
