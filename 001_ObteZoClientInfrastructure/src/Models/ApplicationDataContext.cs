using System;
using System.Collections.Generic;
using ObteZo.ClientInfrastructure.Enums;
using ObteZo.ClientInfrastructure.Events;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.SharePoint.Contract.Data;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// State shared by the whole client: the attached database's connection string, where the user
    /// is browsing, what is selected, and the tasks of the next operation.
    /// </summary>
    public sealed class ApplicationDataContext
    {
        private static readonly ApplicationDataContext s_Instance = new ApplicationDataContext();

        private string m_ConnectionString = string.Empty;

        private ApplicationDataContext()
        {
            SyncRoot = new object();
            NavigationHistory = new ObservableCollectionRange<NavigationInfo>();
            RegisteredViewModels = new Dictionary<Type, List<Type>>();
            RestoreTasks = new ObservableCollectionRange<RestoreTaskInfo>();
            SaveToDiskTasks = new ObservableCollectionRange<SaveToDiskTaskInfo>();
            SourceObjects = new ObservableCollectionRange<SharePointObject>();
            // Restore and Save to disk follow the selection through this event.
            SourceObjects.CollectionChanged += (xiSender, xiEventArgs) =>
            {
                IEventAggregator eventAggregator = EventAggregator;
                if (eventAggregator != null)
                {
                    eventAggregator.GetEvent<SourceObjectsChangedEvent>().Publish(SourceObjects.Count);
                }
            };
        }

        public static ApplicationDataContext Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// Taken by whoever attaches or detaches the database.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// The application's event aggregator from the service locator; null before the
        /// bootstrapper has set the locator up.
        /// </summary>
        public IEventAggregator EventAggregator
        {
            get
            {
                try
                {
                    return ServiceLocator.Current.GetInstance<IEventAggregator>();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Connection string of the attached content database, empty when none is attached. A new
        /// value is published as ConnectionStringChangedEvent.
        /// </summary>
        public string ConnectionString
        {
            get { return m_ConnectionString; }
            set
            {
                string connectionString = value ?? string.Empty;
                if (m_ConnectionString == connectionString)
                {
                    return;
                }

                m_ConnectionString = connectionString;
                IEventAggregator eventAggregator = EventAggregator;
                if (eventAggregator != null)
                {
                    eventAggregator.GetEvent<ConnectionStringChangedEvent>().Publish(connectionString);
                }
            }
        }

        public Operation CurrentOperation { get; set; }

        /// <summary>
        /// The object whose children the next source view shows; null for the top level.
        /// </summary>
        public SharePointObject CurrentParent { get; set; }

        /// <summary>
        /// True for libraries and documents, false for lists and list items, null above lists.
        /// </summary>
        public bool? IsLibraryOrDocumentView { get; set; }

        /// <summary>
        /// Breadcrumb of the source views, the current one last.
        /// </summary>
        public ObservableCollectionRange<NavigationInfo> NavigationHistory { get; private set; }

        /// <summary>
        /// For each tab's view model type, the view model types of the views it shows.
        /// </summary>
        public Dictionary<Type, List<Type>> RegisteredViewModels { get; private set; }

        public ObservableCollectionRange<RestoreTaskInfo> RestoreTasks { get; private set; }

        public ObservableCollectionRange<SaveToDiskTaskInfo> SaveToDiskTasks { get; private set; }

        /// <summary>
        /// The objects selected in the source views.
        /// </summary>
        public ObservableCollectionRange<SharePointObject> SourceObjects { get; private set; }
    }
}
