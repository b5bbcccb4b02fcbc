namespace ObteZo.Shell
{
    #region Directives

    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using ObteZo.ClientInfrastructure.Events;
    using ObteZo.ClientInfrastructure.Models;
    using ObteZo.CommonControls;
    using ObteZo.Framework;
    using ObteZo.Framework.Security;
    using Microsoft.Practices.Prism;
    using Microsoft.Win32;
    using SharePoint.Contract;
    using SharePoint.Resources;
    using SplashScreen = ObteZo.CommonControls.SplashScreen;

    #endregion // Directives

    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// A constant for showing window.
        /// </summary>
        private const int SW_RESTORE = 9;

        #region External methods

        /// <summary>
        /// Brings the thread that created the specified window into the foreground
        /// and activates the window. Keyboard input is directed to the window, 
        /// and various visual cues are changed for the user.
        /// </summary>
        /// <param name="hWnd">
        /// Handle to the window that should be activated and brought to the foreground. 
        /// </param>
        /// <returns>
        /// If the window was brought to the foreground, the return value is true.
        /// If the window was not brought to the foreground, the return value is false.
        /// </returns>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shows window.
        /// </summary>
        /// <param name="hWnd">
        /// Window handle.
        /// </param>
        /// <param name="nCmdShow">
        /// A value that determines how a window should be shown.
        /// </param>
        /// <returns>
        /// true for success; otherwise false.
        /// </returns>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Determines whether the specified window is minimized (iconic).
        /// </summary>
        /// <param name="hwnd">
        /// Window handle.
        /// </param>
        /// <returns>
        /// true if the window identified is iconic; otherwise, false.
        /// </returns>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        #endregion // External methods

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="App"/> class.
        /// </summary>
        public App()
        {
            this.SplashScreen = new SplashScreen();
            // Remains Unknown until CheckSharePoint finds an installed version.
            this.SharePointVersion = Version.SharePointUnknown;
        }

        #endregion // Constructors

        /// <summary>
        /// Application Version enumeration.
        /// </summary>
        public enum Version
        {
            #region Enumerators

            /// <summary>
            /// Unknown Microsoft SharePoint version.
            /// </summary>
            SharePointUnknown = 0,

            /// <summary>
            /// Microsoft SharePoint 2007.
            /// </summary>
            SharePoint2007 = 2007,

            /// <summary>
            /// Microsoft SharePoint 2010.
            /// </summary>
            SharePoint2010 = 2010,

            /// <summary>
            /// Microsoft SharePoint 2013.
            /// </summary>
            SharePoint2013 = 2013,

            #endregion // Enumerators
        }

        #region Properties

        /// <summary>
        /// Gets the logger.
        /// </summary>
        public Logger Logger
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the recovery service host.
        /// </summary>
        private Process RecoveryServiseHost
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the splash screen.
        /// </summary>
        private SplashScreen SplashScreen
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the sharepoint version.
        /// </summary>
        public Version SharePointVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the sharepoint version name.
        /// </summary>
        public string SharePointVersionName
        {
            get;
            private set;
        }
        #endregion // Properties

        #region Overridden methods

        #region Startup

        /// <summary>
        /// Raised when the application is started.
        /// </summary>
        /// <param name="e">
        /// <see cref="StartupEventArgs"/> instance containing the event data.
        /// </param>
        protected override void OnStartup(StartupEventArgs xiEventArgs)
        {
            // Checked before any logging or instance guard work, so a non-administrator run ends
            // without touching either.
            if (!Framework.Security.Tools.IsUserAdministrator())
            {
                MessageBox.Show(MessageResource.PermissionRequired, MessageResource.UnableInitializeApplicationCaption, MessageBoxButton.OK);

                // Exit application.
                this.Shutdown();

                return;
            }

            Singleton<Logger>.Instance.LogTrace(
                string.Format("***** GRT Entry Point {0} *****", Process.GetCurrentProcess().Id));

            if (Singleton<InstanceGuard>.Instance.WasCreated)
            {
                // Only the instance that created the guard calls the base startup and shows the
                // splash. A later instance goes straight to activating the running one.
                base.OnStartup(xiEventArgs);

                // Show splash screen.
                SplashScreen.Show();

                // Short-circuit order matters. StartService picks its folder from the version that
                // CheckSharePoint sets, and Start runs only once the host has been launched.
                if (!this.CheckSharePoint() || !this.StartService() || !this.Start())
                {
                    // Give user sometime to read the above error messages.
                    Thread.Sleep(TimeSpan.FromSeconds(3));

                    this.Cease();
                    this.Shutdown();
                }

                // Reached on both success and failure. Error paths have already hidden the splash
                // without fading.
                this.HideSplashScreen(true);

                return;
            }

            Singleton<Logger>.Instance.LogTrace(Singleton<StringManager>.Instance.GetString("InstanceAlreadyExistText"));

            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            if (processes.Length > 1)
            {
                // Switch to another application instance.
                int index = 0;
                // With more than one match, at most one entry is this process. Skipping it when
                // first leaves index pointing at another instance.
                if (processes[index].Id == currentProcess.Id)
                {
                    index++;
                } 

                IntPtr window = processes[index].MainWindowHandle;
                // A zero handle means the other process has no main window to activate, so the
                // user gets a message instead.
                if (window != IntPtr.Zero)
                {
                    // Restore window if minimized.
                    if (IsIconic(window))
                    {
                        ShowWindowAsync(window, SW_RESTORE);
                    }

                    SetForegroundWindow(window);
                }
                else
                {
                    MessageBox.Show(
                        MessageResource.UnableInitializeApplicationText, 
                        MessageResource.UnableInitializeApplicationCaption, 
                        MessageBoxButton.OK);
                }
            }

            // Also runs for a second instance. Its host is null and it holds no connection string,
            // so Cease mostly just releases the guard.
            this.Cease();
            this.Shutdown();
        }

        #endregion // Startup

        /// <summary>
        /// Called when a <see cref="Application"/> is exiting.
        /// </summary>
        /// <param name="e">
        /// An <see cref="ExitEventArgs"/> containing the event data.
        /// </param>
        protected override void OnExit(ExitEventArgs e)
        {
            Singleton<Logger>.Instance.LogTrace("Exiting GRT ...");

            // Cease can run more than once, for example after the failure path in OnStartup or the
            // SessionEnding handler. A repeat call finds the connection string already cleared and
            // skips an exited host.
            this.Cease();

            base.OnExit(e);

            Singleton<Logger>.Instance.LogTrace(
                string.Format("***** GRT Exit Point {0} *****", Process.GetCurrentProcess().Id));
        }

        #endregion // Overridden methods

        #region Private methods

        /// <summary>
        /// Cease operation must free managed and unmanaged resources.
        /// </summary>
        private void Cease()
        {
            // The steps share one try block. A throw in any step skips every later one, so a
            // failed detach leaves the host running.
            try
            {
                Singleton<InstanceGuard>.Instance.Cancel();
                Singleton<InstanceGuard>.Instance.Dispose();

                // Uninitialize SMO.
                Singleton<Smo>.Instance.Uninitialize();

                this.NotifyOnExit();

                this.DetachDatabase();

                this.StopService();
            }
            catch (Exception e)
            {
                Singleton<Logger>.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Notifies the on exit.
        /// </summary>
        private void NotifyOnExit()
        {
            // All exceptions are swallowed so that a failing subscriber cannot stop the database
            // detach and host shutdown that follow.
            try
            {
                var eventAggregator = ApplicationDataContext.Instance.EventAggregator;
                if (eventAggregator != null)
                {
                    eventAggregator.GetEvent<ApplicationExitEvent>().Publish(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Detects the Microsoft SharePoint version.
        /// </summary>
        /// <returns>
        /// true if installed; otherwise false.
        /// </returns>
        private bool CheckSharePoint()
        {
            // We return bool instead of throwing exception since this is an app entry point invoked via App.OnStartup() method.
            // It is better to gracefully shutdown the application (showing dialog to user on the way), for example when multiple
            // application instances are detected.
            bool result = false;

            try
            {
                UpdateSplashScreen("Checking Microsoft SharePoint version ...");

                string[] versions =
                    new[]
                        {
                            //// MOSS 2007. Available at: HKLM/Software/Microsoft/Shared Tools/Web Server Extensions/12.0
                            "12.0",

                            //// Microsoft SharePoint Foundation 2010. Available at: HKLM/Software/Microsoft/Shared Tools/Web Server Extensions/14.0
                            "14.0",

                            // Available at: HKLM/Software/Microsoft/Shared Tools/Web Server Extensions/15.0
                            "15.0",

                            // Available at: HKLM/Software/Microsoft/Shared Tools/Web Server Extensions/16.0
                            "16.0",
                        };

                // Scans from the newest key down and stops at the first one marked installed. On a
                // machine with both 14.0 and 15.0, 15.0 wins.
                for (int position = versions.Length - 1; position >= 0; position--)
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\" + versions[position], false))
                    {
                        if (registryKey != null)
                        {
                            // A missing "SharePoint" value gives null and counts as not installed. A
                            // value that is not a string makes the cast throw, which the catch treats
                            // as a detection failure.
                            string value = "Installed".Equals((string)registryKey.GetValue("SharePoint")) ? "Installed" : "Not Installed";
                            if (value == "Installed")
                            {
                                string version = (string)registryKey.GetValue("Version");
                                // A missing or empty Version value gives the name "Unknown". The enum
                                // is still chosen from the key position.
                                SharePointVersionName = string.IsNullOrEmpty(version) ? "Unknown" : version;

                                Singleton<Logger>.Instance.LogTrace("Microsoft SharePoint version detected: {0}", SharePointVersionName);
                                this.UpdateSplashScreen(string.Format("Microsoft SharePoint version detected: {0}", SharePointVersionName), true);

                                // The position indexes the versions array, so this switch must change
                                // whenever that array does. Both 15.0 and 16.0 map to SharePoint2013,
                                // and an unmatched position throws.
                                switch (position)
                                {
                                    case 0:
                                        SharePointVersion = Version.SharePoint2007;
                                        // The version is set before throwing, so it stays
                                        // SharePoint2007 after the catch reports the failure and the
                                        // method returns false.
                                        throw new InvalidOperationException("Unsupported Microsoft SharePoint version");

                                    case 1:
                                        SharePointVersion = Version.SharePoint2010;
                                        result = true;
                                        break;

                                    case 2:
                                    case 3:
                                        SharePointVersion = Version.SharePoint2013;
                                        result = true;
                                        break;

                                    default:
                                        throw new InvalidOperationException();
                                }

                                break;
                            }
                        }
                    }
                }

                // When no key reports installed, result stays false and no message box is shown.
                // OnStartup then pauses three seconds and shuts down.
                this.UpdateSplashScreen(result ? "Identified Microsoft SharePoint version." : string.Empty);
            }
            catch (Exception e)
            {
                string message = string.Format(
                    MessageResource.UnableInitializeApplicationText_1, "Unable to detect Microsoft SharePoint.");

                Singleton<Logger>.Instance.LogException(e, message);

                this.HideSplashScreen(false);

                MessageBox.Show(
                    message,
                    MessageResource.RecoveryServiceUnableToStartCaption,
                    MessageBoxButton.OK);
            }

            return result;
        }

        /// <summary>
        /// Starts recovery service host.
        /// </summary>
        private bool StartService()
        {
            Singleton<Logger>.Instance.LogTrace("Starting Recovery Service ...");

            this.UpdateSplashScreen("Starting Recovery Service ...");

            // We return bool instead of throwing exception since this is an app entry point invoked via App.OnStartup() method.
            // It is better to gracefully shutdown the application (showing dialog to user on the way), for example when service does not start
            // we should show dialog to user and gracefully turn the application down.
            bool result;

            string exeLocation = Assembly.GetExecutingAssembly().Location;

            // The setting begins with a path separator, so plain concatenation is used.
            // Path.Combine would treat it as rooted and drop the exe folder. For example, "C:\App"
            // + "\host\" gives "C:\App\host\", and the version folder then makes
            // "C:\App\host\2013".
            string recoveryServiceFileDirectory =
                Path.GetDirectoryName(exeLocation) + ObteZo.Shell.Properties.Settings.Default.RecoveryServiceHostFolder;

            switch (this.SharePointVersion)
            {
                case Version.SharePoint2007:
                    Assert.Condition(false, MessageResource.RecoveryServiceUnableToStartText);

                    break;

                case Version.SharePoint2010:
                    recoveryServiceFileDirectory = Path.Combine(recoveryServiceFileDirectory, "2010");
                    break;

                case Version.SharePoint2013:
                    recoveryServiceFileDirectory = Path.Combine(recoveryServiceFileDirectory, "2013");
                    break;
            }

            // An unknown version matches no case, so the host path would stay at the host folder
            // root. In practice this method is reached only after CheckSharePoint returned true,
            // which means 2010 or 2013.
            string recoveryServiceFileLocation = Path.Combine(recoveryServiceFileDirectory, ObteZo.SharePoint.Contract.Properties.Settings.Default.HostName);

            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                // The host receives the instance guard's name as its only argument.
                processStartInfo.Arguments = Singleton<InstanceGuard>.Instance.Name;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.FileName = recoveryServiceFileLocation;
                processStartInfo.UseShellExecute = false;

                RecoveryServiseHost = new Process();
                RecoveryServiseHost.StartInfo = processStartInfo;

                result = this.RecoveryServiseHost.Start();
                Assert.Condition(result, MessageResource.RecoveryServiceUnableToStartText);

                // Polls up to 10 times at 2 seconds each, about 20 seconds in all, for the host to
                // create the named event.
                for (int i = 0; i < 10; i++)
                {
                    // Wait upto 20 seconds for the service to start.
                    Thread.Sleep((int)TimeSpan.FromSeconds(2).TotalMilliseconds);

                    bool createdNew;

                    // The handle is closed after each poll, whichever process made the event.
                    using (var mutex = new System.Threading.EventWaitHandle(
                        false, 
                        EventResetMode.ManualReset, 
                        @"GRT.RECOVERYSERVICE.GUARD.EF97BE11-DAA1-4BE4-BC6C-99DB5DD2FC29",
                        out createdNew))
                    {
                        // If createdNew is false, another process already created the event. This
                        // process then waits up to one minute for it to be signaled.
                        if (!createdNew)
                        {
                            try
                            {
                                Mouse.OverrideCursor = Cursors.Wait;

                                // Wait for one minute.
                                if (!mutex.WaitOne((int)TimeSpan.FromMinutes(1).TotalMilliseconds))
                                {
                                    result = false;
                                    Singleton<Logger>.Instance.LogError(MessageResource.UnableInitializeApplicationText);

                                    this.HideSplashScreen(false);

                                    MessageBox.Show(
                                        MessageResource.UnableInitializeApplicationText,
                                        MessageResource.UnableInitializeApplicationCaption,
                                        MessageBoxButton.OK);
                                }

                                // The attempt count is zero-based, so a signal found on the first poll
                                // logs 0. This line and the break run whether or not the wait timed
                                // out.
                                Singleton<Logger>.Instance.LogTrace(
                                    "Signaled after {0} attempts.",
                                    i);

                                break;
                            }
                            catch (AbandonedMutexException e)
                            {
                                // The two catches below do not break out of the loop. They leave
                                // result false and the loop polls again.
                                result = false;
                                Singleton<Logger>.Instance.LogException(
                                    e, MessageResource.RecoveryServiceUnableToStartText);
                            }
                            catch (ObjectDisposedException e)
                            {
                                result = false;
                                Singleton<Logger>.Instance.LogException(
                                    e, MessageResource.RecoveryServiceUnableToStartText);
                            }
                            finally
                            {
                                // Runs on every path out of the wait, so the wait cursor set above
                                // never stays on screen.
                                Mouse.OverrideCursor = null;
                            }
                        }
                    }
                }

                Singleton<Logger>.Instance.LogTrace("Started Recovery Service.");
            }
            catch (Exception e)
            {
                result = false;
                string message = string.Format(
                    MessageResource.RecoveryServiceUnableToStartText, recoveryServiceFileLocation);

                Singleton<Logger>.Instance.LogException(e, message);

                this.HideSplashScreen(false);

                MessageBox.Show(
                    message,
                    MessageResource.RecoveryServiceUnableToStartCaption,
                    MessageBoxButton.OK);
            }

            return result;
        }

        /// <summary>
        /// Start GRT operation.
        /// </summary>
        /// <returns>
        /// true is started otherwise false.
        /// </returns>
        private bool Start()
        {
            bool result = false;

            try
            {
                this.UpdateSplashScreen("Starting application ...");

                // Wire in event handlers here as opposed to in InitializeComponents, since InitializeComponents method appears to get overwritten. 
                this.SessionEnding += 
                    (object xiSender, SessionEndingCancelEventArgs xiEventArgs) =>
                        {
                            this.Cease();
                            this.Shutdown();
                        };

                AppDomain.CurrentDomain.UnhandledException += 
                    (object xiSender, UnhandledExceptionEventArgs xiExEventArgs) =>
                        {
                            Singleton<Logger>.Instance.LogException(xiExEventArgs.ExceptionObject as Exception, MessageResource.UnhandledExceptionText);

                            this.HideSplashScreen(false);

                            MessageBox.Show(
                                MessageResource.UnhandledExceptionText,
                                MessageResource.UnhandledExceptionCaption,
                                MessageBoxButton.OK);

                            // Environment.Exit does not run OnExit, so cleanup must happen here
                            // first.
                            this.Cease();

                            // Exit application.
                            Environment.Exit(1);
                        };

                // Startup GRT.
                new ObteZoClientBootstrapper().Run();

                // Shut down when the main window is closed.
                this.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // Initialize SMO.
                Singleton<Smo>.Instance.Initialize();

                Singleton<Logger>.Instance.LogTrace("GRT is running ...");

                result = true;
            }
            catch (Exception xiException)
            {
                Singleton<Logger>.Instance.LogException(xiException, MessageResource.UnableInitializeApplicationText);

                this.HideSplashScreen(false);

                MessageBox.Show(
                    MessageResource.UnableInitializeApplicationText,
                    MessageResource.UnableInitializeApplicationCaption,
                    MessageBoxButton.OK);
            }

            return result;
        }

        /// <summary>
        /// Stops windows service.
        /// </summary>
        private void StopService()
        {
            if (this.RecoveryServiseHost != null && !this.RecoveryServiseHost.HasExited)
            {
                Singleton<Logger>.Instance.LogTrace("Stopping Recovery Service ...");

                // The host gets a fixed 10 seconds plus up to 10 more, 20 seconds in all, to exit
                // on its own before it is killed.
                Thread.Sleep(TimeSpan.FromSeconds(10));

                if (!this.RecoveryServiseHost.WaitForExit((int)TimeSpan.FromSeconds(10).TotalMilliseconds))
                {
                    this.RecoveryServiseHost.Kill();
                    // Waits without a timeout so the method returns only after the killed process
                    // has ended.
                    this.RecoveryServiseHost.WaitForExit();
                }

                Singleton<Logger>.Instance.LogTrace("Stopped Recovery Service.");
            }
        }

        /// <summary>
        /// Detaches database.
        /// </summary>
        private void DetachDatabase()
        {
            lock (ApplicationDataContext.Instance.SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(ApplicationDataContext.Instance.ConnectionString))
                {
                    return;
                }

                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(ApplicationDataContext.Instance.ConnectionString);

                // Make sure no one tries to use Database property.
                ApplicationDataContext.Instance.ConnectionString = string.Empty;

                Smo.DetachDatabase(
                    sqlConnectionStringBuilder.DataSource,
                    sqlConnectionStringBuilder.IntegratedSecurity ? SmoAuthenticationMode.WindowsAuthentication : SmoAuthenticationMode.SqlServerAuthentication,
                    sqlConnectionStringBuilder.UserID,
                    sqlConnectionStringBuilder.Password,
                    sqlConnectionStringBuilder.InitialCatalog);
            }
        }

        #endregion // Private methods

        #region Splash screen related

        /// <summary>
        /// Updates the splash screen.
        /// </summary>
        /// <param name="xiMessage">
        /// The message to be displayed.
        /// </param>
        /// <param name="xiVersion">
        /// Replaces version displayed.
        /// </param>
        private void UpdateSplashScreen(string xiMessage, bool xiVersion = false)
        {
            MessageDispatcher.Instance.Dispatch(xiMessage, xiVersion);

            // Gives other threads a chance to run between splash messages.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Hides the splash screen.
        /// </summary>
        /// <param name="xiFade">
        /// Fades out the splash screen else just hides it (Default).
        /// </param>
        private void HideSplashScreen(bool xiFade)
        {
            // Error paths pass false so the splash is gone at once, before any message box
            // appears.
            if (xiFade)
            {
                this.SplashScreen.FadeOut = true;
            }
            else
            {
                ((Window)this.SplashScreen).Hide();
            }
        }
        #endregion // Splash screen related
    }
}
