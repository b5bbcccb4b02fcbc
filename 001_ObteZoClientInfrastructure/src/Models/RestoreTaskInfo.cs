using System;
using Microsoft.Practices.Prism.ViewModel;

namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// One object to restore: the source object (its type, ids and location in the backup), the
    /// target it goes to, and the restore options.
    /// </summary>
    public class RestoreTaskInfo : NotificationObject
    {
        private string m_TargetLocation;
        private string m_RelativeUrl;

        /// <summary>
        /// The contract type of the source object, for example SiteCollection or ListItem.
        /// </summary>
        public Type ObjectType { get; set; }

        public Guid ObjectId { get; set; }

        public Guid RootObjectId { get; set; }

        public Guid ParentObjectId { get; set; }

        public Guid ListId { get; set; }

        public Guid ParentWebSiteId { get; set; }

        public string ObjectTitle { get; set; }

        public string ObjectDescription { get; set; }

        public string OriginalLocation { get; set; }

        public string ParentUrl { get; set; }

        public string RelativeUrl
        {
            get { return m_RelativeUrl; }
            set
            {
                if (m_RelativeUrl != value)
                {
                    m_RelativeUrl = value;
                    RaisePropertyChanged(() => RelativeUrl);
                }
            }
        }

        /// <summary>
        /// The url of the target; empty until the origin parent or the user picks one.
        /// </summary>
        public string TargetLocation
        {
            get { return m_TargetLocation; }
            set
            {
                if (m_TargetLocation != value)
                {
                    m_TargetLocation = value;
                    RaisePropertyChanged(() => TargetLocation);
                }
            }
        }

        public bool IsRootWeb { get; set; }

        public bool IsFolder { get; set; }

        public bool IsSearchDocument { get; set; }

        public bool OverwriteIfPresent { get; set; }

        public bool MaintainInContainerNav { get; set; }

        public bool MaintainAtSourceLocation { get; set; }

        public bool OriginParentChangedInContext { get; set; }

        public bool IsValid { get; set; }

        public bool RestoreSecurity { get; set; }
    }
}
