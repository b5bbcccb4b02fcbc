using Microsoft.Practices.Prism.Events;

namespace ObteZo.ClientInfrastructure.Events
{
    /// <summary>
    /// Published by the shell when the application exits, so subscribers can let go of their subscriptions.
    /// </summary>
    public class ApplicationExitEvent : CompositePresentationEvent<bool>
    {
    }
}
