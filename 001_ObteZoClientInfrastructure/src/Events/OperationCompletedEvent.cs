using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    /// <summary>
    /// Published when a restore or save to disk operation has ended (finished, failed or cancelled).
    /// </summary>
    public class OperationCompletedEvent : CompositePresentationEvent<bool>
    {
    }
}
