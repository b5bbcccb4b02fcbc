/*
 * Carries a success flag, database name and message together.
 */
namespace ObteZo.Framework
{
    public struct SmoResult
    {
        public bool Success { get; set; }

        public string DatabaseName { get; set; }

        public string Message { get; set; }
    }
}
