/*
 * Attaches database files to a SQL Server instance under a freshly generated name, detaches them
 * again, lists reachable instances, and keeps watch over the attached database and a remote
 * folder. The plain attach and every detach first go through the SMO object model and, if that
 * throws, fall back to raw T-SQL sent over a SqlConnection to master; the FILESTREAM attach goes
 * straight to T-SQL. A successful attach records the connection details in CurrentInstance and
 * enables a 10-second timer whose callback probes the remote folder and then the database,
 * updating IsMountPointAlive and IsCurrentInstanceReachable. Probes do anything only after
 * Initialize has set DoPing, and database probes only while CurrentInstance.Name is non-empty, so
 * a detach or a failed database probe silences them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;

namespace ObteZo.Framework
{
    #region public sealed class Smo : Singleton<Smo>, IDisposable

    /// <summary>
    /// AttachDatabaseDirectly reads the BLOB settings from the singleton Smo.Instance, so
    /// IsAttachBLOBDatabase and DatabaseBLOBPath must be set on that instance for the FILESTREAM
    /// filegroup to be added, even when the attach is started from another instance.
    /// </summary>
    public sealed class Smo : Singleton<Smo>, IDisposable
    {
        #region Constants

        /// <summary>
        /// Statement timeout given to every SMO ServerConnection, in seconds: 10 * 3600 = 36000, so
        /// an attach or detach statement may run up to ten hours before SMO gives up.
        /// </summary>
        public static readonly int kStatementTimeout = /*10h*/10 * 3600;
        private const int kMsSqlDbNameSize = 123;
        /// <summary>
        /// kDetachAttempts and kDetachDelay bound both the kill-processes loop and the detach loop:
        /// up to 12 tries, 5 seconds apart, which is at most 60 seconds of sleeping in the kill
        /// loop and 55 in the detach loop, whose last failure throws before it sleeps.
        /// </summary>
        private const int kDetachAttempts = 12;
        private const int kDetachDelay = 5;
        /// <summary>
        /// Interval of the ping timer in seconds; the constructor turns it into 10000 milliseconds.
        /// </summary>
        private const int kPingDelay = 10;

        #endregion

        #region Fields

        /// <summary>
        /// Counter shared by every call to GetDatabaseName in the process; it only grows, so a
        /// suffix number is never handed out twice, even after the database it named has been
        /// detached.
        /// </summary>
        private static int s_DatabaseNameIndex = 0;

        #endregion

        #region Constructor

        /// <summary>
        /// Starts with both health flags true and no attached database, so callers see a healthy
        /// state until a connection test or a probe reports otherwise.
        /// </summary>
        public Smo()
        {
            AttachedDatabaseName = string.Empty;
            RemoteFolder = string.Empty;
            IsCurrentInstanceReachable = true;
            IsMountPointAlive = true;

            DisposedSyncRoot = new Object();

            CurrentInstance = new SqlInstance();

            // The timer is built disabled; only a successful attach enables it, and a detach or a
            // failed attach disables it again.
            m_Timer = new System.Timers.Timer(TimeSpan.FromSeconds(kPingDelay).TotalMilliseconds);
            m_Timer.Elapsed += new System.Timers.ElapsedEventHandler
                (
                    delegate(Object xiSender, System.Timers.ElapsedEventArgs xiEventArgs)
                    {
                        // Elapsed is raised on a pool thread and can fire again while a slow probe
                        // still runs; the volatile flag makes such a tick return at once instead
                        // of stacking a second probe on top of the first.
                        if (m_TimerCallbackInProgress == false)
                        {
                            m_TimerCallbackInProgress = true;

                            try
                            {
                                // Folder first, then database; an exception escaping either one is
                                // logged here, and the next tick probes again.
                                this.PingRemoteFolder();
                                this.PingDatabase();
                            }
                            catch (Exception ex)
                            {
                                Singleton<Logger>.Instance.LogException(ex, new Object[] { "Smo: Ping failed in timer callback." });
                            }
                            finally
                            {
                                // Cleared in finally, so a throwing probe cannot leave the flag
                                // set and block every later tick.
                                m_TimerCallbackInProgress = false;
                            }
                        }
                    }
                );
            m_Timer.Enabled = false;
        }
        #endregion

        #region Destructor

        /// <summary>
        /// The finalizer path calls Dispose(false), which skips the timer teardown and only marks
        /// the object disposed; any exception is dropped because an exception thrown from a
        /// finalizer would end the process.
        /// </summary>
        ~Smo()
        {
            try
            {
                this.Dispose(false);
            }
            catch
            {
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Runs the managed teardown, then SuppressFinalize, so the finalizer does not make a
        /// second pass over an object that is already disposed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Serialised by DisposedSyncRoot, so the timer is torn down at most once; Disposed is set
        /// in finally, so even a throwing teardown leaves the object marked disposed, and any later
        /// call does nothing.
        /// </summary>
        private void Dispose(bool xiDisposing)
        {
            Singleton<Logger>.Instance.LogTrace("Dispossing Smo object ...");

            lock (DisposedSyncRoot)
            {
                try
                {
                    if (this.Disposed == false)
                    {
                        // The timer is a managed object, so it is released only on the explicit
                        // Dispose path, never from the finalizer.
                        if (xiDisposing == true)
                        {
                            m_Timer.Elapsed -= UI.GetTimerDelegate(m_Timer);
                            m_Timer.Dispose();
                            // From here m_Timer is null; the attach and detach methods dereference
                            // it, so they must not be called on a disposed instance.
                            m_Timer = null;
                        }
                    }
                }
                finally
                {
                    this.Disposed = true;
                    Singleton<Logger>.Instance.LogTrace("Smo object disposed.");
                }
            }
        }
        #endregion

        #region IsAttachBLOBDatabase

        /// <summary>
        /// When true, both instance attach methods skip SMO and attach through T-SQL with a
        /// FILESTREAM filegroup at DatabaseBLOBPath.
        /// </summary>
        public bool IsAttachBLOBDatabase
        {
            get;
            set;
        }
        #endregion

        #region DatabaseBLOBPath

        /// <summary>
        /// Used as the FILENAME of the FILESTREAM filegroup; it is read from Smo.Instance, and only
        /// while that instance has IsAttachBLOBDatabase set.
        /// </summary>
        public string DatabaseBLOBPath
        {
            get;
            set;
        }
        #endregion

        #region Private properties

        public bool Disposed { get; private set; }
        private object DisposedSyncRoot { get; set; }

        /// <summary>
        /// Holds the attached database and the credentials to log into it; PingDatabase reads it,
        /// and an empty Name signals that there is nothing to probe.
        /// </summary>
        private SqlInstance CurrentInstance { get; set; }
        /// <summary>
        /// False until Initialize runs; while it is false, both probe methods return without
        /// touching the health flags.
        /// </summary>
        private bool DoPing { get; set; }

        #endregion

        #region Public properties

        /// <summary>
        /// Name generated by the last attach call; detach reads it but never clears it, so a later
        /// detach result still reports this name.
        /// </summary>
        public string AttachedDatabaseName { get; private set; }
        /// <summary>
        /// Folder checked by PingRemoteFolder; while it is empty, probes never change
        /// IsMountPointAlive.
        /// </summary>
        public string RemoteFolder { get; set; }

        /// <summary>
        /// Written by the constructor, by both TestConnection methods and by PingDatabase; the
        /// attach methods change it only through their synchronous probe.
        /// </summary>
        public bool IsCurrentInstanceReachable { get; private set; }
        public bool IsMountPointAlive { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Turns probing on; call it before attaching, or the synchronous probes run during the
        /// attach check nothing.
        /// </summary>
        public void Initialize()
        {
            this.DoPing = true;
        }

        /// <summary>
        /// Turns probing off without stopping the timer, so ticks keep firing but leave both flags
        /// as they are.
        /// </summary>
        public void Uninitialize()
        {
            this.DoPing = false;
        }

        #region SQL instances

        /// <summary>
        /// Collects instances from the registry, from SMO's local enumeration and, if asked, from
        /// the network. Enumerated rows are dropped when their Name matches an earlier record,
        /// while registry records are added without a check. Each helper logs and swallows its own
        /// errors, so the list may be partial.
        /// </summary>
        public IList<SqlInstance> RetrieveSqlInstances(bool xiNetworkInstances)
        {
            IList<SqlInstance> result = new List<SqlInstance>();

            try
            {
                // The registry goes first, so its records are already in the list when enumerated
                // rows with the same Name are filtered out against them.
                Smo.RetrieveMachineSqlInstance(ref result);
            
                Smo.RetrieveLocalSqlInstances(ref result);
            
                if (xiNetworkInstances == true)
                {
                    Smo.RetrieveRemoteSqlInstances(ref result);
                }
            }
            catch (Exception ex)
            {
                // If anything escapes, the partial list is discarded and SqlDataSourceEnumerator
                // is tried on its own; a failure there reaches the caller.
                result.Clear();
                Singleton<Logger>.Instance.LogException(ex, new Object[] { "Smo: Retrieving Sql instances failed, trying direct mode ..." });

                try
                {
                    Smo.RetrieveSqlInstances(ref result);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // The sort also runs after the fallback, so both paths return a list ordered by Name.
            result = result.OrderBy(instance => instance.Name, new StringComparer()).Cast<SqlInstance>().ToList();

            return result;
        }
        #endregion

        #region Connection

        /// <summary>
        /// Opens and closes one connection to master; the outcome overwrites both
        /// IsCurrentInstanceReachable and IsMountPointAlive, even though the folder itself is not
        /// checked.
        /// </summary>
        public bool TestConnectionWindows(string xiSqlInstanceName)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            bool result = TestSqlConnection(xiSqlInstanceName, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty);
            this.IsCurrentInstanceReachable = result;
            this.IsMountPointAlive = result;

            return result;
        }

        /// <summary>
        /// SQL-login variant of TestConnectionWindows; any failure, a rejected login included,
        /// yields false rather than an exception.
        /// </summary>
        public bool TestConnectionSql(string xiSqlInstanceName, string xiUserId, string xiPassword)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            bool result = TestSqlConnection(xiSqlInstanceName, SmoAuthenticationMode.SqlServerAuthentication, xiUserId, xiPassword);
            this.IsCurrentInstanceReachable = result;
            this.IsMountPointAlive = result;

            return result;
        }
        #endregion

        #region Attach DB

        /// <summary>
        /// The name is generated before the try block, so an empty file list (its empty prefix
        /// fails the assert) or an unreachable server throws to the caller instead of coming back
        /// as a failed SmoResult. For example, the files Sales.mdf and Sales_log.ldf with an
        /// untouched counter give "Sales-1-" followed by the fixed suffix.
        /// </summary>
        public SmoResult AttachDatabaseWindows(string xiSqlInstanceName, IList<string> xiDatabaseFiles)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            AttachedDatabaseName = Smo.GetDatabaseName(Smo.GetPrefixFromDbFiles(xiDatabaseFiles), xiSqlInstanceName, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty);

            // Clearing the name before attaching stops a timer tick that is still enabled from
            // probing the previous database while the new one is being attached.
            CurrentInstance.Name = string.Empty;
            SmoResult result = new SmoResult();
            result.DatabaseName = AttachedDatabaseName;
            result.Success = true;
            result.Message = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(AttachedDatabaseName) == false)
                {
                    // The FILESTREAM case goes straight to T-SQL because only that path adds the
                    // filegroup; the plain path tries SMO and falls back to the same T-SQL if SMO
                    // fails.
                    if (IsAttachBLOBDatabase == true)
                    {
                        Smo.AttachDatabaseDirectly(xiSqlInstanceName, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, AttachedDatabaseName, xiDatabaseFiles);
                    }
                    else
                    {
                        Smo.AttachDatabase(xiSqlInstanceName, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, AttachedDatabaseName, xiDatabaseFiles);
                    }
                    // CurrentInstance is filled only after the attach returns, so probes target
                    // the database only once it exists; Server and Instance both hold the name the
                    // caller passed in.
                    CurrentInstance.Name = AttachedDatabaseName;
                    CurrentInstance.Server = xiSqlInstanceName;
                    CurrentInstance.Instance = xiSqlInstanceName;
                    CurrentInstance.IsClustered = false;
                    CurrentInstance.Version = string.Empty;
                    CurrentInstance.IsLocal = false;
                    CurrentInstance.IsDefault = false;
                    CurrentInstance.ConnectionString = string.Empty;
                    CurrentInstance.UserName = string.Empty;
                    CurrentInstance.Password = string.Empty;
                    CurrentInstance.AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication;

                    // These synchronous probes set both health flags before the timer starts; a
                    // failing database probe here empties CurrentInstance.Name but does not fail
                    // the attach.
                    PingDatabase();
                    PingRemoteFolder();

                    m_Timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // On failure the timer is stopped and CurrentInstance keeps the empty Name set
                // above, while AttachedDatabaseName still holds the generated name.
                m_Timer.Enabled = false;
                result.Success = false;
                result.Message = Logger.CollectExceptionMessages(ex);
            }
            return result;
        }

        /// <summary>
        /// Same flow as AttachDatabaseWindows but with a SQL login; the credentials are stored in
        /// CurrentInstance so later probes can reuse them.
        /// </summary>
        public SmoResult AttachDatabaseSql(string xiSqlInstanceName, string xiUserId, string xiPassword, IList<string> xiDatabaseFiles)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            AttachedDatabaseName = Smo.GetDatabaseName(Smo.GetPrefixFromDbFiles(xiDatabaseFiles), xiSqlInstanceName, SmoAuthenticationMode.SqlServerAuthentication, xiUserId, xiPassword);

            CurrentInstance.Name = string.Empty;
            SmoResult result = new SmoResult();
            result.DatabaseName = AttachedDatabaseName;
            result.Success = true;
            result.Message = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(AttachedDatabaseName) == false)
                {
                    if (IsAttachBLOBDatabase == true)
                    {
                        Smo.AttachDatabaseDirectly(xiSqlInstanceName, SmoAuthenticationMode.SqlServerAuthentication, xiUserId, xiPassword, AttachedDatabaseName, xiDatabaseFiles);
                    }
                    else
                    {
                        Smo.AttachDatabase(xiSqlInstanceName, SmoAuthenticationMode.SqlServerAuthentication, xiUserId, xiPassword, AttachedDatabaseName, xiDatabaseFiles);
                    }
                    CurrentInstance.Name = AttachedDatabaseName;
                    CurrentInstance.Server = xiSqlInstanceName;
                    CurrentInstance.Instance = xiSqlInstanceName;
                    CurrentInstance.IsClustered = false;
                    CurrentInstance.Version = string.Empty;
                    CurrentInstance.IsLocal = false;
                    CurrentInstance.IsDefault = false;
                    CurrentInstance.ConnectionString = string.Empty;
                    CurrentInstance.UserName = xiUserId;
                    CurrentInstance.Password = xiPassword;
                    CurrentInstance.AuthenticationMode = SmoAuthenticationMode.SqlServerAuthentication;

                    PingDatabase();
                    PingRemoteFolder();

                    m_Timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                m_Timer.Enabled = false;
                result.Success = false;
                result.Message = Logger.CollectExceptionMessages(ex);
            }
            return result;
        }

        #endregion

        #region Detach DB

        /// <summary>
        /// Stopping the timer and emptying CurrentInstance.Name first keeps probes from opening a
        /// session in the database that is about to be switched to single-user and detached.
        /// </summary>
        public SmoResult DetachDatabaseWindows(string xiSqlInstanceName)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            m_Timer.Enabled = false;

            CurrentInstance.Name = string.Empty;
            SmoResult result = new SmoResult();
            result.DatabaseName = AttachedDatabaseName;
            result.Success = true;
            result.Message = string.Empty;

            try
            {
                // Without an earlier attach the name is empty and nothing is sent to the server;
                // the result is then a success with an empty DatabaseName.
                if (string.IsNullOrEmpty(AttachedDatabaseName) == false)
                {
                    Smo.DetachDatabase(xiSqlInstanceName, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, AttachedDatabaseName);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = Logger.CollectExceptionMessages(ex);
            }
            return result;
        }

        /// <summary>
        /// SQL-login counterpart of DetachDatabaseWindows; it uses the credentials passed here, not
        /// the ones stored by the attach.
        /// </summary>
        public SmoResult DetachDatabaseSql(string xiSqlInstanceName, string xiUserId, string xiPassword)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            m_Timer.Enabled = false;

            CurrentInstance.Name = string.Empty;
            SmoResult result = new SmoResult();
            result.DatabaseName = AttachedDatabaseName;
            result.Success = true;
            result.Message = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(AttachedDatabaseName) == false)
                {
                    Smo.DetachDatabase(xiSqlInstanceName, SmoAuthenticationMode.SqlServerAuthentication, xiUserId, xiPassword, AttachedDatabaseName);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = Logger.CollectExceptionMessages(ex);
            }
            return result;
        }

        #endregion
        #endregion

        #region Configuration

        /// <summary>
        /// Listing the directories and files forces a real round trip to the path; any exception,
        /// such as a missing or unreadable folder, marks the mount point dead. Only a later
        /// successful probe or a connection test sets the flag back to true.
        /// </summary>
        private void PingRemoteFolder()
        {
            try
            {
                if (string.IsNullOrEmpty(RemoteFolder) == false && this.DoPing == true)
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: Pinging remote folder {0} ...", new Object[] { this.RemoteFolder });

                    Directory.GetDirectories(RemoteFolder);
                    Directory.GetFiles(RemoteFolder);
                    this.IsMountPointAlive = true;

                    Singleton<Logger>.Instance.LogTrace("Smo: Pinged remote folder {0}.", new Object[] { this.RemoteFolder });
                }
            }
            catch
            {
                this.IsMountPointAlive = false;
            }
        }

        /// <summary>
        /// Opens one connection to the attached database with the stored credentials; success marks
        /// the instance reachable.
        /// </summary>
        private void PingDatabase()
        {
            if (string.IsNullOrEmpty(this.CurrentInstance.Name) == false && this.DoPing == true)
            {
                SqlConnection sqlConnection = null;

                try
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: Pinging DB {0} on {1}:{2} ...", new Object[] { this.CurrentInstance.Name, this.CurrentInstance.Server, this.CurrentInstance.Instance });

                    SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
                    connection.DataSource = CurrentInstance.Instance;
                    connection.IntegratedSecurity = (CurrentInstance.AuthenticationMode == SmoAuthenticationMode.WindowsAuthentication);
                    connection.InitialCatalog = CurrentInstance.Name;
                    if (CurrentInstance.AuthenticationMode == SmoAuthenticationMode.SqlServerAuthentication)
                    {
                        connection.UserID = CurrentInstance.UserName;
                        connection.Password = CurrentInstance.Password;
                    }

                    sqlConnection = new SqlConnection(connection.ToString());
                    sqlConnection.Open();
                    Assert.Condition(sqlConnection.State == ConnectionState.Open, "sqlConnection.State == ConnectionState.Open");

                    this.IsCurrentInstanceReachable = true;
                    Singleton<Logger>.Instance.LogTrace("Smo: Pingged DB {0} on {1}:{2}.", new Object[] { this.CurrentInstance.Name, this.CurrentInstance.Server, this.CurrentInstance.Instance });
                }
                catch (Exception ex)
                {
                    // A failure marks the instance unreachable and empties CurrentInstance.Name,
                    // which stops database probes until the next attach, so the flag stays false
                    // until a connection test or a new attach changes it.
                    this.IsCurrentInstanceReachable = false;
                    // DoPing is read a second time here, so a failure that happens after
                    // Uninitialize has run is not logged.
                    if (this.DoPing == true)
                    {
                        Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: Ping DB {0} on {1}:{2} failed.", CurrentInstance.Name, CurrentInstance.Server, CurrentInstance.Instance) });
                    }
                    CurrentInstance.Name = string.Empty;
                }
                finally
                {
                    if (sqlConnection != null)
                    {
                        // ClearPool before Dispose stops the pooled physical connection from keeping
                        // a session open in the attached database. Such a session counts as an
                        // active connection and gets in the way of single-user mode and detach.
                        SqlConnection.ClearPool(sqlConnection);
                        sqlConnection.Dispose();
                        sqlConnection = null;
                    }
                }
            }
        }
        #endregion

        #region Static methods

        /// <summary>
        /// Checks the server by connecting to master; every exception, from a bad instance name to
        /// a rejected login, turns into false.
        /// </summary>
        public static bool TestSqlConnection(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword)
        {
            bool result = true;
        
            try
            {
                SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
                connection.DataSource = xiSqlInstanceName;
                connection.IntegratedSecurity = (xiMsSqlAuthentication == SmoAuthenticationMode.WindowsAuthentication);
                connection.InitialCatalog = "master";
                if (xiMsSqlAuthentication == SmoAuthenticationMode.SqlServerAuthentication)
                {
                    connection.UserID = xiUserId;
                    connection.Password = xiPassword;
                }

                SqlConnection sqlConnection = null;
                try
                {
                    sqlConnection = new SqlConnection(connection.ToString());
                    sqlConnection.Open();
                    result = (sqlConnection.State == ConnectionState.Open);
                }
                finally
                {
                    if (sqlConnection != null)
                    {
                        // Same ClearPool-then-Dispose order as in PingDatabase, so the check
                        // leaves no pooled session behind.
                        SqlConnection.ClearPool(sqlConnection);
                        sqlConnection.Dispose();
                        sqlConnection = null;
                    }
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }
        #region ... SQL instances

        /// <summary>
        /// SMO enumeration of local instances only; errors are logged and swallowed, and any rows
        /// already added stay in xioResult.
        /// </summary>
        public static void RetrieveLocalSqlInstances(ref IList<SqlInstance> xioResult)
        {
            try
            {
                Singleton<Logger>.Instance.LogTrace("Smo: Looking for local instances...");

                DataTable sqlServers = SmoApplication.EnumAvailableSqlServers(true);
                if (sqlServers != null)
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: Starting enumeration of {0} local instances...", sqlServers.Rows.Count);

                    Smo.PopulateSqlInstancesResults(sqlServers, ref xioResult);

                    Singleton<Logger>.Instance.LogTrace("Smo: Finished enumeration of local instances.");
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Network-wide enumeration through SMO, with the same error handling as the local variant.
        /// </summary>
        public static void RetrieveRemoteSqlInstances(ref IList<SqlInstance> xioResult)
        {
            try
            {
                Singleton<Logger>.Instance.LogTrace("Smo: Looking for remote instances...");

                DataTable sqlServers = SmoApplication.EnumAvailableSqlServers(false);
                if (sqlServers != null)
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: Starting enumeration of {0} remote instances...", sqlServers.Rows.Count);

                    Smo.PopulateSqlInstancesResults(sqlServers, ref xioResult);

                    Singleton<Logger>.Instance.LogTrace("Smo: Finished enumeration of remote instances.");
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Reads the InstalledInstances multi-string value under the SQL Server key in HKLM; a
        /// missing key or value throws inside the try, so it is logged and no records are added.
        /// </summary>
        public static void RetrieveMachineSqlInstance(ref IList<SqlInstance> xioResult)
        {
            try
            {
                Singleton<Logger>.Instance.LogTrace("Smo: Looking for machine specific instances...");

                using (RegistryKey sqlServersMicrosoft = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    String[] sqlServerInstances = (String[])sqlServersMicrosoft.GetValue(@"InstalledInstances");
                    foreach (String item in sqlServerInstances)
                    {
                        SqlInstance record = new SqlInstance();
                    
                        // For example, on machine HOST the item "MSSQLSERVER" gives the Name
                        // "HOST", while "SQLEXPRESS" gives "HOST\SQLEXPRESS", since
                        // DirectorySeparatorChar is a backslash on Windows; items starting with
                        // "MSSQL$" also get the bare machine name.
                        if (item.CompareTo("MSSQLSERVER") == 0 || item.StartsWith("MSSQL$"))
                        {
                            record.Name = Environment.MachineName;                        
                        }
                        else
                        {
                            record.Name = Environment.MachineName + System.IO.Path.DirectorySeparatorChar + item;
                        }
                        record.Instance = record.Name;
                        record.IsClustered = false;
                        record.IsLocal = true;
                        // Every registry record is marked local and default, whatever the instance
                        // name.
                        record.IsDefault = true;
                        record.Server = Environment.MachineName;
                        record.Version = string.Empty;
                    
                        try
                        {
                            // The version lookup is best effort: a missing subkey leaves Version
                            // empty, and any error while reading it is ignored, so the instance is
                            // still listed.
                            using (RegistryKey sqlServerEngine = sqlServersMicrosoft.OpenSubKey(item + @"\MSSQLServer\CurrentVersion"))
                            {
                                if (sqlServerEngine != null)
                                {
                                    record.Version = (String)sqlServerEngine.GetValue(@"CurrentVersion");
                                }
                            }
                        }
                        catch
                        {
                        }

                        Singleton<Logger>.Instance.LogTrace("Smo:    {0}.", record.ToString());
                        xioResult.Add(record);
                    }
                }

                Singleton<Logger>.Instance.LogTrace("Smo: Finished enumeration of machine specific instances.");
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Fallback through ADO.NET's network enumerator, with no error handling of its own; its
        /// exceptions propagate.
        /// </summary>
        public static void RetrieveSqlInstances(ref IList<SqlInstance> xioResult)
        {
            DataTable sqlServers = SqlDataSourceEnumerator.Instance.GetDataSources();
            Smo.PopulateSqlInstancesResults(sqlServers, ref xioResult);
        }

        /// <summary>
        /// Maps enumerator rows of different shapes onto SqlInstance; each column is read only if
        /// it exists and is not DBNull, and ServerName and InstanceName override Server and
        /// Instance.
        /// </summary>
        private static void PopulateSqlInstancesResults(DataTable xiSqlServers, ref IList<SqlInstance> xioResult)
        {
            foreach (DataRow row in xiSqlServers.Rows)
            {
                SqlInstance record = new SqlInstance();
                if (row.Table.Columns.Contains("Name") == true && Convert.IsDBNull(row["Name"]) == false)
                {
                    record.Name = (String)row["Name"];
                }
                if (row.Table.Columns.Contains("Server") == true && Convert.IsDBNull(row["Server"]) == false)
                {
                    record.Server = (String)row["Server"];
                }
                if (row.Table.Columns.Contains("ServerName") == true && Convert.IsDBNull(row["ServerName"]) == false)
                {
                    record.Server = (String)row["ServerName"];
                }
                if (row.Table.Columns.Contains("Instance") == true && Convert.IsDBNull(row["Instance"]) == false)
                {
                    record.Instance = (String)row["Instance"];
                }
                // When InstanceName is present, Name is rebuilt from server and instance:
                // ServerName "HOST" with InstanceName "SQLEXPRESS" gives "HOST\SQLEXPRESS"; rows
                // without that column keep the Name column as it is.
                if (row.Table.Columns.Contains("InstanceName") == true && Convert.IsDBNull(row["InstanceName"]) == false)
                {
                    record.Instance = (String)row["InstanceName"];
                    record.Name = record.Server + "\\" + record.Instance;
                }
                if (row.Table.Columns.Contains("IsClustered") == true && Convert.IsDBNull(row["IsClustered"]) == false)
                {
                    // The column may hold a Boolean or text; text counts as clustered only for
                    // "yes" or "true" in any letter case, so "No" or "1" give false.
                    record.IsClustered = row["IsClustered"] is Boolean ? (Boolean)row["IsClustered"] : ((row["IsClustered"] as String).ToLower().CompareTo("yes") == 0 || (row["IsClustered"] as String).ToLower().CompareTo("true") == 0);
                }
                if (row.Table.Columns.Contains("Version") == true && Convert.IsDBNull(row["Version"]) == false)
                {
                    record.Version = (String)row["Version"];
                }
                if (row.Table.Columns.Contains("IsLocal") == true && Convert.IsDBNull(row["IsLocal"]) == false)
                {
                    record.IsLocal = (Boolean)row["IsLocal"];
                }

                Singleton<Logger>.Instance.LogTrace("Smo:    {0}.", record.ToString());

                // Rows with no Name are dropped; the duplicate check uses String.CompareTo, which
                // is culture-aware and case-sensitive, so "host" and "HOST" are both kept.
                if (string.IsNullOrEmpty(record.Name) == false)
                {
                    Boolean found = false;
                    foreach (SqlInstance item in xioResult)
                    {
                        if (item.Name.CompareTo(record.Name) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        xioResult.Add(record);
                    }
                }
            }
        }
        #endregion
        #region ... MsSql operations

        /// <summary>
        /// Builds an SMO Server over a new ServerConnection from the framework factories; the
        /// connection is non-pooled, so ConnectionContext.Disconnect in the callers really closes
        /// the session instead of returning it to a pool.
        /// </summary>
        public static Server ConnectToMsSqlServer(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            Singleton<Logger>.Instance.LogTrace("Smo: Connecting to {0} in {1} mode as {2} ...", new Object[] { xiSqlInstanceName, xiMsSqlAuthentication.ToString(), xiUserId });

            Server result = null;

            ServerConnection server = Singleton<Factory<ServerConnection>>.Instance.Create();
            server.StatementTimeout = Smo.kStatementTimeout;
            server.NonPooledConnection = true;

            // Windows mode sets only the instance and keeps the connection's default integrated
            // login; SQL mode switches LoginSecure off and supplies the credentials.
            if (xiMsSqlAuthentication == SmoAuthenticationMode.WindowsAuthentication)
            {
                server.ServerInstance = xiSqlInstanceName;
            }
            else if (xiMsSqlAuthentication == SmoAuthenticationMode.SqlServerAuthentication)
            {
                server.ServerInstance = xiSqlInstanceName;
                server.LoginSecure = false;
                server.Login = xiUserId;
                server.Password = xiPassword;
            }

            result = Singleton<Factory<Server>>.Instance.Create(server);
            Singleton<Logger>.Instance.LogTrace("Smo: Connected to {0} in {1} mode as {2}.", new Object[] { xiSqlInstanceName, xiMsSqlAuthentication.ToString(), xiUserId });
            return result;
        }

        /// <summary>
        /// Returns whether the instance lists the database; the SMO connection is closed on every
        /// path, a throwing lookup included.
        /// </summary>
        public static Boolean HasDatabase(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword, string xiDatabaseName)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");
            Assert.NonEmptyString(xiDatabaseName, "xiDatabaseName");

            Server sqlServerInstance = Smo.ConnectToMsSqlServer(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword);
            Assert.NonNullReference(sqlServerInstance, "sqlServerInstance");

            try
            {
                return sqlServerInstance.Databases.Contains(xiDatabaseName);
            }
            finally
            {
                sqlServerInstance.ConnectionContext.Disconnect();
            }
        }

        /// <summary>
        /// Tries candidate names until one is free: with prefix "Sales" and the counter at 3, it
        /// tries "Sales-4-" plus the fixed suffix first, then 5, and so on. The loop ends only on a
        /// free name or on an exception, which is logged and rethrown.
        /// </summary>
        public static String GetDatabaseName(string xiPrefix, string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword)
        {
            Assert.NonEmptyString(xiPrefix, "xiPrefix");
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");

            Server sqlServerInstance = Smo.ConnectToMsSqlServer(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword);
            Assert.NonNullReference(sqlServerInstance, "sqlServerInstance");

            String result = String.Empty;
            try
            {
                while (true)
                {
                    // Incremented before formatting, so the first call in a process uses 1; a name
                    // already taken on the server still uses up its number.
                    String candidateName = string.Format("{0}-{1}-SP.GRT.TMP.EXCLUDED__FROM__BACKUP", xiPrefix, ++Smo.s_DatabaseNameIndex);
                    if (sqlServerInstance.Databases.Contains(candidateName) == false)
                    {
                        result = candidateName;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { "Smo: Failed to get a database name." });
                throw;
            }
            finally
            {
                sqlServerInstance.ConnectionContext.Disconnect();
            }
            return result;
        }

        /// <summary>
        /// SMO attach with a T-SQL fallback. If the name already exists, nothing is attached and no
        /// error is raised; if SMO throws, AttachDatabaseDirectly is tried, and only its failure
        /// reaches the caller. The SMO connection is closed in finally, after the fallback has run.
        /// </summary>
        public static void AttachDatabase(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword, string xiDatabaseName, IList<string> xiDatabaseFiles)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");
            Assert.NonEmptyString(xiDatabaseName, "xiDatabaseName");

            Server sqlServerInstance = null;

            try
            {
                sqlServerInstance = Smo.ConnectToMsSqlServer(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword);
                Assert.NonNullReference(sqlServerInstance, "sqlServerInstance");

                Singleton<Logger>.Instance.LogTrace("Smo: Attaching DB {0} to {1} with files ...", new Object[] { xiDatabaseName, xiSqlInstanceName });

                if (sqlServerInstance.Databases.Contains(xiDatabaseName) == false)
                {
                    // Files are passed on in the caller's order; SMO's AttachDatabase takes a
                    // StringCollection, hence the copy.
                    System.Collections.Specialized.StringCollection files = new System.Collections.Specialized.StringCollection();
                    foreach (String databaseFile in xiDatabaseFiles)
                    {
                        Singleton<Logger>.Instance.LogTrace("Smo:     {0}", databaseFile);
                        files.Add(databaseFile);
                    }
                    sqlServerInstance.AttachDatabase(xiDatabaseName, files, AttachOptions.None);
                    Singleton<Logger>.Instance.LogTrace("Smo: Attached DB {0} to {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
                }
                else
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: DB {0} already exists in {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: Attach DB {0} to {1} failed, trying direct mode ...", xiDatabaseName, xiSqlInstanceName) });
            
                try
                {
                    Smo.AttachDatabaseDirectly(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword, xiDatabaseName, xiDatabaseFiles);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            finally
            {
                if (sqlServerInstance != null)
                {
                    sqlServerInstance.ConnectionContext.Disconnect();
                }
            }
        }

        /// <summary>
        /// Attaches with CREATE DATABASE ... FOR ATTACH over a connection to master. For the files
        /// a.mdf and a.ldf the batch is USE [master] on its own line, then CREATE DATABASE [Db] ON
        /// (FILENAME = N'a.mdf'), (FILENAME = N'a.ldf') FOR ATTACH.
        /// </summary>
        public static void AttachDatabaseDirectly(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword, string xiDatabaseName, IList<string> xiDatabaseFiles)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");
            Assert.NonEmptyString(xiDatabaseName, "xiDatabaseName");

            SqlConnection sqlConnection = null;

            try
            {
                Singleton<Logger>.Instance.LogTrace("Smo: Attaching DB {0} <<directly>> to {1} with files ...", new Object[] { xiDatabaseName, xiSqlInstanceName });

                SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
                connection.DataSource = xiSqlInstanceName;
                connection.IntegratedSecurity = (xiMsSqlAuthentication == SmoAuthenticationMode.WindowsAuthentication);
                connection.InitialCatalog = "master";
                if (xiMsSqlAuthentication == SmoAuthenticationMode.SqlServerAuthentication)
                {
                    connection.UserID = xiUserId;
                    connection.Password = xiPassword;
                }

                sqlConnection = new SqlConnection(connection.ToString());
                sqlConnection.Open();
                Assert.Condition(sqlConnection.State == ConnectionState.Open, "sqlConnection.State == ConnectionState.Open");

                StringBuilder query = new StringBuilder();
                query.AppendFormat("USE [master]{0}", Environment.NewLine);
                // The name goes inside brackets after any ']' is doubled, and each path inside N''
                // after any quote is doubled, so such characters cannot end the identifier or the
                // literal early.
                query.AppendFormat("CREATE DATABASE [{0}] ON", Smo.EscapeIdentifier(xiDatabaseName));
                for (Int32 indexFile = 0; indexFile < xiDatabaseFiles.Count; indexFile++)
                {
                    query.AppendFormat(" (FILENAME = N'{0}')", Smo.EscapeLiteral(xiDatabaseFiles[indexFile]));
                    if (indexFile < (xiDatabaseFiles.Count - 1))
                    {
                        query.Append(",");
                    }
                }
                // The FILESTREAM settings come from the singleton rather than from parameters, so
                // a fallback from AttachDatabase also adds the filegroup whenever Smo.Instance has
                // the flag set.
                if (Smo.Instance.IsAttachBLOBDatabase == true)
                {
                    query.Append(",");
                    query.AppendFormat("FILEGROUP [FileStreamGroup] CONTAINS FILESTREAM DEFAULT ( NAME = N'ItDoesntMatterWhatThisIs!', FILENAME = N'{0}' )", Smo.EscapeLiteral(Smo.Instance.DatabaseBLOBPath));
                }
                query.Append(" FOR ATTACH");

                Smo.ExecuteQuery(sqlConnection, query.ToString());
                Singleton<Logger>.Instance.LogTrace("Smo: Attached DB {0} <<directly>> to {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: Attach DB {0} <<directly>> to {1} failed.", xiDatabaseName, xiSqlInstanceName) });
                throw;
            }
            finally
            {
                // Disposed on every path; unlike the probes there is no ClearPool here, and this
                // connection's catalog is master, not the attached database.
                if (sqlConnection != null)
                {
                    sqlConnection.Dispose();
                    sqlConnection = null;
                }
            }
        }

        /// <summary>
        /// SMO detach: sessions in the database are killed, then the database is set to single-user
        /// and detached. A database the server does not list is only logged. Any exception falls
        /// back to DetachDatabaseDirectly, whose failure is rethrown.
        /// </summary>
        public static void DetachDatabase(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword, string xiDatabaseName)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");
            Assert.NonEmptyString(xiDatabaseName, "xiDatabaseName");

            Singleton<Logger>.Instance.LogTrace("Smo: Detaching DB {0} from {1} ...", new Object[] { xiDatabaseName, xiSqlInstanceName });

            Server sqlServerInstance = null;
            
            try
            {
                sqlServerInstance = Smo.ConnectToMsSqlServer(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword);
                Assert.NonNullReference(sqlServerInstance, "sqlServerInstance");

                if (sqlServerInstance.Databases.Contains(xiDatabaseName) == true)
                {
                    // Killing sessions first matters because an active session gets in the way of
                    // both the single-user switch and the detach.
                    Smo.KillAllProcesses(sqlServerInstance, xiSqlInstanceName, xiDatabaseName);
                    Smo.DetachDatabase(sqlServerInstance, xiDatabaseName);
                    Singleton<Logger>.Instance.LogTrace("Smo: Detached DB {0} from {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
                }
                else
                {
                    Singleton<Logger>.Instance.LogTrace("Smo: DB {0} not found in {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: Detach DB {0} from {1} failed.", xiDatabaseName, xiSqlInstanceName) });

                try
                {
                    Smo.DetachDatabaseDirectly(xiSqlInstanceName, xiMsSqlAuthentication, xiUserId, xiPassword, xiDatabaseName);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            finally
            {
                if (sqlServerInstance != null)
                {
                    sqlServerInstance.ConnectionContext.Disconnect();
                }
            }
        }

        /// <summary>
        /// Fallback detach in one T-SQL batch on master: SINGLE_USER WITH ROLLBACK IMMEDIATE rolls
        /// back and drops the other sessions, then sp_detach_db runs and keeps the full-text index
        /// files.
        /// </summary>
        public static void DetachDatabaseDirectly(string xiSqlInstanceName, SmoAuthenticationMode xiMsSqlAuthentication, string xiUserId, string xiPassword, string xiDatabaseName)
        {
            Assert.NonEmptyString(xiSqlInstanceName, "xiSqlInstanceName");
            Assert.NonEmptyString(xiDatabaseName, "xiDatabaseName");

            Singleton<Logger>.Instance.LogTrace("Smo: Detaching DB {0} <<directly>> from {1} ...", new Object[] { xiDatabaseName, xiSqlInstanceName });

            SqlConnection sqlConnection = null;

            try
            {
                SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
                connection.DataSource = xiSqlInstanceName;
                connection.IntegratedSecurity = (xiMsSqlAuthentication == SmoAuthenticationMode.WindowsAuthentication);
                connection.InitialCatalog = "master";
                if (xiMsSqlAuthentication == SmoAuthenticationMode.SqlServerAuthentication)
                {
                    connection.UserID = xiUserId;
                    connection.Password = xiPassword;
                }

                sqlConnection = new SqlConnection(connection.ToString());
                sqlConnection.Open();
                Assert.Condition(sqlConnection.State == ConnectionState.Open, "sqlConnection.State == ConnectionState.Open");

                StringBuilder query = new StringBuilder();
                query.AppendFormat("USE [master]{0}", Environment.NewLine);
                // The name is escaped two ways: as a bracketed identifier in ALTER DATABASE and as
                // an N'' string for the procedure argument.
                query.AppendFormat("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE{1}", Smo.EscapeIdentifier(xiDatabaseName), Environment.NewLine);
                query.AppendFormat("EXEC master.dbo.sp_detach_db @dbname = N'{0}', @keepfulltextindexfile=N'true'", Smo.EscapeLiteral(xiDatabaseName));

                Smo.ExecuteQuery(sqlConnection, query.ToString());
                Singleton<Logger>.Instance.LogTrace("Smo: Detached DB {0} <<directly>> from {1}.", new Object[] { xiDatabaseName, xiSqlInstanceName });
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: Detach DB {0} <<directly>> from {1} failed.", xiDatabaseName, xiSqlInstanceName) });
                throw;
            }
            finally
            {
                if (sqlConnection != null)
                {
                    sqlConnection.Dispose();
                    sqlConnection = null;
                }
            }
        }

        /// <summary>
        /// For example, "a]b" becomes "a]]b" so it fits inside brackets; null passes through
        /// unchanged.
        /// </summary>
        private static string EscapeIdentifier(string xiValue)
        {
            return xiValue == null ? null : xiValue.Replace("]", "]]");
        }

        /// <summary>
        /// For example, "it's" becomes "it''s" for use inside N'...'; null passes through
        /// unchanged.
        /// </summary>
        private static string EscapeLiteral(string xiValue)
        {
            return xiValue == null ? null : xiValue.Replace("'", "''");
        }

        /// <summary>
        /// Skips the killing when the active count is zero. Each failed KillAllProcesses call is
        /// logged and retried after 5 seconds, up to 12 times; if every attempt fails, the method
        /// returns normally and the detach is tried anyway.
        /// </summary>
        private static void KillAllProcesses(Server xiSqlServerInstance, string xiSqlInstanceName, string xiDatabaseName)
        {
            Int32 status = xiSqlServerInstance.GetActiveDBConnectionCount(xiDatabaseName);
            Singleton<Logger>.Instance.LogTrace("Smo: Found DB {0} in {1} with {2} active connections.", new Object[] { xiDatabaseName, xiSqlInstanceName, status });

            if (status > 0)
            {
                for (Int32 attempt = 0; attempt < kDetachAttempts; attempt++)
                {
                    try
                    {
                        xiSqlServerInstance.KillAllProcesses(xiDatabaseName);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: KillAllProcesses call failed at attempt {0}, retrying ...", attempt) });   
                    }
                    // The pause also runs after the twelfth failed attempt, which adds a final 5
                    // seconds before returning.
                    Thread.Sleep(TimeSpan.FromSeconds(kDetachDelay));
                }
            }
        }

        /// <summary>
        /// A failed single-user switch is only logged. A failed detach is retried 12 times, 5 s
        /// apart, and the last failure is thrown to the caller.
        /// </summary>
        private static void DetachDatabase(Server xiSqlServerInstance, string xiDatabaseName)
        {
            // Single-user access with immediate rollback drops any session still left after
            // KillAllProcesses, so it cannot block the detach below.
            try
            {
                Microsoft.SqlServer.Management.Smo.Database sqlDatabaseInstance = xiSqlServerInstance.Databases[xiDatabaseName];
                sqlDatabaseInstance.DatabaseOptions.UserAccess = DatabaseUserAccess.Single;
                sqlDatabaseInstance.Alter(TerminationClause.RollbackTransactionsImmediately);
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex, new Object[] { "Smo: Alter Database failed." });
            }
            
            for (Int32 attempt = 0; attempt < kDetachAttempts; attempt++)
            {
                try
                {
                    xiSqlServerInstance.DetachDatabase(xiDatabaseName, false, false);
                    break;
                }
                catch (Exception ex)
                {
                    Singleton<Logger>.Instance.LogException(ex, new Object[] { string.Format("Smo: DetachDatabase call failed at attempt {0}, retrying ...", attempt) });   
                    // Only the last attempt rethrows; earlier failures fall through to the pause,
                    // so a detach that fails every time sleeps 11 times, 55 seconds, before the
                    // exception reaches the fallback in the public DetachDatabase.
                    if (attempt == kDetachAttempts - 1)
                    {
                        throw;
                    }
                }
                Thread.Sleep(TimeSpan.FromSeconds(kDetachDelay));
            }
        }

        /// <summary>
        /// Runs one text command and returns every row of every result set, keyed "set:position": a
        /// first set with two rows and a second set with one give the keys "0:1", "0:2" and "1:3",
        /// because the position counts rows across the whole dictionary, not within each set. A
        /// failure is logged and rethrown.
        /// </summary>
        public static IDictionary<String, Object> ExecuteQuery(SqlConnection xiConnection, String xiQuery, SqlTransaction xiTransaction = null)
        {
            IDictionary<String, Object> result = new Dictionary<String, Object>();
            try
            {
                // The command is disposed here, but the connection belongs to the caller and stays
                // open.
                using (SqlCommand command = Singleton<Factory<SqlCommand>>.Instance.Create())
                {
                    command.CommandText = xiQuery;
                    command.Connection = xiConnection;
                    command.CommandType = CommandType.Text;
                    Smo.Execute(xiConnection, command, xiTransaction, result);
                }
            }
            catch (Exception ex)
            {
                result.Clear();
                Singleton<Logger>.Instance.LogException(ex);
                throw;
            }
            return result;
        }

        private static void Execute(SqlConnection xiConnection, SqlCommand xiCommand, SqlTransaction xiTransaction, IDictionary<String, Object> xioResult)
        {
            SqlTransaction transaction = null;
            Boolean notCommit = false;

            SqlDataReader reader = null;
            try
            {
                if (xiTransaction != null)
                {
                    // Only a caller-supplied transaction is attached to the command; committing or
                    // rolling it back stays with the caller.
                    xiCommand.Transaction = transaction = xiTransaction;
                }
                reader = xiCommand.ExecuteReader();
                // HasRows reflects the first result set, so when that set is empty no later set is
                // read and the dictionary stays empty.
                if (reader != null && reader.HasRows == true)
                {
                    int result = 0;
                    do
                    {
                        while (reader.Read() == true)
                        {
                            Dictionary<String, Object> current = new Dictionary<String, Object>();

                            for (int index = 0; index < reader.FieldCount; index++)
                            {
                                // Each row becomes a map from column name to value; a row with two
                                // columns of the same name makes Add throw.
                                current.Add(reader.GetName(index), reader.GetValue(index));
                            }
                            xioResult.Add(string.Format("{0}:{1}", result, (xioResult.Count + 1).ToString()), current);
                        }
                        // Here result is the result-set index; it advances once per set, even for
                        // a set with no rows.
                        result++;

                    } while (reader.NextResult() == true);
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
                notCommit = true;
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    // The reader is closed on every path, so the connection is free for its next
                    // command.
                    reader.Close();
                }
                if (transaction != null)
                {
                    if (transaction != xiTransaction)
                    {
                        if (notCommit == false)
                        {
                            transaction.Commit();
                        }
                        else
                        {
                            transaction.Rollback();
                        }
                    }
                    transaction = null;
                }
            }
        }

        /// <summary>
        /// Checks every path before failing, so the exception lists all missing files at once, one
        /// per line under the heading; an empty list passes.
        /// </summary>
        public static void VerifyDatabaseFiles(IList<string> xiDatabaseFiles)
        {
            Singleton<Logger>.Instance.LogTrace("Smo: Verifying database files ...");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Smo: The following files are missing:");
            bool found = false;
            foreach (string file in xiDatabaseFiles)
            {
                if (File.Exists(file) == true)
                {
                    Singleton<Logger>.Instance.LogTrace("    File {0} exists.", file);
                }
                else
                {
                    Singleton<Logger>.Instance.LogTrace("    File {0} does NOT exist.", file);
                    sb.AppendLine(file);
                    found = true;
                }
            }

            Singleton<Logger>.Instance.LogTrace("Smo: Verified database files.");

            if (found == true)
            {
                throw new InvalidOperationException(sb.ToString());
            }
        }

        /// <summary>
        /// Skips kMagicNumberStart bytes from the start of the file and combines the next two bytes
        /// low byte first: bytes 0x01 and 0x01 give 1 + 256 * 1 = 257. Any failure, including a
        /// missing file or one too short to hold those bytes, is logged and yields 0.
        /// </summary>
        public static Int32 GetMdfVersion(string xiMdfFileName)
        {
            Int32 result = 0;
            const Int32 kMagicNumberStart = 0x12064;
            const Int32 kMagicNumberSize = 2;

            Singleton<Logger>.Instance.LogTrace("Smo: Detecting version of the [{0}] ...", xiMdfFileName);

            try
            {
                using (FileStream stream = File.OpenRead(xiMdfFileName))
                {
                    using (BinaryReader binaryReader = new BinaryReader(stream))
                    {
                        binaryReader.ReadBytes(kMagicNumberStart);
                        Byte[] versionBytes = binaryReader.ReadBytes(kMagicNumberSize);
                        result = versionBytes[0] + 256 * versionBytes[1];
                    }
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
            }
            
            Singleton<Logger>.Instance.LogTrace("Smo: Detected version of the [{0}] as '{1}'.", xiMdfFileName, result);

            return result;
        }

        /// <summary>
        /// Picks the first file whose extension is exactly ".mdf" (case-sensitive, so ".MDF" does
        /// not match), otherwise the first file: {Sales_log.ldf, Sales.mdf} gives "Sales", and
        /// {Data.ndf, x.ldf} gives "Data". An empty list gives an empty string, which the assert in
        /// GetDatabaseName rejects.
        /// </summary>
        private static string GetPrefixFromDbFiles(IList<string> xiDatabaseFiles)
        {
            String result = string.Empty;
            if (xiDatabaseFiles.Count > 0)
            {
                foreach (string file in xiDatabaseFiles)
                {
                    if (Path.GetExtension(file).CompareTo(".mdf") == 0)
                    {
                        result = Path.GetFileNameWithoutExtension(file);
                        break;
                    }
                }
                if (string.IsNullOrEmpty(result) == true)
                {
                    result = Path.GetFileNameWithoutExtension(xiDatabaseFiles[0]);
                }
            }
            return result;
        }
        #endregion
        #endregion

        #region Fields

        /// <summary>
        /// Owned by this instance; Dispose sets it to null after disposing it.
        /// </summary>
        private System.Timers.Timer m_Timer;
        /// <summary>
        /// Volatile, so a tick on one pool thread sees the value written by a tick on another.
        /// </summary>
        private volatile bool m_TimerCallbackInProgress;

        #endregion
    }
    #endregion

}
