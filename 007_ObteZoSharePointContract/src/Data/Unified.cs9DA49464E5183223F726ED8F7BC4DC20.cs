/*
 * Carries the identifiers of an object, its parent object and parent web site, plus two URLs, as a
 * serializable data contract.
 */
namespace ObteZo.SharePoint.Contract.Data
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class TaskRequest
    {
        [DataMember]
        public Guid ObjectId { get; set; }

        [DataMember]
        public Guid ParentObjectId { get; set; }

        [DataMember]
        public Guid ParentWebSiteId { get; set; }

        [DataMember]
        public string ParentUrl { get; set; }

        [DataMember]
        public string TargetUrl { get; set; }
    }
}
