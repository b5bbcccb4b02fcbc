using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    /// <summary>
    /// Published by ApplicationDataContext when its connection string changes; the payload is the new connection string (empty when detached).
    /// </summary>
    public class ConnectionStringChangedEvent : CompositePresentationEvent<string>
    {
    }
}
