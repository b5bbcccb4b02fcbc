using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;

namespace ObteZo.Framework
{
    /// <summary>
    /// Singleton implementation of a perfmon instance.
    /// </summary>
	public sealed class PerfMonitor : Singleton<PerfMonitor>, IDisposable
	{
        /// <summary>
        /// These three arrays are parallel and read by the same index in Populate, so they must
        /// stay the same length and in the same order.
        /// </summary>
        private static readonly string[] kCategories = new string[] { "Processor", "Memory" };
        private static readonly string[] kCounterNames = new string[] { "% Processor Time", "Available MBytes" };
        /// <summary>
        /// Memory is a single-instance category, so its instance name is empty, while Processor
        /// uses the "_Total" instance.
        /// </summary>
        private static readonly string[] kInstanceNames = new string[] { "_Total", String.Empty };

        private bool                             m_Disposed;
        private object                           m_SyncRoot;
        private IList<PerformanceCounter>        m_PerformanceCounters;
        private Dictionary<string, String>       m_Data;
        private Timer                            m_Timer;
        private Timer                            m_InternalTimer;
	    
		/// <summary>
		/// Constructs a new PerfMonitor instance.
		/// </summary>
		public PerfMonitor()
		{
            m_SyncRoot            = new Object();
            m_PerformanceCounters = new List<PerformanceCounter>();
            m_Data                = new Dictionary<string, string>();
            m_InternalTimer       = new Timer();
            m_Timer               = new Timer();

            Populate();
		}

		/// <summary>
		/// Destructs a PerfMonitor instance.
		/// </summary>
        ~PerfMonitor()
		{
			// "Do not provide destructors in types derived from System.Object.
			// If a type references unmanaged resources that need to be cleaned
			// up and you must provide a destructor, implement Dispose."
            Dispose(false);
		}

        /// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already run, so the finalizer is suppressed and will not call
            // Dispose(false) again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
		/// Disposes the object; this method is called by both the Dispose method
        /// and the Finalize method.
		/// </summary>
		/// <param name="xiDisposing">
		/// Whether this method was called from a call to the public Dispose() method.
		/// </param>
        private void Dispose(bool xiDisposing)
        {
            try
            {
                if (!m_Disposed)
                {
                    // The finalizer leaves the counters and timers to their own finalizers.
                    if (xiDisposing)
                    {
                        lock (m_SyncRoot)
                        {
                            m_InternalTimer.Dispose();
                            m_Timer.Dispose();
                            foreach (PerformanceCounter perfCounter in m_PerformanceCounters)
                            {
                                perfCounter.Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                // Setting the flag in finally marks the object disposed even if dispose logic
                // throws. After that, snapshot calls throw ObjectDisposedException.
                m_Disposed = true;
            }
        }

        private void Populate()
        {
            try
            {
                for (int j = 0; j < kCategories.Length; j++)
                    AddPerformanceCounter(kCategories[j], kCounterNames[j], kInstanceNames[j]);
                
                // The internal timer starts only once every counter is created. Any failure is
                // logged and rethrown, so the constructor fails and no instance is returned.
                m_InternalTimer.Start();
            }
            catch (Win32Exception ex)
            {
                Logger.Instance.LogException(ex);
                throw;
            }
            catch (Exception ex)
            {
               Logger.Instance.LogException(ex);
                throw;
            }
        }

        /// <summary>
		/// Creates a performance counter, adds it to the perfmon instance.
		/// </summary>
		/// <param name="categoryName">Category name.</param>
		/// <param name="counterName">Counter name.</param>
		/// <param name="instanceName">Instance name.</param>
        public void AddPerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            lock (m_SyncRoot)
            {
                try
                {
                    // Category, counter and instance are only checked when the counter is first
                    // read. A bad name therefore shows up as an exception in AddSample, not here.
                    PerformanceCounter pc = new PerformanceCounter();

				    pc.CategoryName = categoryName;
				    pc.CounterName  = counterName;
                    pc.MachineName  = Environment.MachineName;
				    pc.InstanceName = instanceName;
				    pc.ReadOnly     = true;

					m_PerformanceCounters.Add(pc);
                }
                catch(PlatformNotSupportedException e)
                {
                    Logger.Instance.LogException(e);
                    throw;
                }
                catch(Exception e)
                {
                    Logger.Instance.LogException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Takes a performance counter snapshot.
        /// </summary>
        public void TakeSnapshot()
        {
            if (m_Disposed == true)
                throw new ObjectDisposedException("PerfMonitor");

            AddSample(String.Empty);
        }

		/// <summary>
		/// Takes a performance snapshot with the given description.
		/// </summary>
		/// <param name="description">Description of the snapshot.</param>
		public void TakeSnapshot(string description)
		{
            if (m_Disposed == true)
                throw new ObjectDisposedException("PerfMonitor");

			AddSample(description);
		}

		/// <summary>
		/// Creates a snapshot consisting of performance counters without stopping timing.
		/// </summary>
		/// <param name="xiDescription">The snapshot description.</param>
        private void AddSample(string xiDescription)
        {
            if (m_Disposed == true)
                throw new ObjectDisposedException("PerfMonitor");

            PerfMonitorSample pms;

            // The same lock guards AddPerformanceCounter. This stops the counter list from
            // changing while the foreach enumerates it, which would throw.
            lock (m_SyncRoot)
            {
                try
                {
                    pms = new PerfMonitorSample(DateTime.Now, xiDescription);
                    
                    foreach (PerformanceCounter pc in m_PerformanceCounters)
                    {
                        // The first NextValue on "% Processor Time" returns 0, because a rate
                        // counter needs two reads to compute a value. So the first snapshot always
                        // shows zero processor load.
                        pms.Data.Add(pc.CounterName, pc.NextValue());
                    }

                    // ensure the timer doesn't include our work
                    m_InternalTimer.Stop();
                    Logger.Instance.LogTrace(pms.ToString());
                    m_InternalTimer.Start();
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Instance.LogException(ex);
                    throw;
                }
                catch (Win32Exception ex)
                {
                    Logger.Instance.LogException(ex);
                    throw;
                }
                catch (PlatformNotSupportedException ex)
                {
                    Logger.Instance.LogException(ex);
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Instance.LogException(ex);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogException(ex);
                    throw;
                }
            }
        }

		/// <summary>
		/// Adds an entry to a snapshot.
		/// </summary>
		/// <param name="xiKey">An identifying tag for the snapshot entry.</param>
		/// <param name="xiValue">The snapshot value.</param>
        public void AddDataEntry(string xiKey, string xiValue)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key and ArgumentNullException
            // on a null key.
            m_Data.Add(xiKey, xiValue);
        }

        public Timer Timer
        {
            get { return m_Timer; }
        }
    }
}
