using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

using ObteZo.SharePoint.Contract.Properties;
using Xunit;

namespace ObteZo.SharePoint.Service.Tests
{
    /// <summary>
    /// The host's entry point run as the shell starts it, in this process (Mono shares no named
    /// mutex or event between processes).
    /// </summary>
    public class HostTests : IDisposable
    {
        private const string kGuardEventName = "GRT.RECOVERYSERVICE.GUARD.EF97BE11-DAA1-4BE4-BC6C-99DB5DD2FC29";

        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "HostTests." + Guid.NewGuid().ToString("N"));
        private readonly string m_Farm;
        private readonly string m_OldFarm = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_FARM");

        public HostTests()
        {
            Directory.CreateDirectory(m_Folder);
            m_Farm = Path.Combine(m_Folder, "farm.xml");
            File.WriteAllText(m_Farm, "<Farm remoteAdministratorAccessDenied=\"true\" />");
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_FARM", m_Farm);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_FARM", m_OldFarm);
            Directory.Delete(m_Folder, true);
        }

        private static Thread StartHost(string guardName)
        {
            MethodInfo main = Assembly.Load("ObteZo.SharePoint.Host").EntryPoint;
            var thread = new Thread(() => main.Invoke(null, new object[] { new[] { guardName } }));
            thread.Start();
            return thread;
        }

        private string AccessDenied()
        {
            return XDocument.Load(m_Farm).Root.Attribute("remoteAdministratorAccessDenied").Value;
        }

        private static string Metadata()
        {
            try
            {
                using (var client = new WebClient())
                    return client.DownloadString(Settings.Default.AddressMef);
            }
            catch (WebException)
            {
                return null;
            }
        }

        [Fact]
        public void HostServesUntilParentReleasesItsMutex()
        {
            string guardName = "HostTests." + Guid.NewGuid();
            using (var parent = new Mutex(true, guardName))
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, kGuardEventName))
            {
                ready.Reset();
                Thread host = StartHost(guardName);

                Assert.True(ready.WaitOne(TimeSpan.FromSeconds(30)), "guard event not signalled");
                string wsdl = Metadata();
                Assert.NotNull(wsdl);
                Assert.Contains("IContentDatabaseBrowser", wsdl);
                Assert.Contains("ISharePointBrowser", wsdl);
                Assert.Contains("ISharePointRecovery", wsdl);
                Assert.Equal("false", AccessDenied());

                parent.ReleaseMutex();
                Assert.True(host.Join(TimeSpan.FromSeconds(30)), "host did not stop");
                Assert.Null(Metadata());
                Assert.Equal("true", AccessDenied());
            }
        }

        [Fact]
        public void HostWithoutParentStopsWithoutSignalling()
        {
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, kGuardEventName))
            {
                ready.Reset();
                Thread host = StartHost("HostTests.NoParent." + Guid.NewGuid());

                Assert.True(host.Join(TimeSpan.FromSeconds(30)), "host did not stop");
                Assert.False(ready.WaitOne(0));
                Assert.Null(Metadata());
                Assert.Equal("true", AccessDenied());
            }
        }
    }
}
