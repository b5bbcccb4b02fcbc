// Stand-in for Prism 4's regions (not the real library): a named set of views with the active
// ones, kept by the region manager and shown by the control that hosts the region.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Practices.ServiceLocation;

namespace Microsoft.Practices.Prism.Regions
{
    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    /// <summary>
    /// This stub's IRegion has no named views (no Add(view, viewName) or GetView), unlike Prism 4's
    /// IRegion.
    /// </summary>
    public interface IRegion
    {
        string Name { get; }
        IViewsCollection Views { get; }
        IViewsCollection ActiveViews { get; }
        IRegionBehaviorCollection Behaviors { get; }
        IRegionManager Add(object view);
        void Remove(object view);
        void Activate(object view);
        void Deactivate(object view);
    }

    /// <summary>
    /// This stub's IRegionManager has no CreateRegionManager, unlike Prism 4, whose IRegionManager
    /// has it for scoped regions.
    /// </summary>
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        void Add(IRegion region);
        bool Remove(string regionName);
        bool ContainsRegionWithName(string regionName);
    }

    internal class ViewsCollection : ObservableCollection<object>, IViewsCollection
    {
    }

    /// <summary>
    /// Orders the views of a region: a view whose class carries ViewSortHint comes before one
    /// with a greater hint or with none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ViewSortHintAttribute : Attribute
    {
        public ViewSortHintAttribute(string hint)
        {
            Hint = hint;
        }

        public string Hint { get; private set; }
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection m_Views = new ViewsCollection();
        private readonly ViewsCollection m_ActiveViews = new ViewsCollection();
        private readonly RegionBehaviorCollection m_Behaviors;

        public Region(string name)
        {
            Name = name;
            m_Behaviors = new RegionBehaviorCollection(this);
        }

        public string Name { get; private set; }
        public IViewsCollection Views { get { return m_Views; } }
        public IViewsCollection ActiveViews { get { return m_ActiveViews; } }
        public IRegionBehaviorCollection Behaviors { get { return m_Behaviors; } }

        /// <summary>
        /// Set when the region is added to a region manager.
        /// </summary>
        public IRegionManager RegionManager { get; set; }

        public IRegionManager Add(object view)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (m_Views.Contains(view))
            {
                throw new InvalidOperationException("The view is already in the region " + Name + ".");
            }
            string hint = SortHint(view);
            int index = m_Views.Count;
            while (index > 0 && Compare(SortHint(m_Views[index - 1]), hint) > 0)
            {
                index--;
            }
            m_Views.Insert(index, view);
            return RegionManager;
        }

        public void Remove(object view)
        {
            if (!m_Views.Contains(view))
            {
                throw new ArgumentException("The view is not in the region " + Name + ".", "view");
            }
            m_ActiveViews.Remove(view);
            m_Views.Remove(view);
        }

        public virtual void Activate(object view)
        {
            if (!m_Views.Contains(view))
            {
                throw new ArgumentException("The view is not in the region " + Name + ".", "view");
            }
            if (!m_ActiveViews.Contains(view))
            {
                m_ActiveViews.Add(view);
            }
        }

        public void Deactivate(object view)
        {
            m_ActiveViews.Remove(view);
        }

        private static string SortHint(object view)
        {
            var attribute = (ViewSortHintAttribute)Attribute.GetCustomAttribute(view.GetType(), typeof(ViewSortHintAttribute));
            return attribute == null ? null : attribute.Hint;
        }

        private static int Compare(string x, string y)
        {
            if (x == null) return y == null ? 0 : 1;
            if (y == null) return -1;
            return string.CompareOrdinal(x, y);
        }
    }

    /// <summary>
    /// A region that shows one view at a time: activating a view deactivates the others.
    /// </summary>
    public class SingleActiveRegion : Region
    {
        public SingleActiveRegion(string name) : base(name) { }

        public override void Activate(object view)
        {
            foreach (object active in ActiveViews.Where(v => v != view).ToList())
            {
                Deactivate(active);
            }
            base.Activate(view);
        }
    }

    public class RegionCollection : IRegionCollection
    {
        private readonly IRegionManager m_Owner;
        private readonly List<IRegion> m_Regions = new List<IRegion>();

        public RegionCollection(IRegionManager owner)
        {
            m_Owner = owner;
        }

        public IRegion this[string regionName]
        {
            get
            {
                IRegion region = m_Regions.FirstOrDefault(r => r.Name == regionName);
                if (region == null)
                {
                    throw new KeyNotFoundException("The region manager does not contain the " + regionName + " region.");
                }
                return region;
            }
        }

        public void Add(IRegion region)
        {
            if (ContainsRegionWithName(region.Name))
            {
                throw new ArgumentException("Region with the given name is already registered: " + region.Name);
            }
            m_Regions.Add(region);
            // In this stub only a Region gets its manager set, because this IRegion has no
            // RegionManager property; Prism 4's IRegion has one, and the collection sets it on any
            // region it adds.
            var concrete = region as Region;
            if (concrete != null)
            {
                concrete.RegionManager = m_Owner;
            }
        }

        public bool Remove(string regionName)
        {
            // In this stub the removed region keeps its RegionManager, unlike Prism 4, which sets
            // it to null on removal.
            return m_Regions.RemoveAll(r => r.Name == regionName) > 0;
        }

        public bool ContainsRegionWithName(string regionName)
        {
            return m_Regions.Any(r => r.Name == regionName);
        }

        public IEnumerator<IRegion> GetEnumerator() { return m_Regions.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
