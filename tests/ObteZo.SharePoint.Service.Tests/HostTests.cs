using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml.Linq;

using ObteZo.SharePoint.Contract.Properties;
using Xunit;

namespace ObteZo.SharePoint.Service.Tests
{
    /// <summary>
    /// The host run in a process of its own: when it aborts its listeners, Mono's dispatcher thread
    /// can throw, and the test runner ends on any such exception.
    /// </summary>
    public class HostTests : IDisposable
    {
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

        /// <summary>
        /// Runs an exe of the test's folder to its end and checks that its output holds the steps in order.
        /// </summary>
        private static string Run(string file, string arguments, out int exitCode, params string[] steps)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), file + " did not end");

                int position = 0;
                foreach (string step in steps)
                {
                    position = output.IndexOf(step, position, StringComparison.Ordinal);
                    Assert.True(position >= 0, step + " missing in order:\n" + output);
                }
                exitCode = process.ExitCode;
                return output;
            }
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
            // The launcher owns the guard mutex, runs the host, waits for its guard event, fetches
            // the WSDL and releases the mutex; it exits with 0 only if all of that happened.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            int exitCode;
            string output = Run("ShellLauncher.exe", "\"" + folder + "\" HostTests." + Guid.NewGuid(), out exitCode,
                "Remote administrator access denied: False", "Signaled.", "characters of WSDL",
                "Parent application released its mutex", "Remote administrator access denied: True",
                "Launcher: host ended.");

            Assert.True(exitCode == 0, output);
            Assert.Null(Metadata());
            Assert.Equal("true", AccessDenied());
        }

        [Fact]
        public void HostWithoutParentStopsWithoutSignalling()
        {
            // Access is denied again before hosting is aborted, so that step is the last one checked.
            string output = Run("ObteZo.SharePoint.Host.exe", "HostTests.NoParent." + Guid.NewGuid(), out _,
                "Remote administrator access denied: False", "Parent application is not running",
                "Remote administrator access denied: True");

            Assert.DoesNotContain("Signaled.", output);
            Assert.Null(Metadata());
            Assert.Equal("true", AccessDenied());
        }
    }
}
