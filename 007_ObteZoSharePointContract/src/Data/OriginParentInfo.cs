/*
 * Pairs an object id with the URL of its origin parent, as a serializable data contract.
 */
using System;
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class OriginParentInfo
    {
        [DataMember]
        public Guid ObjectId { get; set; }

        [DataMember]
        public string OriginParentUrl { get; set; }
    }
}
