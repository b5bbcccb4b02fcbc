using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ObteZo.ClientInfrastructure.Extentions.Collections
{
    /// <summary>
    /// Represents a dynamic data collection that provides notifications when items with a bulk change
    /// </summary>
    /// <typeparam name="T">The type of item in the collection</typeparam>
    public class ObservableCollectionRange<T> : ObservableCollection<T>
    {
        /// <summary>
        /// While set, collection-changed events are dropped, so a bulk change raises one Reset
        /// instead of one event per item.
        /// </summary>
        private bool m_SuppressNotification = false;

        /// <summary>
        /// Creates empty instance of the collection
        /// </summary>
        public ObservableCollectionRange() : base() { }

        /// <summary>
        /// Initializes a new instance of the ObservableCollectionRange(of T) class with the specified collection
        /// </summary>
        /// <param name="xiList">The initial list items</param>
        public ObservableCollectionRange(IEnumerable<T> xiList)
            : base(xiList) { }

        /// <summary>
        /// Suppresses notification during bulk changes
        /// </summary>
        /// <param name="xiEventArgs">The event to notify about</param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs xiEventArgs)
        {
            // Only collection-changed is held back; the base Add and Remove still raise
            // property-changed for Count and the indexer once per item.
            if (!m_SuppressNotification)
            {
                base.OnCollectionChanged(xiEventArgs);
            }
        }

        /// <summary>
        /// Bulk add a range of items to the collection and raise once a notification of action Reset
        /// </summary>
        /// <remarks>The performance is improved dramatically by raising one notification after all of the data changes is complete</remarks>
        /// <param name="xiList">The IEnumerable list of items to be added to the collection</param>
        public void AddRange(IEnumerable<T> xiList)
        {
            if (xiList == null) throw new ArgumentNullException("xiList");

            m_SuppressNotification = true;
            foreach (T item in xiList)
            {
                Add(item);
            }
            m_SuppressNotification = false;

            // Reset is raised even when xiList is empty, and bound views then re-read the whole
            // collection.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Bulk remove a range of items from the collection and raise once a notification of action Reset
        /// </summary>
        /// <remarks>The performance is improved dramatically by raising one notification after all of the data changes is complete</remarks>
        /// <param name="xiList">The IEnumerable list of items to be removed from the collection</param>
        public void RemoveRange(IEnumerable<T> xiList)
        {
            if (xiList == null) throw new ArgumentNullException("xiList");

            m_SuppressNotification = true;
            foreach (T item in xiList)
            {
                // Remove skips items that are not present, and removes only the first match per
                // entry, so duplicates in xiList remove one occurrence each.
                Remove(item);
            }
            m_SuppressNotification = false;

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Raise once a notification of action Reset
        /// </summary>
        /// <remarks>This method raises a collection changed(NotifyCollectionChangedAction.Reset) evenet</remarks>
        public void Refresh()
        {
            // Lets callers make bound views re-read the collection after changing items in place.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

}
