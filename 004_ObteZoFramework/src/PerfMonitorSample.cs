/*
 * Holds one snapshot's time, description and counter values by name, and renders them as a single
 * log line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObteZo.Framework
{
    internal sealed class PerfMonitorSample
    {
        #region Constructors

        public PerfMonitorSample(DateTime xiTimestamp, string xiDescription)
        {
            m_Timestamp = xiTimestamp;
            m_Description = xiDescription;
        }

        #endregion

        #region Properties

        public DateTime Timestamp
        {
            get { return m_Timestamp; }
        }

        public string Description
        {
            get { return m_Description; }
        }

        /// <summary>
        /// Read from the environment on each access, not stored with the sample.
        /// </summary>
        public string MachineName
        {
            get { return Environment.MachineName; }
        }

        public Dictionary<string, double> Data
        {
            get { return m_Data; }
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            string retVal = string.Empty;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Description: {0}, ", m_Description);
            // Parts are not zero-padded, so 09:05:03.007 prints as 9:5:3.7.
            sb.AppendFormat("Timestamp: {0}:{1}:{2}.{3}, ", m_Timestamp.Hour, m_Timestamp.Minute, m_Timestamp.Second, m_Timestamp.Millisecond);

            foreach (KeyValuePair<string, double> kvp in m_Data)
            {
                // Values use the current culture's number format, and every entry, including the
                // last, ends with a comma and space, e.g. "Available MBytes : 2048, ".
                sb.AppendFormat("{0} : {1}, ", kvp.Key, kvp.Value.ToString());
            }
            
            retVal = sb.ToString();

            return retVal;
        }

        #endregion

        #region Fields

        private DateTime m_Timestamp;
        private string m_Description;
        private Dictionary<string, double> m_Data = new Dictionary<string, double>();

        #endregion
    }
}
