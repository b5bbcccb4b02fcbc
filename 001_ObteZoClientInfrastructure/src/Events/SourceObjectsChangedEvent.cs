/*
 * Prism aggregator event that carries one integer payload to its subscribers.
 */
using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    public class SourceObjectsChangedEvent : CompositePresentationEvent<int>
    {
    }
}
