// Stand-in for SMO's ServerConnection (not the real library): holds the connection settings of one
// SQL Server instance of the SQL Server stand-in; "connecting" means finding the instance's folder.
using System;
using System.IO;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public string ServerInstance { get; set; }
        public int StatementTimeout { get; set; }
        public bool NonPooledConnection { get; set; }
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool IsOpen { get; private set; }

        public ServerConnection()
        {
            LoginSecure = true;
        }

        /// <summary>
        /// The folder of this instance under SQLSERVER_STANDIN_ROOT; fails as an unreachable
        /// server does when the instance has no folder. The stand-in keeps no logins, so both
        /// authentication modes are accepted.
        /// </summary>
        internal string Connect()
        {
            string folder = InstanceFolder.Find(ServerInstance);
            if (folder == null)
            {
                IsOpen = false;
                throw new InvalidOperationException(string.Format("Failed to connect to server {0}: the server was not found or was not accessible.", ServerInstance));
            }
            IsOpen = true;
            return folder;
        }

        public void Disconnect()
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// The folder contract of the SQL Server stand-in: SQLSERVER_STANDIN_ROOT holds one folder per
    /// instance, named after the instance with '\' replaced by '$'.
    /// </summary>
    internal static class InstanceFolder
    {
        public const string kRootVariable = "SQLSERVER_STANDIN_ROOT";

        public static string Root
        {
            get { return Environment.GetEnvironmentVariable(kRootVariable); }
        }

        public static string Find(string xiInstanceName)
        {
            string root = Root;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(xiInstanceName) || !Directory.Exists(root))
            {
                return null;
            }
            string name = xiInstanceName.Replace('\\', '$');
            foreach (string folder in Directory.GetDirectories(root))
            {
                // Instance names are not case-sensitive.
                if (string.Equals(Path.GetFileName(folder), name, StringComparison.OrdinalIgnoreCase))
                {
                    return folder;
                }
            }
            return null;
        }
    }
}
