/*
 * Exercises the database wizard's model, its server connection step and the client's application
 * data context against instance folders under a temporary root. The constructor creates a fresh
 * root with one folder for this machine's SQLEXPRESS instance and points SQLSERVER_STANDIN_ROOT at
 * it. Dispose clears the service locator, unsets the variable and deletes the root, so each test
 * starts from an empty tree. The wizard tests set the model's static properties in the order the
 * wizard steps would. They then read attach records back from the instance folder to see what
 * AttachDb and DetachDb did.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ObteZo.ClientInfrastructure.Events;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.CommonControls.DatabaseWizard.Helpers;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.ViewModels;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.ServiceLocation;
using Xunit;
using XAssert = Xunit.Assert;

namespace ObteZo.Client.Tests
{
    /// <summary>
    /// The database wizard's model on the SQL Server stand-in, its server step's rules, and the
    /// client's shared state publishing its changes. One class: they share static state (the
    /// wizard model, Smo, the service locator, SQLSERVER_STANDIN_ROOT).
    /// </summary>
    public class ClientInfrastructureTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every instance its own root, and xUnit creates one instance per
        /// test.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "clienttests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The server part equals Environment.MachineName, which EnumAvailableSqlServers counts as
        /// local, so this instance is listed even when only local servers are asked for.
        /// </summary>
        private readonly string m_Instance = Environment.MachineName + @"\SQLEXPRESS";

        public ClientInfrastructureTests()
        {
            // The folder name uses '$' where the instance name has a backslash;
            // EnumAvailableSqlServers replaces '$' with '\' and so lists this folder as
            // MACHINE\SQLEXPRESS.
            Directory.CreateDirectory(Path.Combine(m_Root, Environment.MachineName + "$SQLEXPRESS"));
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", m_Root);
        }

        public void Dispose()
        {
            // Removes the locator provider set in
            // ApplicationDataContext_PublishesANewConnectionStringAndSelectionChanges, so later
            // tests do not reach its event aggregator.
            ServiceLocator.SetLocatorProvider(null);
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_ROOT", null);
            // The recursive delete removes the instance folder, any attach records and the backup
            // files written by DataFiles.
            Directory.Delete(m_Root, true);
        }

        /// <summary>
        /// Writes a data file and a log file under the root's backup folder and wraps both as
        /// DbFile objects. For example, "WSS_Content" gives backup\WSS_Content.mdf and
        /// backup\WSS_Content_log.ldf, each holding "&lt;data/&gt;".
        /// </summary>
        private List<DbFile> DataFiles(string xiName)
        {
            string dir = Path.Combine(m_Root, "backup");
            Directory.CreateDirectory(dir);
            var files = new[] { Path.Combine(dir, xiName + ".mdf"), Path.Combine(dir, xiName + "_log.ldf") };
            foreach (string file in files)
            {
                File.WriteAllText(file, "<data/>");
            }
            return files.Select(f => new DbFile(f)).ToList();
        }

        /// <summary>
        /// Returns the path of the "&lt;name&gt;.attached" record in the instance folder. The first
        /// test expects it to list the attached files' full paths, one per line, and to be gone
        /// after DetachDb.
        /// </summary>
        private string Record(string xiDatabaseName)
        {
            return Path.Combine(m_Root, Environment.MachineName + "$SQLEXPRESS", xiDatabaseName + ".attached");
        }

        [Fact]
        public void Wizard_AttachesTheChosenFilesReturnsTheirConnectionStringAndDetachesThem()
        {
            // What the files and server steps hand to the model.
            DatabaseWizardModel.CurrentDbFiles = DataFiles("WSS_Content");
            // Uses Windows authentication here; the SQL login case is covered by the next test.
            DatabaseWizardModel.CurrentSqlInstance = new SqlInstance { Name = m_Instance, AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication };

            SmoResult attached = DatabaseWizardModel.AttachDb();
            XAssert.True(attached.Success, attached.Message);
            // Only the prefix is fixed, so the later checks use attached.DatabaseName rather than
            // a literal name.
            XAssert.StartsWith("WSS_Content", attached.DatabaseName);
            XAssert.Equal(DatabaseWizardModel.CurrentDbFiles.Select(f => f.FullPath), File.ReadAllLines(Record(attached.DatabaseName)));

            // What the progress step records after a successful attach.
            DatabaseWizardModel.IsDbAttached = true;
            DatabaseWizardModel.DbName = attached.DatabaseName;
            DatabaseWizardModel.AttachedSqlInstance = DatabaseWizardModel.CurrentSqlInstance;
            // The asserts below show how ConnectionString is built from AttachedSqlInstance and
            // DbName: DataSource is the instance name, InitialCatalog is the database name, and
            // Windows authentication gives integrated security.
            var builder = new SqlConnectionStringBuilder(DatabaseWizardModel.ConnectionString);
            XAssert.Equal(m_Instance, builder.DataSource);
            XAssert.Equal(attached.DatabaseName, builder.InitialCatalog);
            XAssert.True(builder.IntegratedSecurity);

            SmoResult detached = DatabaseWizardModel.DetachDb();
            XAssert.True(detached.Success, detached.Message);
            XAssert.False(File.Exists(Record(attached.DatabaseName)));
        }

        [Fact]
        public void Wizard_ConnectionStringCarriesTheSqlLoginAndIsEmptyWhileNothingIsAttached()
        {
            // The attach state is set directly, without a real attach, because only the connection
            // string is checked.
            DatabaseWizardModel.IsDbAttached = true;
            DatabaseWizardModel.DbName = "Content-1";
            DatabaseWizardModel.AttachedSqlInstance = new SqlInstance
            {
                Name = m_Instance,
                AuthenticationMode = SmoAuthenticationMode.SqlServerAuthentication,
                UserName = "sa",
                Password = "secret"
            };
            var builder = new SqlConnectionStringBuilder(DatabaseWizardModel.ConnectionString);
            XAssert.False(builder.IntegratedSecurity);
            XAssert.Equal("sa", builder.UserID);
            XAssert.Equal("secret", builder.Password);

            // Once IsDbAttached is false, ConnectionString is empty, even though DbName and
            // AttachedSqlInstance still hold values.
            DatabaseWizardModel.IsDbAttached = false;
            XAssert.Equal(string.Empty, DatabaseWizardModel.ConnectionString);
        }

        [Fact]
        public void ServerStep_NextFollowsTheTypedInstanceAndTheLogin()
        {
            ServerConnectionViewModel step = ServerConnectionViewModel.Current;
            // With Windows authentication and a manually entered instance, Next depends only on
            // the typed name: empty disables it, while a name enables both Next and the connection
            // test.
            step.IsWindowsAuthentication = true;
            step.IsManuallyEnteredInstance = true;
            step.SqlInstance = string.Empty;
            XAssert.False(step.IsNextEnabled);

            step.SqlInstance = m_Instance;
            XAssert.True(step.IsNextEnabled);
            XAssert.True(step.IsTestConnectionEnabled);

            // A SQL login needs a user name and a password.
            step.IsWindowsAuthentication = false;
            step.Username = "sa";
            XAssert.False(step.IsNextEnabled);
        }

        [Fact]
        public void ApplicationDataContext_PublishesANewConnectionStringAndSelectionChanges()
        {
            // The locator provider is set before the context is used, so that ServiceLocator can
            // hand this aggregator to ApplicationDataContext.
            var eventAggregator = new EventAggregator();
            ServiceLocator.SetLocatorProvider(() => new Locator(eventAggregator));
            var connectionStrings = new List<string>();
            var selectionCounts = new List<int>();
            // Each subscriber appends every payload in order, so the asserts compare the full
            // sequence of publications.
            eventAggregator.GetEvent<ConnectionStringChangedEvent>().Subscribe(connectionStrings.Add);
            eventAggregator.GetEvent<SourceObjectsChangedEvent>().Subscribe(selectionCounts.Add);
            ApplicationDataContext context = ApplicationDataContext.Instance;

            context.ConnectionString = "Data Source=A;Initial Catalog=B";
            // Setting the same value again publishes nothing, so the expected list holds the
            // string once, followed by the empty string.
            context.ConnectionString = "Data Source=A;Initial Catalog=B";
            context.ConnectionString = string.Empty;
            XAssert.Equal(new[] { "Data Source=A;Initial Catalog=B", string.Empty }, connectionStrings);

            // AddRange of two objects, RemoveAt and Clear each publish the resulting count once,
            // giving 2, then 1, then 0.
            context.SourceObjects.AddRange(new[] { new SharePointObject(), new SharePointObject() });
            context.SourceObjects.RemoveAt(0);
            context.SourceObjects.Clear();
            XAssert.Equal(new[] { 2, 1, 0 }, selectionCounts);
        }

        /// <summary>
        /// The service locator as the bootstrapper sets it up, holding the event aggregator only.
        /// </summary>
        private class Locator : ServiceLocatorImplBase
        {
            private readonly IEventAggregator m_EventAggregator;

            public Locator(IEventAggregator xiEventAggregator)
            {
                m_EventAggregator = xiEventAggregator;
            }

            /// <summary>
            /// Answers only IEventAggregator; any other request throws InvalidOperationException
            /// naming the requested type, so a test fails as soon as the context asks for another
            /// service.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key)
            {
                if (serviceType != typeof(IEventAggregator))
                {
                    throw new InvalidOperationException(serviceType.FullName);
                }
                return m_EventAggregator;
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                // Reuses DoGetInstance, so this returns the single aggregator or throws in the
                // same way.
                return new object[] { DoGetInstance(serviceType, null) };
            }
        }
    }
}
