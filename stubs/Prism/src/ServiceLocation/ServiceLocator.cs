// Stand-in for the Common Service Locator (not the real library): the ambient locator that the
// bootstrapper sets and the client code asks for services.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Practices.ServiceLocation
{
    public interface IServiceLocator : IServiceProvider
    {
        object GetInstance(Type serviceType);
        object GetInstance(Type serviceType, string key);
        IEnumerable<object> GetAllInstances(Type serviceType);
        TService GetInstance<TService>();
        TService GetInstance<TService>(string key);
        IEnumerable<TService> GetAllInstances<TService>();
    }

    public delegate IServiceLocator ServiceLocatorProvider();

    public static class ServiceLocator
    {
        private static ServiceLocatorProvider s_Provider;

        public static IServiceLocator Current
        {
            get
            {
                if (s_Provider == null)
                {
                    throw new InvalidOperationException("ServiceLocationProvider must be set.");
                }
                return s_Provider();
            }
        }

        public static void SetLocatorProvider(ServiceLocatorProvider newProvider)
        {
            s_Provider = newProvider;
        }
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
        public ActivationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Maps the generic and non-generic calls onto two abstract lookups.
    /// </summary>
    public abstract class ServiceLocatorImplBase : IServiceLocator
    {
        public virtual object GetService(Type serviceType) { return GetInstance(serviceType, null); }
        public virtual object GetInstance(Type serviceType) { return GetInstance(serviceType, null); }

        public virtual object GetInstance(Type serviceType, string key)
        {
            try
            {
                return DoGetInstance(serviceType, key);
            }
            catch (Exception ex)
            {
                throw new ActivationException(string.Format("Activation error occurred while trying to get instance of type {0}, key \"{1}\"", serviceType.Name, key), ex);
            }
        }

        /// <summary>
        /// In this stub failures pass through unwrapped, unlike the Common Service Locator, which
        /// wraps them in ActivationException as GetInstance does.
        /// </summary>
        public virtual IEnumerable<object> GetAllInstances(Type serviceType) { return DoGetAllInstances(serviceType); }
        public virtual TService GetInstance<TService>() { return (TService)GetInstance(typeof(TService), null); }
        public virtual TService GetInstance<TService>(string key) { return (TService)GetInstance(typeof(TService), key); }
        public virtual IEnumerable<TService> GetAllInstances<TService>() { return GetAllInstances(typeof(TService)).Cast<TService>(); }

        protected abstract object DoGetInstance(Type serviceType, string key);
        protected abstract IEnumerable<object> DoGetAllInstances(Type serviceType);
    }
}
