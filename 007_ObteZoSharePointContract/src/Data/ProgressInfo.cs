/*
 * Reports progress of an operation as a data contract: a total, a processed count, the operation
 * name and the URLs involved. Nothing here keeps ProcessedObjects within Total.
 */
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class ProgressInfo
    {
        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public int ProcessedObjects { get; set; }

        [DataMember]
        public string ImportObjectUrl { get; set; }

        [DataMember]
        public bool IsProgress { get; set; } 

        [DataMember]
        public string SourceObjectUrl { get; set; }

        [DataMember]
        public string TargetObjectUrl { get; set; }

        [DataMember]
        public string OperationName { get; set; }
    }
}
