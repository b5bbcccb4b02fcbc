/*
 * Carries the state of a list item query between calls: site, web and list ids, page size, a
 * position string, the total, the search criteria and the outcome.
 */
using System;
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class ListItemQueryState
    {
       [DataMember]
        public Guid CorrelatedId { get; set; }

        [DataMember]
        public Guid SiteCollectionId { get; set; }

        [DataMember]
        public Guid WebSiteId { get; set; }

        [DataMember]
        public Guid ListId { get; set; }

        [DataMember]
        public bool EndOfList { get; set; }

        [DataMember]
        public int PageSize { get; set; }

        [DataMember]
        public int TotalNumber { get; set; }

        [DataMember]
        public string CollectionPosition { get; set; }

        [DataMember]
        public TaskResult Result { get; set; }

        [DataMember]
        public string ResultFileName { get; set; }

        [DataMember]
        public string SearchCriteria { get; set; }

        /// <summary>
        /// Clears the ids, end flag, total, position and result file but keeps CorrelatedId,
        /// PageSize and SearchCriteria; Result becomes Completed rather than the default Error, and
        /// strings become empty rather than null.
        /// </summary>
        public void Reset()
        {
            SiteCollectionId = Guid.Empty;
            WebSiteId = Guid.Empty;
            ListId = Guid.Empty;
            EndOfList = false;
            TotalNumber = 0;
            CollectionPosition = string.Empty;
            Result = TaskResult.Completed;
            ResultFileName = string.Empty;
        }
    }
}
