namespace ObteZo.ClientInfrastructure.Models
{
    /// <summary>
    /// Waiting and Progress are in-flight states, and the other three are outcomes; values number
    /// from 0 in declaration order, so reordering members changes them.
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// The operation is waiting in a queue.
        /// </summary>
        Waiting,

        /// <summary>
        /// The operation is currently being performaed
        /// </summary>
        Progress,

        /// <summary>
        /// The operation Failed.
        /// </summary>
        Error,

        /// <summary>
        /// The operation was cancelled.
        /// </summary>
        Canceled,

        /// <summary>
        /// The operation Completed (Successfully).
        /// </summary>
        Completed
    }
}
