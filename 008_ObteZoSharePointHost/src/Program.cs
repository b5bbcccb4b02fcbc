/*
 * Runs a companion process that hosts the recovery WCF service for as long as a parent process
 * keeps holding a named mutex. Main logs the environment and local addresses, starts hosting,
 * opens the parent's mutex by the name in args[0], signals a named event to announce readiness,
 * then blocks until it can acquire that mutex. StartWcfHosting and StopWcfHosting share the static
 * ServiceHost and CancellationToken, and a start failure sets the token so Main skips the wait.
 * SharePoint remote administrator access is allowed while hosting starts and denied again on every
 * stop.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;

using ObteZo.Framework;
using ObteZo.SharePoint.Contract.ServiceContracts;
using ObteZo.SharePoint.Service;

namespace ObteZo.SharePoint.Host
{
    class Program
    {
        /// <summary>
        /// Name of a machine-wide event that Main sets once hosting has started and the parent's
        /// mutex is open; being named, it can be opened by other processes on the machine.
        /// </summary>
        private const string kRecoveryServiceGuardName = "GRT.RECOVERYSERVICE.GUARD.EF97BE11-DAA1-4BE4-BC6C-99DB5DD2FC29";

        #region Entry point

        static void Main(string[] args)
        {
            Singleton<Logger>.Instance.LogTrace(string.Format(@"***** Recovery Service Entry Point {0} *****", Process.GetCurrentProcess().Id));

            // args[0] must name a mutex the parent process has already created; without it the
            // process exits before creating the guard event or hosting anything.
            if ((args == null) || (args.Length == 0) || string.IsNullOrEmpty(args[0]))
            {
                Singleton<Logger>.Instance.LogTrace(@"Invalid passed arguments, instance guard name expected, exiting ...");
                return;
            }

            // Starts unsignaled and, being manual reset, stays signaled after Set until every
            // handle to it is closed, so any later waiter also sees the ready state.
            EventWaitHandle xlGuard = new EventWaitHandle(false, EventResetMode.ManualReset, kRecoveryServiceGuardName);

            try
            {
                DumpInformation();

                // A DNS failure here throws into the outer catch, so hosting is never started and
                // the code after it, including StopWcfHosting, is skipped.
                EnumerateHomes();

                // On any start failure this has already stopped hosting and set CancellationToken;
                // if runtime shutdown had begun it returns with no host and the token still false.
                StartWcfHosting();

                Mutex xlInstanceMutex = null;
                try
                {
                    // Opening by name throws when no mutex of that name exists, which means the
                    // parent is gone; every exception is treated that way and leads straight to
                    // StopWcfHosting.
                    xlInstanceMutex = Mutex.OpenExisting(args[0]);
                }
                catch (Exception)
                {
                    xlInstanceMutex = null;
                    Singleton<Logger>.Instance.LogTrace(@"Parent application is not running, exiting ...");
                }

                // The wait happens only with a live parent mutex and only when the start did not
                // set CancellationToken; otherwise hosting is stopped at once.
                if ((xlInstanceMutex != null) && (false == CancellationToken))
                {
                    // Signals readiness only after StartWcfHosting has returned and the parent's
                    // mutex handle is open.
                    xlGuard.Set();
                    Singleton<Logger>.Instance.LogTrace(@"Signaled.");

                    // Both a plain and an abandoned wait make this process the mutex's owner.
                    bool xlOwned = false;
                    // WaitOne with no timeout blocks until this process gets the mutex, which
                    // happens once the parent releases it or exits while holding it; the flag is
                    // checked only before each wait.
                    while (false == CancellationToken)
                    {
                        try
                        {
                            if (true == xlInstanceMutex.WaitOne())
                            {
                                xlOwned = true;
                                break;
                            }
                        }
                        catch (AbandonedMutexException)
                        {
                            xlOwned = true;
                            break;
                        }
                        catch (ObjectDisposedException xlDisposedException)
                        {
                            // A disposed handle ends the wait without ownership, so the mutex is
                            // closed below but not released.
                            Singleton<Logger>.Instance.LogException(xlDisposedException);
                            break;
                        }
                    }

                    Singleton<Logger>.Instance.LogTrace(@"Parent application released its mutex or ended, exiting ...");
                    if (xlOwned)
                    {
                        // ReleaseMutex is only valid on the owning thread, hence the xlOwned
                        // check; releasing at once leaves the mutex free for other processes.
                        xlInstanceMutex.ReleaseMutex();
                    }
                    xlInstanceMutex.Close();
                }

                // On a failed start this is a second stop; ServiceHost is normally already null
                // from the first, so only the SharePoint access flag is written again.
                StopWcfHosting();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the finally block always closes the
                // guard and logs the exit point.
                Singleton<Logger>.Instance.LogException(ex);
            }
            finally
            {
                // Once the last handle closes, the named event no longer exists for processes that
                // open it later.
                xlGuard.Close();

                Singleton<Logger>.Instance.LogTrace(string.Format(@"***** Recovery Service Exit Point {0} *****", Process.GetCurrentProcess().Id));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set by StartWcfHosting and cleared by Close; StopWcfHosting and Close skip the host work
        /// while it is null.
        /// </summary>
        private static ServiceHost ServiceHost { set; get; }

        /// <summary>
        /// A plain flag, not a System.Threading.CancellationToken; StartWcfHosting sets it on any
        /// start failure and Main reads it to skip the mutex wait.
        /// </summary>
        private static bool CancellationToken { set; get; }

        #endregion

        #region WCF

        /// <summary>
        /// Allows remote administrator access, builds the host, logs its endpoints, attaches
        /// logging handlers and opens it; the handlers are attached before Open so the Opening and
        /// Opened events are logged. Every exception is logged, sets CancellationToken and runs
        /// StopWcfHosting instead of reaching Main.
        /// </summary>
        private static void StartWcfHosting()
        {
            Singleton<Logger>.Instance.LogTrace(@"Starting Recovery Service ...");

            Singleton<Logger>.Instance.LogTrace(@"Starting WCF hosting ...");

            // During runtime shutdown nothing is started and CancellationToken stays false.
            if (Environment.HasShutdownStarted)
            {
                return;
            }

            try
            {
                // Done before the host exists; StopWcfHosting reverses it with true, on the
                // failure path as well.
                SharePointAccesConfigurator.SetRemoteAdministratorAccessDenied(false);

                ServiceHost = ServiceHostConfiguration.CreateRecoveryServiceHost(
                        typeof(IContentDatabaseBrowser),
                        typeof(ISharePointBrowser),
                        typeof(ISharePointRecovery)
                        );

                // A null host is turned into an exception so the shared catch path below cleans
                // up.
                if (ServiceHost == null)
                {
                    throw new InvalidOperationException("Starting WCF hosting failed.");
                }

                DumpWcfInformation();

                AttachListeners();

                Open();

                try
                {
                    DumpIdentityInformation();
                }
                catch (NotImplementedException ex)
                {
                    // Mono implements no owner, user or impersonation level of an identity; that
                    // stops the dump, not the hosting.
                    Singleton<Logger>.Instance.LogWarning(@"Identity: {0}", ex.Message);
                }

                Singleton<Logger>.Instance.LogTrace(@"Recovery Service started.");
            }
            catch (TimeoutException ex)
            {
                // Timeout and communication failures, as Open can throw, get the same handling as
                // any other exception.
                Singleton<Logger>.Instance.LogException(ex);
                CancellationToken = true;
                StopWcfHosting();
            }
            catch (CommunicationException ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
                CancellationToken = true;
                StopWcfHosting();
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.LogException(ex);
                CancellationToken = true;
                StopWcfHosting();
            }
        }

        /// <summary>
        /// Denies remote administrator access first, then tears down the host if there is one;
        /// exceptions from Close and DetachListeners are logged and not rethrown. With no host only
        /// the access flag is written.
        /// </summary>
        private static void StopWcfHosting()
        {
            Singleton<Logger>.Instance.LogTrace(@"Stopping Recovery Service ...");

            // Runs even when no host was created, so the flag ends up denied on every stop path.
            SharePointAccesConfigurator.SetRemoteAdministratorAccessDenied(true);

            Singleton<Logger>.Instance.LogTrace(@"Stopping WCF hosting ...");

            if (ServiceHost != null)
            {
                try
                {
                    // Close sets ServiceHost to null, so a later stop skips this block.
                    Close();
                    DetachListeners();
                }
                catch (TimeoutException ex)
                {
                    Singleton<Logger>.Instance.LogException(ex);
                }
                catch (CommunicationObjectFaultedException ex)
                {
                    Singleton<Logger>.Instance.LogException(ex);
                }
                catch (Exception ex)
                {
                    Singleton<Logger>.Instance.LogException(ex);
                }
            }

            Singleton<Logger>.Instance.LogTrace(@"Stopped WCF hosting.");

            Singleton<Logger>.Instance.LogTrace(@"Recovery Service stopped.");
        }

        /// <summary>
        /// Each handler only logs a transition of the host's communication state;
        /// UnknownMessageReceived logs messages that match no operation of the hosted contracts.
        /// </summary>
        private static void AttachListeners()
        {
            Singleton<Logger>.Instance.LogTrace(@"Attaching event listeners ...");

            ServiceHost.Opening += delegate(object xiSender, EventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(@"Opening event ...");
            };

            ServiceHost.Opened += delegate(object xiSender, EventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(@"Open event.");
            };

            ServiceHost.Closing += delegate(object xiSender, EventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(@"Closing event.");
            };

            ServiceHost.Closed += delegate(object xiSender, EventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(@"Closed event.");
            };

            ServiceHost.Faulted += delegate(object xiSender, EventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(@"Faulted event.");
            };

            ServiceHost.UnknownMessageReceived += delegate(object xiSender, UnknownMessageReceivedEventArgs xiEventArgs)
            {
                Singleton<Logger>.Instance.LogTrace(string.Format(@"UnknownMessageReceived event: {0}.", xiEventArgs.Message));
            };

            Singleton<Logger>.Instance.LogTrace(@"Attached event listeners.");
        }

        private static void DetachListeners()
        {
            Singleton<Logger>.Instance.LogTrace(@"Detaching event listeners ...");

            Singleton<Logger>.Instance.LogTrace(@"Detached event listeners.");
        }

        private static void Open()
        {
            Singleton<Logger>.Instance.LogTrace(@"Openning WCF host ...");

            // Throws on failure, for example TimeoutException or CommunicationException, which
            // StartWcfHosting's catch blocks handle.
            ServiceHost.Open();

            Singleton<Logger>.Instance.LogTrace(@"Open WCF host.");

            Singleton<Logger>.Instance.LogTrace(@"Started WCF hosting.");
        }

        /// <summary>
        /// Tears the host down with Abort, not a graceful Close, in every state except Closed; if
        /// that Abort throws, it is logged and Abort is tried once more. ServiceHost is set to null
        /// once the aborts return.
        /// </summary>
        private static void Close()
        {
            Singleton<Logger>.Instance.LogTrace(@"Closing WCF host ...");

            if (ServiceHost != null)
            {
                if (ServiceHost.State == CommunicationState.Faulted)
                {
                    // A faulted communication object can only be aborted; calling Close on it
                    // would throw.
                    ServiceHost.Abort();
                }
                else
                {
                    try
                    {
                        // A Closed host needs nothing more; any other state, such as Created or
                        // Opened, is aborted.
                        if (ServiceHost.State != CommunicationState.Closed)
                        {
                            Singleton<Logger>.Instance.LogTrace(@"Aborting WCF host ...");

                            ServiceHost.Abort();

                            Singleton<Logger>.Instance.LogTrace(@"Aborted WCF host.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Singleton<Logger>.Instance.LogException(ex);

                        Singleton<Logger>.Instance.LogTrace(@"Aborting WCF host ...");

                        ServiceHost.Abort();

                        Singleton<Logger>.Instance.LogTrace(@"Aborted WCF host.");
                    }
                }

                ServiceHost = null;
            }

            Singleton<Logger>.Instance.LogTrace(@"Closed WCF host.");
        }

        #endregion

        #region Info

        private static void DumpInformation()
        {
            Singleton<Logger>.Instance.LogTrace(@"Environment:");
            Singleton<Logger>.Instance.LogTrace(@"    Running as a service: " + false);
            Singleton<Logger>.Instance.LogTrace(@"    Command line:         " + Environment.CommandLine);
            Singleton<Logger>.Instance.LogTrace(@"    Current directory:    " + Environment.CurrentDirectory);
            Singleton<Logger>.Instance.LogTrace(@"    System directory:     " + Environment.SystemDirectory);
            Singleton<Logger>.Instance.LogTrace(@"    User domain name:     " + Environment.UserDomainName);
            Singleton<Logger>.Instance.LogTrace(@"    User name:            " + Environment.UserName);
            Singleton<Logger>.Instance.LogTrace(@"    Machine name:         " + Environment.MachineName);
            Singleton<Logger>.Instance.LogTrace(@"    OS version:           " + Environment.OSVersion);
        }

        private static void EnumerateHomes()
        {
            // Resolves the local host name and logs every address it maps to; a resolution failure
            // propagates to Main.
            IPHostEntry xHostEntry = Dns.GetHostEntry(Dns.GetHostName());

            Singleton<Logger>.Instance.LogTrace(@"The following homes exist on this machine:");

            foreach (IPAddress xiPAddress in xHostEntry.AddressList)
            {
                Singleton<Logger>.Instance.LogTrace(string.Format(@"    {0}", xiPAddress));
            }
        }

        /// <summary>
        /// Needs ServiceHost set, and the last line needs the ServiceMetadataBehavior that
        /// CreateRecoveryServiceHost adds, since Find returns null when none is present.
        /// </summary>
        private static void DumpWcfInformation()
        {
            Singleton<Logger>.Instance.LogTrace(@"WCF:");

            foreach (var xiServiceEndpoint in ServiceHost.Description.Endpoints)
            {
                Singleton<Logger>.Instance.LogTrace(@"    Endpoint details:");
                Singleton<Logger>.Instance.LogTrace(@"        Name:             " + xiServiceEndpoint.Name);
                Singleton<Logger>.Instance.LogTrace(@"        Logical address:  " + xiServiceEndpoint.Address);
                Singleton<Logger>.Instance.LogTrace(@"        Physical address: " + xiServiceEndpoint.ListenUri);
                Singleton<Logger>.Instance.LogTrace(@"        Binding:          " + ((xiServiceEndpoint.Binding != null) ? xiServiceEndpoint.Binding.Name : string.Empty));
                Singleton<Logger>.Instance.LogTrace(@"        Contract:         " + ((xiServiceEndpoint.Contract != null) ? xiServiceEndpoint.Contract.Name : string.Empty));
            }

            // Metadata is published by a behavior, not an endpoint, so its address is logged apart.
            Singleton<Logger>.Instance.LogTrace(@"    Metadata (HTTP GET):  " + ServiceHost.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>().HttpGetUrl);
        }

        /// <summary>
        /// Called on the main thread outside any WCF operation, where
        /// ServiceSecurityContext.Current is null, so both SSC lines log &lt;NULL&gt;.
        /// </summary>
        private static void DumpIdentityInformation()
        {
            WindowsIdentity xlIdentity = WindowsIdentity.GetCurrent();

            if (xlIdentity != null)
            {
                Singleton<Logger>.Instance.LogTrace(@"Identity:");
                Singleton<Logger>.Instance.LogTrace(@"    Windows:                    " + xlIdentity.Name);
                Singleton<Logger>.Instance.LogTrace(@"    Owner:                      " + xlIdentity.Owner);
                Singleton<Logger>.Instance.LogTrace(@"    User:                       " + xlIdentity.User);
                Singleton<Logger>.Instance.LogTrace(@"    Thread Current Principal:   " + (((null != System.Threading.Thread.CurrentPrincipal) && (null != System.Threading.Thread.CurrentPrincipal.Identity)) ? System.Threading.Thread.CurrentPrincipal.Identity.Name : string.Empty));
                Singleton<Logger>.Instance.LogTrace(@"    Thread Impersonation level: " + xlIdentity.ImpersonationLevel);
                Singleton<Logger>.Instance.LogTrace(@"    Token:                      " + xlIdentity.Token.ToString());
                Singleton<Logger>.Instance.LogTrace(@"    Authentication type:        " + xlIdentity.AuthenticationType);
                Singleton<Logger>.Instance.LogTrace(@"    Is Anonymous:               " + xlIdentity.IsAnonymous);
                Singleton<Logger>.Instance.LogTrace(@"    Is Authenticated:           " + xlIdentity.IsAuthenticated);
                Singleton<Logger>.Instance.LogTrace(@"    Is Guest:                   " + xlIdentity.IsGuest);
                Singleton<Logger>.Instance.LogTrace(@"    Is System:                  " + xlIdentity.IsSystem);
                Singleton<Logger>.Instance.LogTrace(@"    SSC Primary:                " + ((null != System.ServiceModel.ServiceSecurityContext.Current) && (null != (System.ServiceModel.ServiceSecurityContext.Current.PrimaryIdentity)) ? System.ServiceModel.ServiceSecurityContext.Current.PrimaryIdentity.Name : @"<NULL>"));
                Singleton<Logger>.Instance.LogTrace(@"    SSC Windows:                " + ((null != System.ServiceModel.ServiceSecurityContext.Current) && (null != (System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity)) ? System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity.Name : @"<NULL>"));
            }
        }

        #endregion
    }
}
