namespace ObteZo.SharePoint.Contract.Data
{
    using System;
    using System.Runtime.Serialization;
    using ObteZo.SharePoint.Contract.Core;

    /// <summary>
    /// Result returned after a connection string is set; the session id identifies later calls.
    /// </summary>
    [DataContract]
    public class SetConnectionStringResult
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public bool AlienDatabase { get; set; }
    }
}
