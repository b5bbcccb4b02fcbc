using System;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.ViewModel;

namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// One document to write to disk: where it is (web, list, web-relative url), the version chosen
    /// among its versions, and the folder it goes to.
    /// </summary>
    public class SaveToDiskTaskInfo : NotificationObject
    {
        private DocumentVersion m_Version;

        public string DocumentName { get; set; }

        public Guid ObjectId { get; set; }

        public Guid ListId { get; set; }

        public Guid ParentWebSiteId { get; set; }

        public string Url { get; set; }

        public ObservableCollection<DocumentVersion> Versions { get; set; }

        public DocumentVersion Version
        {
            get { return m_Version; }
            set
            {
                if (m_Version != value)
                {
                    m_Version = value;
                    RaisePropertyChanged(() => Version);
                }
            }
        }

        public string Folder { get; set; }
    }
}
