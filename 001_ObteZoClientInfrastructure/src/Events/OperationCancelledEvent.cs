using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    /// <summary>
    /// Published when the user cancels the running restore or save to disk operation.
    /// </summary>
    public class OperationCancelledEvent : CompositePresentationEvent<bool>
    {
    }
}
