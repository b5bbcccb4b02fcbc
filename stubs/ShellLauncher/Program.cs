// Stand-in for the shell's part in starting the recovery service host (not the shell): Mono shares
// no named mutex or event between processes, so the host runs in this process, in its own domain.
using System;
using System.IO;
using System.Net;
using System.Threading;

using ObteZo.SharePoint.Contract.Properties;

namespace ObteZo.ShellLauncher
{
    static class Program
    {
        // The shell passes its instance guard's name (InstanceGuard.Name) as the host's only argument.
        private const string kInstanceGuardName = "Global\\GRT.INSTANCE.GUARD.EF97CE16-DCA1-4BE4-BC6C-99DB5DD2FC29";

        // The named event the host signals once it serves.
        private const string kRecoveryServiceGuardName = "GRT.RECOVERYSERVICE.GUARD.EF97BE11-DAA1-4BE4-BC6C-99DB5DD2FC29";

        /// <summary>
        /// ShellLauncher.exe &lt;host folder&gt; [guard mutex name]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ShellLauncher.exe <host folder> [guard mutex name]");
                return 2;
            }

            string hostFolder = Path.GetFullPath(args[0]);
            string hostFile = Path.Combine(hostFolder, Settings.Default.HostName);
            string guardName = (args.Length > 1) ? args[1] : kInstanceGuardName;

            Mutex guard = new Mutex(true, guardName);
            EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, kRecoveryServiceGuardName);
            Console.WriteLine("Launcher: owns mutex {0}, starting {1}", guardName, hostFile);

            // The host's own folder and configuration file, as when it runs as a process of its own.
            AppDomain hostDomain = AppDomain.CreateDomain("RecoveryServiceHost", null, new AppDomainSetup
            {
                ApplicationBase = hostFolder,
                ConfigurationFile = hostFile + ".config"
            });

            Thread host = new Thread(() =>
            {
                try
                {
                    hostDomain.ExecuteAssembly(hostFile, new[] { guardName });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Launcher: host failed: {0}", ex);
                }
            });
            host.Start();

            // Like the shell, waits up to one minute for the host to signal readiness.
            bool signalled = false;
            for (int i = 0; (i < 60) && !signalled && host.IsAlive; i++)
            {
                signalled = ready.WaitOne(1000);
            }
            signalled = signalled || ready.WaitOne(0);
            Console.WriteLine("Launcher: host signalled readiness: {0}", signalled);

            bool served = false;
            if (signalled)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        string page = client.DownloadString(Settings.Default.AddressMef);
                        served = page.Contains("wsdl:definitions");
                        Console.WriteLine("Launcher: GET {0} -> {1} characters of WSDL", Settings.Default.AddressMef, page.Length);
                    }
                }
                catch (WebException ex)
                {
                    Console.WriteLine("Launcher: GET {0} failed: {1}", Settings.Default.AddressMef, ex.Message);
                }
            }

            Console.WriteLine("Launcher: releasing mutex, waiting for the host to end ...");
            guard.ReleaseMutex();
            host.Join();
            ready.Close();
            Console.WriteLine("Launcher: host ended.");

            return (signalled && served) ? 0 : 1;
        }
    }
}
