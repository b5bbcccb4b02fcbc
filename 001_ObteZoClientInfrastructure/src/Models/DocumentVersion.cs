namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// One version of a document offered for save to disk: its label (for example "2.0") and level.
    /// </summary>
    public class DocumentVersion
    {
        public string Version { get; set; }

        public string Level { get; set; }
    }
}
