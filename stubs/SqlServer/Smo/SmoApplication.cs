// Stand-in for SMO's SmoApplication (not the real library): lists the instances of the SQL Server
// stand-in, one per folder under SQLSERVER_STANDIN_ROOT.
using System;
using System.Data;
using System.IO;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public static class SmoApplication
    {
        /// <summary>
        /// Rows with Name, Server, Instance, IsClustered, Version and IsLocal. With xiLocalOnly only
        /// the instances on this machine are listed, otherwise all that the root holds.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool xiLocalOnly)
        {
            DataTable result = new DataTable("SqlServers");
            result.Columns.Add("Name", typeof(string));
            result.Columns.Add("Server", typeof(string));
            result.Columns.Add("Instance", typeof(string));
            result.Columns.Add("IsClustered", typeof(bool));
            result.Columns.Add("Version", typeof(string));
            result.Columns.Add("IsLocal", typeof(bool));

            string root = InstanceFolder.Root;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return result;
            }
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder).Replace('$', '\\');
                int separator = name.IndexOf('\\');
                string server = separator < 0 ? name : name.Substring(0, separator);
                string instance = separator < 0 ? string.Empty : name.Substring(separator + 1);
                bool isLocal = string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    || server == "." || string.Equals(server, "(local)", StringComparison.OrdinalIgnoreCase) || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase);
                if (xiLocalOnly && !isLocal)
                {
                    continue;
                }
                result.Rows.Add(name, server, instance, false, string.Empty, isLocal);
            }
            return result;
        }
    }
}
