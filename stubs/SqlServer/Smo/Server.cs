// Stand-in for SMO's Server (not the real library): an instance of the SQL Server stand-in whose
// attached databases are "<database name>.attached" files in the instance's folder (UTF-8, the
// full paths of the data files one per line, the primary .mdf first).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum AttachOptions
    {
        None = 0,
    }

    public enum DatabaseUserAccess
    {
        Multiple = 0,
        Single = 1,
    }

    public enum TerminationClause
    {
        RollbackTransactionsImmediately = 1,
    }

    public class Server
    {
        internal const string kAttachedExtension = ".attached";

        public Server(ServerConnection xiConnection)
        {
            ConnectionContext = xiConnection;
            Databases = new DatabaseCollection(this);
        }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases { get; private set; }

        internal string Folder
        {
            get { return ConnectionContext.Connect(); }
        }

        public void AttachDatabase(string xiName, StringCollection xiFiles, AttachOptions xiAttachOptions)
        {
            string folder = Folder;
            if (Databases.Contains(xiName))
            {
                throw new InvalidOperationException(string.Format("Attach database failed for Server '{0}': database '{1}' already exists.", ConnectionContext.ServerInstance, xiName));
            }
            List<string> files = new List<string>();
            foreach (string file in xiFiles)
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException(string.Format("Attach database failed for Server '{0}': unable to open the physical file '{1}'.", ConnectionContext.ServerInstance, file), file);
                }
                files.Add(Path.GetFullPath(file));
            }
            if (!files.Any(f => IsPrimary(f)))
            {
                throw new InvalidOperationException(string.Format("Attach database failed for Server '{0}': no primary data file (.mdf) given for '{1}'.", ConnectionContext.ServerInstance, xiName));
            }
            // A data file belongs to at most one attached database.
            foreach (Database database in Databases.All())
            {
                string inUse = database.FileNames.FirstOrDefault(f => files.Contains(f, System.StringComparer.OrdinalIgnoreCase));
                if (inUse != null)
                {
                    throw new IOException(string.Format("Attach database failed for Server '{0}': the file '{1}' is in use by database '{2}'.", ConnectionContext.ServerInstance, inUse, database.Name));
                }
            }
            // The record lists the primary data file first.
            string primary = files.First(f => IsPrimary(f));
            files.Remove(primary);
            files.Insert(0, primary);
            File.WriteAllLines(Path.Combine(folder, xiName + kAttachedExtension), files, new UTF8Encoding(false));
        }

        public void DetachDatabase(string xiDatabaseName, bool xiUpdateStatistics, bool xiRemoveFulltextIndexFile)
        {
            Database database = Databases[xiDatabaseName];
            if (database == null)
            {
                throw new InvalidOperationException(string.Format("Detach database failed for Server '{0}': database '{1}' does not exist.", ConnectionContext.ServerInstance, xiDatabaseName));
            }
            File.Delete(database.RecordPath);
        }

        /// <summary>
        /// Nothing opens a session on the stand-in's databases (no SqlClient reaches it), so an
        /// attached database has no active connections.
        /// </summary>
        public int GetActiveDBConnectionCount(string xiDatabaseName)
        {
            RequireDatabase(xiDatabaseName);
            return 0;
        }

        public void KillAllProcesses(string xiDatabaseName)
        {
            RequireDatabase(xiDatabaseName);
        }

        private void RequireDatabase(string xiDatabaseName)
        {
            if (Databases[xiDatabaseName] == null)
            {
                throw new InvalidOperationException(string.Format("Database '{0}' does not exist on Server '{1}'.", xiDatabaseName, ConnectionContext.ServerInstance));
            }
        }

        private static bool IsPrimary(string xiFile)
        {
            return string.Equals(Path.GetExtension(xiFile), ".mdf", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Read from the instance's folder on every call, so databases attached or detached by another
    /// process are seen at once.
    /// </summary>
    public class DatabaseCollection
    {
        private readonly Server m_Server;

        internal DatabaseCollection(Server xiServer)
        {
            m_Server = xiServer;
        }

        public bool Contains(string xiName)
        {
            return this[xiName] != null;
        }

        /// <summary>
        /// Null when no database of that name (not case-sensitive) is attached.
        /// </summary>
        public Database this[string xiName]
        {
            get { return All().FirstOrDefault(d => string.Equals(d.Name, xiName, StringComparison.OrdinalIgnoreCase)); }
        }

        internal IEnumerable<Database> All()
        {
            return Directory.GetFiles(m_Server.Folder, "*" + Server.kAttachedExtension).Select(f => new Database(m_Server, f)).ToList();
        }
    }

    public class Database
    {
        private readonly Server m_Server;

        internal Database(Server xiServer, string xiRecordPath)
        {
            m_Server = xiServer;
            RecordPath = xiRecordPath;
            Name = Path.GetFileNameWithoutExtension(xiRecordPath);
            FileNames = File.ReadAllLines(xiRecordPath, Encoding.UTF8).Where(l => l.Length > 0).ToList();
            DatabaseOptions = new DatabaseOptions();
        }

        public string Name { get; private set; }

        internal string RecordPath { get; private set; }

        internal IList<string> FileNames { get; private set; }

        public DatabaseOptions DatabaseOptions { get; private set; }

        /// <summary>
        /// Applies the changed options; the stand-in keeps them on this object only, as it has no
        /// sessions that user access could restrict.
        /// </summary>
        public void Alter(TerminationClause xiTerminationClause)
        {
            if (!m_Server.Databases.Contains(Name))
            {
                throw new InvalidOperationException(string.Format("Alter failed for Database '{0}': it is no longer attached.", Name));
            }
        }
    }

    public class DatabaseOptions
    {
        public DatabaseUserAccess UserAccess { get; set; }
    }
}
