// Stand-in for Prism 4's event aggregation (not the real library): one event object per event
// type, whose subscribers are called on the publishing thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Practices.Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> m_Events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (m_Events)
            {
                EventBase existing;
                if (!m_Events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType();
                    m_Events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// This stub has no Unsubscribe(SubscriptionToken), unlike Prism 4, where the token that
    /// Subscribe returns can remove the subscription.
    /// </summary>
    public class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
    }

    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private readonly List<KeyValuePair<SubscriptionToken, Action<TPayload>>> m_Subscriptions =
            new List<KeyValuePair<SubscriptionToken, Action<TPayload>>>();

        /// <summary>
        /// This stub keeps every subscriber alive through a strong reference, unlike Prism 4, whose
        /// Subscribe(Action) holds the delegate weakly by default, so a collected subscriber stops
        /// being called.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            var token = new SubscriptionToken();
            lock (m_Subscriptions)
            {
                m_Subscriptions.Add(new KeyValuePair<SubscriptionToken, Action<TPayload>>(token, action));
            }
            return token;
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (m_Subscriptions)
            {
                int index = m_Subscriptions.FindIndex(s => s.Value == subscriber);
                if (index >= 0)
                {
                    m_Subscriptions.RemoveAt(index);
                }
            }
        }

        public bool Contains(Action<TPayload> subscriber)
        {
            lock (m_Subscriptions)
            {
                return m_Subscriptions.Any(s => s.Value == subscriber);
            }
        }

        public void Publish(TPayload payload)
        {
            // A copy, so a subscriber may unsubscribe itself while being called.
            Action<TPayload>[] subscribers;
            lock (m_Subscriptions)
            {
                subscribers = m_Subscriptions.Select(s => s.Value).ToArray();
            }
            foreach (Action<TPayload> subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }
}
