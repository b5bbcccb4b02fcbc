using System;
using System.Collections.Generic;
using System.Text;

namespace ObteZo.Framework
{
    /// <summary>
    /// This class represents a performance monitoring point instance.
    /// </summary>
    sealed class PerfMonitorSample
    {
        // The timestamp for this sample.
        private DateTime m_Timestamp;

        // The description of this sample, each metric should have a informative
        // description to make life easier for anyone using our Tracer viewer.
        private string   m_Description;

        // The data dictionary, adding a KeyType and associated Value.
		private Dictionary<string, double> m_Data = new Dictionary<string, double>();

        /// <summary>
        /// Instantiates a new instantiation of this class and assigns the members.
        /// </summary>
        /// <param name="xiTimestamp">The time the sample was taken</param>
        /// <param name="xiDescription">The description of this performance monitor point</param>
        public PerfMonitorSample( DateTime xiTimestamp, string xiDescription )
        {            
            m_Timestamp = xiTimestamp;
            m_Description = xiDescription;
        }

		/// <summary>
		/// Returns the timestamp of this sample.
		/// </summary>
		public DateTime Timestamp
		{
			get { return m_Timestamp; }
		}

		/// <summary>
		/// Returns the description of this sample (performance monitor point).
		/// </summary>
		public string Description
		{
			get { return m_Description; }
		}

		/// <summary>
		/// Returns the computer name.
		/// </summary>
		public string MachineName
		{
			// Read each time rather than stored with the sample, so it gives the machine reading
			// the sample.
			get { return Environment.MachineName; }
		}

		/// <summary>
		/// Returns the data dictionary.
		/// </summary>
        public Dictionary<string, double> Data
        {
            // The live dictionary is returned and callers add measurements to it directly. Each
            // measurement name holds only one value per sample.
            get { return m_Data; }
        }

        /// <summary>
        /// This function retrieves a string representing the contents of the sample.
        /// </summary>
        /// <returns>A string representing the sample</returns>
        public override string ToString()
        {
            string lcResult = string.Empty;

            // Every appended part ends with ", ", so the result always has a trailing separator,
            // even when Data is empty.
            StringBuilder lcBuilder = new StringBuilder();

            // Append each element of this class (except machine name which we're assuming 
            // is the same for each sample, since it's not persisted)
            lcBuilder.AppendFormat("Description: {0}, ", m_Description);
            // The parts are not zero-padded and the date is dropped. For example, 9:05:03.007
            // prints as 9:5:3.7.
            lcBuilder.AppendFormat("Timestamp: {0}:{1}:{2}.{3}, ", m_Timestamp.Hour, m_Timestamp.Minute, m_Timestamp.Second, m_Timestamp.Millisecond);

            // Loop through the data dictionary
            foreach (KeyValuePair<string, double> loData in m_Data)
            {
                // Append this key and value
                lcBuilder.AppendFormat("{0} : {1}, ", loData.Key, loData.Value);
            }

            // Return the builder as a string
            lcResult = lcBuilder.ToString();

            // Return to caller
            return lcResult;
        }
    }
}
