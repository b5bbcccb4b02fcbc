namespace ObteZo.Framework
{
    /// <summary>
    /// The Singleton design pattern definition, Simplified code.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        /// <summary>
        /// The nested class's static field is only initialized when Instance is first read, and the
        /// runtime runs that initialization once per T.
        /// </summary>
        private class TImpl
        {
            static internal readonly T s_Instance = new T();
        };

        public static T Instance
        {
            get
            {
                return TImpl.s_Instance;
            }
        }
    }
}
