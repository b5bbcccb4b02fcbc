/*
 * Creates or opens a machine-wide named mutex, and WasCreated records whether this process created
 * it. When it did, the constructing thread owns the mutex and a background thread blocks waiting
 * on that same mutex until the owner releases it. Cancel releases ownership and sets the
 * cancellation flag. Dispose then sees the flag, skips a second release and only closes the
 * handle. A process that finds the mutex already present gets WasCreated false and starts no
 * thread, and Cancel and Dispose release nothing.
 */
using System;
using System.Threading;

namespace ObteZo.Framework
{
    public sealed class InstanceGuard
        : Singleton<InstanceGuard>, IDisposable
    {
        #region Constructors

        public InstanceGuard()
            : base()
        {
            DisposedSyncRoot = new object();
            Singleton<Logger>.Instance.LogTrace("Initializing InstanceGuard object ...");
            try
            {
                // initiallyOwned is true, so when this call creates the mutex the constructing
                // thread owns it; when the mutex already exists, was_created is false and
                // ownership is not granted. If this throws, Guard stays null and WasCreated false,
                // which Dispose checks.
                Guard = new Mutex(true, Name, out bool was_created);
                WasCreated = was_created;
                if (WasCreated)
                {
                    CancellationToken = new CancellationTokenSource();

                    try
                    {
                        var logger = Singleton<Logger>.Instance;

                        logger.LogTrace("Starting InstanceGuard ...");

                        // The thread waits on the mutex owned by the constructing thread, so
                        // WaitOne blocks until that thread releases it or ends without releasing
                        // it.
                        var thread = new Thread
                        (
                            (object xiInstanceGuard) =>
                            {
                                while (!(xiInstanceGuard as InstanceGuard).CancellationToken.IsCancellationRequested)
                                {
                                    try
                                    {
                                        // WaitOne with no timeout returns true only once ownership
                                        // is acquired, so the loop ends here or in a catch; the
                                        // cancellation check runs only between waits.
                                        if (Guard.WaitOne())
                                        {
                                            break;
                                        }
                                    }
                                    catch (AbandonedMutexException xcpt)
                                    {
                                        // Raised when the owning thread ended without releasing;
                                        // the wait still acquired the mutex.
                                        logger.LogException(xcpt);
                                        break;
                                    }
                                    catch (ObjectDisposedException xcpt)
                                    {
                                        // Raised when Guard has already been closed by Dispose.
                                        logger.LogException(xcpt);
                                        break;
                                    }
                                }
                            }
                        );

                        // A background thread never keeps the process alive at exit.
                        thread.IsBackground = true;
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start(this);

                        logger.LogTrace("Started InstanceGuard.");
                    }
                    catch (Exception xcpt)
                    {
                        Singleton<Logger>.Instance.LogException(xcpt);
                    }
                }
            }
            catch (Exception xcpt)
            {
                Singleton<Logger>.Instance.LogException(xcpt, "InstanceGuard failed to initialize.");
            }
            Singleton<Logger>.Instance.LogTrace("Initialized InstanceGuard object.");
        }

        ~InstanceGuard()
        {
            try
            {
                // The finalizer path only marks the object disposed and leaves managed fields
                // alone; exceptions are swallowed so none escapes the finalizer thread.
                Dispose(false);
            }
            catch
            { }
        }

        #endregion

        #region IDispose Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool xiDisposing)
        {
            Singleton<Logger>.Instance.LogTrace("Dispossing InstanceGuard object ...");
            // The lock makes concurrent Dispose calls run one after another, so only the first one
            // releases and closes the mutex.
            lock (DisposedSyncRoot)
            {
                try
                {
                    if (!Disposed)
                    {
                        if (xiDisposing)
                        {
                            // Release only while this thread still owns the mutex, because Cancel
                            // has already released it when the flag is set. Releasing a mutex the
                            // calling thread does not own throws, so this must run on the
                            // constructing thread.
                            if (WasCreated && CancellationToken != null && !CancellationToken.IsCancellationRequested)
                            {
                                Guard.ReleaseMutex();
                            }

                            // Guard is null when creating the mutex failed.
                            if (Guard != null)
                            {
                                Guard.Dispose();
                                Guard = null;
                            }
                        }
                    }
                }
                finally
                {
                    // Set in finally so that a failing release still marks the object disposed and
                    // later calls do nothing.
                    Disposed = true;
                    Singleton<Logger>.Instance.LogTrace("InstanceGuard object disposed.");
                }
            }
        }

        #endregion

        #region IDisposable Implementation

        public bool Disposed
        {
            get;
            private set;
        }
        private object DisposedSyncRoot
        {
            get;
            set;
        }
        #endregion

        #region Properties

        public string Name
        {
            // The Global\\ prefix puts the mutex in the machine-wide kernel namespace, so
            // processes in other sessions open the same object.
            get { return "Global\\GRT.INSTANCE.GUARD.EF97CE16-DCA1-4BE4-BC6C-99DB5DD2FC29"; }
        }

        public Mutex Guard
        {
            get;
            private set;
        }

        public bool WasCreated
        {
            get;
            private set;
        }

        private CancellationTokenSource CancellationToken
        {
            get;
            set;
        }
        #endregion

        #region Methods

        public void Cancel()
        {
            if (!Disposed)
            {
                // Runs at most once: after the flag is set, later calls skip. Without WasCreated
                // the token is null, so nothing happens.
                if (CancellationToken != null && !CancellationToken.IsCancellationRequested)
                {
                    Singleton<Logger>.Instance.LogTrace("Cancellig InstanceGuard ...");

                    if (WasCreated)
                    {
                        // Releasing lets the background thread's WaitOne return. It must run on
                        // the constructing thread, which holds ownership.
                        Guard.ReleaseMutex();
                    }

                    CancellationToken.Cancel(false);

                    Singleton<Logger>.Instance.LogTrace("Cancelled InstanceGuard.");
                }
            }
        }
        #endregion
    }
}
