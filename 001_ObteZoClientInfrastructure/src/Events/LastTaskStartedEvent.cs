using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    /// <summary>
    /// Published when the last task of a restore or save to disk operation starts.
    /// </summary>
    public class LastTaskStartedEvent : CompositePresentationEvent<bool>
    {
    }
}
