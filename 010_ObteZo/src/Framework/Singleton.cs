/*
 * Hands out one shared instance of T for each closed type, created by T's parameterless
 * constructor in a nested class's static field.
 */
namespace ObteZo.Framework
{
    public class Singleton<T> where T : class, new()
    {
        private class TImpl
        {
            internal static readonly T s_Instance = new T();
        }

        public static T Instance
        {
            get
            {
                return TImpl.s_Instance;
            }
        }
    }
}
