using System.Collections.Generic;

namespace ObteZo.CommonControls.DatabaseWizard.Helpers
{
    /// <summary>
    /// this is a little helper class to retrieve and associate all filenames for a single database
    /// </summary>
    public class DatabaseFilesAssociation
    {

        /// <summary>
        /// Collects the file paths of one database read from backup metadata. HasBlobStorage stays
        /// false until metadata lists a type 2 file.
        /// </summary>
        private List<string> m_Files;
        public string Name { get; set; }
        public bool HasBlobStorage { get; set; }
        public List<string> Files 
        {
            get { return m_Files; }
            set { m_Files = value; }
        }

        public DatabaseFilesAssociation(string name)
        {
            Name = name;
            m_Files = new List<string>();
            HasBlobStorage = false;
        }

        public void AddFile(string file)
        {
            m_Files.Add(file);
        }

    }
}
