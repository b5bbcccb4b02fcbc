namespace ObteZo.CommonControls.DatabaseWizard.Helpers
{
    /// <summary>
    /// Represents a Sql Server instance type.
    /// </summary>
    internal class DbInstanceType
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Instance type.</param>
        /// <param name="name">Human readable name of instance type.</param>
        public DbInstanceType(DbInstanceTypes type, string name)
        {
            // Pairs a DbInstanceTypes value with the text shown for it. Both stay settable after
            // construction.
            Type = type;
            Name = name;
        }

        #region Properties
        /// <summary>
        /// Instance type.
        /// </summary>
        public DbInstanceTypes Type { get; set; }

        /// <summary>
        /// Human readable name for the instance type.
        /// </summary>
        public string Name { get; set; }
        #endregion
    }
}
