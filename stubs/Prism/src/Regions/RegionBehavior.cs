// Stand-in for Prism 4's region behaviors (not the real library): objects attached to every new
// region, created by key from the service locator.
using System;
using System.Collections.Generic;
using Microsoft.Practices.ServiceLocation;

namespace Microsoft.Practices.Prism.Regions
{
    public interface IRegionBehavior
    {
        IRegion Region { get; set; }
        void Attach();
    }

    public abstract class RegionBehavior : IRegionBehavior
    {
        /// <summary>
        /// In this stub the region can be replaced after Attach, unlike Prism 4, whose setter
        /// throws InvalidOperationException once the behavior is attached.
        /// </summary>
        public IRegion Region { get; set; }
        public bool IsAttached { get; private set; }

        public void Attach()
        {
            if (Region == null)
            {
                throw new InvalidOperationException("The Region property must be set before Attach is called.");
            }
            IsAttached = true;
            OnAttach();
        }

        protected abstract void OnAttach();
    }

    public interface IRegionBehaviorCollection : IEnumerable<KeyValuePair<string, IRegionBehavior>>
    {
        void Add(string key, IRegionBehavior regionBehavior);
        bool ContainsKey(string key);
        IRegionBehavior this[string key] { get; }
    }

    public class RegionBehaviorCollection : IRegionBehaviorCollection
    {
        private readonly IRegion m_Region;
        private readonly Dictionary<string, IRegionBehavior> m_Behaviors = new Dictionary<string, IRegionBehavior>();

        public RegionBehaviorCollection(IRegion region)
        {
            m_Region = region;
        }

        public void Add(string key, IRegionBehavior regionBehavior)
        {
            m_Behaviors.Add(key, regionBehavior);
            regionBehavior.Region = m_Region;
            regionBehavior.Attach();
        }

        public bool ContainsKey(string key) { return m_Behaviors.ContainsKey(key); }
        public IRegionBehavior this[string key] { get { return m_Behaviors[key]; } }
        public IEnumerator<KeyValuePair<string, IRegionBehavior>> GetEnumerator() { return m_Behaviors.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public interface IRegionBehaviorFactory : IEnumerable<string>
    {
        void AddIfMissing(string behaviorKey, Type behaviorType);
        bool ContainsKey(string behaviorKey);
        IRegionBehavior CreateFromKey(string key);
    }

    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
        private readonly IServiceLocator m_ServiceLocator;
        private readonly Dictionary<string, Type> m_Types = new Dictionary<string, Type>();

        public RegionBehaviorFactory(IServiceLocator serviceLocator)
        {
            m_ServiceLocator = serviceLocator;
        }

        public void AddIfMissing(string behaviorKey, Type behaviorType)
        {
            if (!typeof(IRegionBehavior).IsAssignableFrom(behaviorType))
            {
                throw new ArgumentException(behaviorType + " does not implement IRegionBehavior.", "behaviorType");
            }
            if (!m_Types.ContainsKey(behaviorKey))
            {
                m_Types.Add(behaviorKey, behaviorType);
            }
        }

        public bool ContainsKey(string behaviorKey) { return m_Types.ContainsKey(behaviorKey); }

        public IRegionBehavior CreateFromKey(string key)
        {
            // In this stub an unknown key throws KeyNotFoundException from the dictionary, unlike
            // Prism 4, which throws ArgumentException.
            return (IRegionBehavior)m_ServiceLocator.GetInstance(m_Types[key]);
        }

        public IEnumerator<string> GetEnumerator() { return m_Types.Keys.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
