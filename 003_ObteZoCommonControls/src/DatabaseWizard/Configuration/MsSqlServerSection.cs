/*
 * Reads and writes one SQL Server instance choice in the application's exe configuration file,
 * under the msSqlServerSettings section. TryLoadConfiguration opens that file, takes the first
 * instance element and builds a SqlInstance from it, turning the mode text into an
 * SmoAuthenticationMode. SaveConfiguration goes the other way: it overwrites the first element, or
 * adds one when there is none, then saves. Both methods open the configuration again on each call.
 * Both catch every exception, so a caller sees failure only as a false return or as nothing saved.
 */
using System;
using System.Configuration;
using ObteZo.Framework;

namespace ObteZo.CommonControls.DatabaseWizard.Configuration
{
    /// <summary>
    /// Represents Granular Restore's SQL Server configuration section
    /// </summary>
    public sealed class MsSqlServerSection : ConfigurationSection
    {
        #region Constants
        /// <summary>
        /// The name of the managed section
        /// </summary>
        private const string kSectionName = "msSqlServerSettings";
        #endregion

        /// <summary>
        /// The collection of instances
        /// </summary>
        [ConfigurationProperty("instances", IsRequired = false, IsKey = false, IsDefaultCollection = true)]
        public MsSqlInstanceCollection MsSqlInstances
        {
            // This is the default collection, so instance elements sit directly inside the section
            // with no instances wrapper element.
            get { return (MsSqlInstanceCollection)this["instances"]; }
        }

        /// <summary>
        /// Tries to read SQL instance from configuration file if exists.
        /// </summary>
        /// <param name="xoSqlInstance"></param>
        /// <returns></returns>
        public static bool TryLoadConfiguration(out SqlInstance xoSqlInstance)
        {
            var retVal = false;
            xoSqlInstance = null;
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // If the section is missing from the file, GetSection returns null and the next
                // line throws, which the catch turns into a false return.
                var msSqlServerSection = (MsSqlServerSection)config.GetSection(kSectionName);
                if (msSqlServerSection.MsSqlInstances.Count > 0)
                {
                    // Only the first configured instance is read, and any later entries are
                    // ignored.
                    var msSqlInstance = msSqlServerSection.MsSqlInstances[0];
                    var sqlInstance = new SqlInstance() { Name = msSqlInstance.Name };
                    SmoAuthenticationMode test;
                    // The parse ignores case, so the stored text need not match the enum's casing.
                    // An empty or unknown mode falls back to Windows authentication.
                    if (Enum.TryParse(msSqlInstance.Mode, true, out test))
                    {
                        sqlInstance.AuthenticationMode = test;
                    }
                    else
                    {
                        sqlInstance.AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication;
                    }
                    sqlInstance.UserName = msSqlInstance.UserName;
                    xoSqlInstance = sqlInstance;
                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Saves SQL instance details in configuration file
        /// </summary>
        /// <param name="xiSqlInstance"></param>
        public static void SaveConfiguration(SqlInstance xiSqlInstance)
        {
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var msSqlServerSection = (MsSqlServerSection) config.GetSection(kSectionName);
                // Reusing the first element means a save replaces the stored instance instead of
                // adding another.
                var msSqlInstance = msSqlServerSection.MsSqlInstances.Count > 0 ? 
                    msSqlServerSection.MsSqlInstances[0] : new MsSqlInstanceElement();

                msSqlInstance.Name = xiSqlInstance.Name;
                // The mode is stored as the enum member's name, which the case-insensitive parse
                // in TryLoadConfiguration reads back.
                msSqlInstance.Mode = xiSqlInstance.AuthenticationMode.ToString();
                msSqlInstance.UserName = xiSqlInstance.UserName;
                // Only a newly created element needs adding, because the first existing element is
                // already in the collection.
                if (msSqlServerSection.MsSqlInstances.Count == 0)
                {
                    msSqlServerSection.MsSqlInstances.Add(msSqlInstance);
                }
                // Modified mode writes back only the settings that changed.
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception)
            {}
        }
    }

}
