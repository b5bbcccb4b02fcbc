/*
 * Keeps a set of read-only performance counters for the local machine, filled at construction with
 * total processor time and available memory, and writes their current values to the trace log on
 * each snapshot. Counters can be added later. Adding, sampling and disposing all take the same
 * lock, so the counter list is not changed while a sample reads it. A snapshot builds a
 * PerfMonitorSample keyed by counter name and pauses the internal timer while logging. Once the
 * monitor is disposed, the timers and counters are released and snapshots throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;

namespace ObteZo.Framework
{
    /// <summary>
    /// A system monitor class that takes a snapshot of system resources.
    /// </summary>
    public sealed class PerfMonitor : Singleton<PerfMonitor>, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Populate runs here, so construction fails, after logging, if a counter cannot be created
        /// or the internal timer cannot start.
        /// </summary>
        public PerfMonitor()
            : base()
        {
            Populate();
        }

        ~PerfMonitor()
        {
            Dispose(false);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Cleans up any resources held by the PerfMonitor.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleans up any resources held by the PerfMonitor.
        /// </summary>
        /// <param name="xiDisposing">
        /// set to true if disposing to clean up managed resources, false to clean up unmanaged resources only.
        /// </param>
        private void Dispose(bool xiDisposing)
        {
            try
            {
                // m_Disposed is set in the finally block, so it is set even if disposing throws,
                // and a second call does nothing.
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
                m_Disposed = true;
            }
        }

        #endregion

        #region Monitor Initialization

        private void Populate()
        {
            try
            {
                // The three static arrays are read in parallel by index, so they must stay the
                // same length; kCategories sets the count.
                for (int i = 0; i < kCategories.Length; i++)
                {
                    AddPerformanceCounter(kCategories[i], kCounterNames[i], kInstanceNames[i]);
                }

                m_InternalTimer.Start();
            }
            catch (Win32Exception exception)
            {
                Logger.Instance.LogException(exception);
                throw;
            }
            catch (Exception exception)
            {
                Logger.Instance.LogException(exception);
                throw;
            }
        }

        public void AddPerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            PerformanceCounter perfCounter;

            lock (m_SyncRoot)
            {
                try
                {
                    perfCounter = new PerformanceCounter();
                    perfCounter.CategoryName = categoryName;
                    perfCounter.CounterName = counterName;
                    perfCounter.MachineName = Environment.MachineName;
                    perfCounter.InstanceName = instanceName;
                    perfCounter.ReadOnly = true;
                    // The counter is kept for every later snapshot; nothing here reads a value.
                    m_PerformanceCounters.Add(perfCounter);
                }
                catch (PlatformNotSupportedException exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
            }
        }

        #endregion

        #region Snapshot Functions

        public void TakeSnapshot()
        {
            if (m_Disposed)
            {
                throw new ObjectDisposedException("PerfMonitor");
            }

            AddSample(string.Empty);
        }

        public void TakeSnapshot(string description)
        {
            if (m_Disposed)
            {
                throw new ObjectDisposedException("PerfMonitor");
            }

            AddSample(description);
        }

        /// <summary>
        /// Reads every counter under the lock, so a counter added concurrently waits until the
        /// sample is logged; exceptions of any type are logged and rethrown unchanged.
        /// </summary>
        private void AddSample(string xiDescription)
        {
            if (m_Disposed)
            {
                throw new ObjectDisposedException("PerfMonitor");
            }

            PerfMonitorSample sample;

            lock (m_SyncRoot)
            {
                try
                {
                    sample = new PerfMonitorSample(DateTime.Now, xiDescription);

                    foreach (PerformanceCounter perfcounter in m_PerformanceCounters)
                    {
                        // Keys are counter names, so two counters with the same CounterName make
                        // Add throw ArgumentException and the snapshot fails; a rate counter such
                        // as % Processor Time reads 0 on its first NextValue, because it needs two
                        // reads to compute a rate.
                        sample.Data.Add(perfcounter.CounterName, perfcounter.NextValue());
                    }

                    // Stopping and restarting the timer around logging means its next Elapsed
                    // comes a full interval after the log write ends.
                    m_InternalTimer.Stop();
                    Logger.Instance.LogTrace(sample.ToString());
                    m_InternalTimer.Start();
                }
                catch (InvalidOperationException exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
                catch (Win32Exception exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
                catch (PlatformNotSupportedException exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
                catch (UnauthorizedAccessException exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(exception);
                    throw;
                }
            }
        }

        #endregion
        #region Data

        /// <summary>
        /// A duplicate key makes Dictionary.Add throw ArgumentException, and a null key throws
        /// ArgumentNullException.
        /// </summary>
        public void AddDataEntry(string xiKey, string xiValue)
        {
            m_Data.Add(xiKey, xiValue);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the second timer, which this class creates and disposes but does not start
        /// itself.
        /// </summary>
        public Timer Timer
        {
            get { return m_Timer; }
        }

        #endregion

        #region Fields

        // these are used by the performance counter initialization
        private static readonly string[] kCategories = { "Processor", "Memory" };
        private static readonly string[] kCounterNames = { "% Processor Time", "Available MBytes" };
        /// <summary>
        /// Memory has no instances, hence the empty instance name at the matching index.
        /// </summary>
        private static readonly string[] kInstanceNames = { "_Total", string.Empty };

        private bool m_Disposed;
        /// <summary>
        /// Shared lock for the counter list and both timers across adding, sampling and disposing.
        /// </summary>
        private object m_SyncRoot = new object();
        private IList<PerformanceCounter> m_PerformanceCounters = new List<PerformanceCounter>();
        private Dictionary<string, string> m_Data = new Dictionary<string, string>();
        private Timer m_InternalTimer = new Timer();
        private Timer m_Timer = new Timer();

        #endregion
    }
}
