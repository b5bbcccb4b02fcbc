/*
 * Drives the Smo singleton against a folder tree named by SQLSERVER_STANDIN_ROOT. In that tree
 * each subfolder is an instance named host$instance, and each attached database is a file
 * <name>.attached that lists its data file paths. The constructor creates the folder for this
 * machine's SQLEXPRESS instance and points the variable at the root; Dispose clears the variable
 * and deletes the tree. DataFiles writes a log file and a primary data file, and Record gives a
 * database's record path, so tests can set up attachments and check that attach and detach create
 * or remove them.
 */
using System;
using System.IO;
using System.Linq;
using ObteZo.Framework;
using Xunit;
using XAssert = Xunit.Assert;

namespace ObteZo.Framework.Tests
{
    /// <summary>
    /// Smo through the SQL Server stand-in: SQLSERVER_STANDIN_ROOT with one folder per instance.
    /// </summary>
    public class SmoTests : IDisposable
    {
        /// <summary>
        /// Every generated database name ends with this suffix, so its dots must be escaped before
        /// it goes into a regular expression.
        /// </summary>
        private const string kSuffix = "-SP.GRT.TMP.EXCLUDED__FROM__BACKUP";
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "smotests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Smo takes host\instance names, while the instance folder uses '$' in place of the
        /// backslash.
        /// </summary>
        private readonly string m_Instance = Environment.MachineName + @"\SQLEXPRESS";
        private readonly string m_InstanceFolder;

        public SmoTests()
        {
            m_InstanceFolder = Path.Combine(m_Root, Environment.MachineName + "$SQLEXPRESS");
            Directory.CreateDirectory(m_InstanceFolder);
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", m_Root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", null);
            Directory.Delete(m_Root, true);
        }

        private string[] DataFiles(string xiFolder, string xiName)
        {
            string dir = Path.Combine(m_Root, xiFolder);
            Directory.CreateDirectory(dir);
            // The log file comes first and the primary .mdf second, which is the reverse of the
            // order Smo writes into a record.
            string[] files = { Path.Combine(dir, xiName + "_log.ldf"), Path.Combine(dir, xiName + ".mdf") };
            foreach (string file in files)
            {
                File.WriteAllText(file, "<data/>");
            }
            return files;
        }

        private string Record(string xiDatabaseName)
        {
            return Path.Combine(m_InstanceFolder, xiDatabaseName + ".attached");
        }

        [Fact]
        public void RetrieveSqlInstances_ListsTheStandInInstancesSortedWithoutDuplicates()
        {
            // A folder without '$' stands for a default instance, named by the host alone.
            Directory.CreateDirectory(Path.Combine(m_Root, Environment.MachineName));
            Directory.CreateDirectory(Path.Combine(m_Root, "AHOST$SQL01"));

            var local = Smo.Instance.RetrieveSqlInstances(false).Select(i => i.Name).ToList();
            // The expected names are sorted with the framework's StringComparer, so the order of
            // the listing is checked as well as its content.
            XAssert.Equal(new[] { Environment.MachineName, m_Instance }.OrderBy(n => n, new StringComparer()), local);

            // Local instances are listed by both enumerations but kept once.
            var all = Smo.Instance.RetrieveSqlInstances(true);
            // The AHOST$SQL01 folder shows up only once network instances are requested.
            XAssert.Equal(new[] { "AHOST\\SQL01", Environment.MachineName, m_Instance }.OrderBy(n => n, new StringComparer()), all.Select(i => i.Name));
            // Instance holds the part after the backslash, and a host other than this machine is
            // not local.
            XAssert.Equal("SQL01", all.Single(i => i.Name == "AHOST\\SQL01").Instance);
            XAssert.False(all.Single(i => i.Name == "AHOST\\SQL01").IsLocal);
        }

        [Fact]
        public void AttachDatabaseWindows_AttachesUnderAGeneratedNameAndDetachDatabaseWindowsRemovesIt()
        {
            string[] files = DataFiles("win", "Content");
            SmoResult attached = Smo.Instance.AttachDatabaseWindows(m_Instance, files);

            XAssert.True(attached.Success, attached.Message);
            // The generated name is the primary file's base name, a dash, a number and the suffix.
            XAssert.Matches("^Content-[0-9]+" + kSuffix.Replace(".", "\\.") + "$", attached.DatabaseName);
            // AttachedDatabaseName keeps this name for the detach call below, which takes only the
            // instance.
            XAssert.Equal(attached.DatabaseName, Smo.Instance.AttachedDatabaseName);
            // The record lists the primary data file first.
            XAssert.Equal(new[] { files[1], files[0] }, File.ReadAllLines(Record(attached.DatabaseName)));

            SmoResult detached = Smo.Instance.DetachDatabaseWindows(m_Instance);
            XAssert.True(detached.Success, detached.Message);
            XAssert.Equal(attached.DatabaseName, detached.DatabaseName);
            XAssert.False(File.Exists(Record(attached.DatabaseName)));
        }

        [Fact]
        public void AttachDatabaseSql_SkipsANameInUseAndDetachDatabaseSqlRemovesIt()
        {
            string first = Smo.GetDatabaseName("Content", m_Instance, SmoAuthenticationMode.SqlServerAuthentication, "sa", "pw");
            // The suffix also begins with a dash, so the number sits at index 1 of the split. For
            // example, if the first candidate is Content-3 plus the suffix, the taken name uses 4
            // and the attach must land on 5.
            int index = int.Parse(first.Split('-')[1]);
            // Another process has attached the next candidate name.
            string taken = string.Format("Content-{0}{1}", index + 1, kSuffix);
            // Reverse writes the .mdf path first, in the same order Smo's own records use.
            File.WriteAllLines(Record(taken), DataFiles("other", "Content").Reverse());

            SmoResult attached = Smo.Instance.AttachDatabaseSql(m_Instance, "sa", "pw", DataFiles("sql", "Content"));
            XAssert.True(attached.Success, attached.Message);
            XAssert.Equal(string.Format("Content-{0}{1}", index + 2, kSuffix), attached.DatabaseName);
            XAssert.True(File.Exists(Record(attached.DatabaseName)));

            SmoResult detached = Smo.Instance.DetachDatabaseSql(m_Instance, "sa", "pw");
            XAssert.True(detached.Success, detached.Message);
            XAssert.False(File.Exists(Record(attached.DatabaseName)));
            // Detaching removes only this test's record and leaves the other process's record in
            // place.
            XAssert.True(File.Exists(Record(taken)));
        }

        [Fact]
        public void StaticDetachDatabase_RemovesTheNamedDatabaseAndIgnoresAMissingOne()
        {
            File.WriteAllLines(Record("Other"), DataFiles("static", "Other").Reverse());
            // The lower-case name still finds "Other", so the lookup ignores case.
            XAssert.True(Smo.HasDatabase(m_Instance, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, "other"));

            Smo.DetachDatabase(m_Instance, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, "Other");
            XAssert.False(File.Exists(Record("Other")));
            // Detaching a name that is no longer attached must not throw.
            Smo.DetachDatabase(m_Instance, SmoAuthenticationMode.WindowsAuthentication, string.Empty, string.Empty, "Other");
        }

        [Fact]
        public void AttachDatabaseWindows_ToAnInstanceWithoutFolderFailsAsAnUnreachableServer()
        {
            // No folder exists for NOHOST$NONE, so the attach throws instead of returning a failed
            // result.
            XAssert.Throws<InvalidOperationException>(() => Smo.Instance.AttachDatabaseWindows("NOHOST\\NONE", DataFiles("none", "Content")));
        }
    }
}
