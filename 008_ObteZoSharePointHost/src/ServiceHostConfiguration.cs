/*
 * Builds the recovery service host around a single RecoveryService object that serves every call.
 * Each requested contract gets an endpoint on the same binding from BindingFactory and the same
 * configured address. Metadata is published by HTTP GET at a second configured address, and
 * exception details are turned on in faults. Nothing is opened here; Program opens the host and
 * logs these endpoints.
 */
using System.ServiceModel;
using System.ServiceModel.Description;

using ObteZo.SharePoint.Contract.Properties;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Service;
using System;
using System.Collections.Generic;

namespace ObteZo.SharePoint.Host
{
    class ServiceHostConfiguration
    {
        internal static ServiceHost CreateRecoveryServiceHost(params Type[] serviceContractTypes)
        {
            string xlLogicalAddress = Settings.Default.AddressSharePointRecoveryService;

            RecoveryService xlService = new RecoveryService();
            ServiceHost xlServiceHost = new ServiceHost(xlService);

            // The parameter type of AddEndpoints means this binding must be a NetNamedPipeBinding,
            // so all contracts share one named-pipe address.
            var xlBinding = BindingFactory.CreateBinding();
            AddEndpoints(serviceContractTypes, xlBinding, xlLogicalAddress, xlServiceHost);
            AddMexEndpoint(xlServiceHost);
            AddDebugEndpoint(xlServiceHost);

            return xlServiceHost;
        }

        private static void AddEndpoints(IEnumerable<Type> serviceContractTypes, NetNamedPipeBinding binding, string address, ServiceHost serviceHost)
        {
            foreach (var serviceContractType in serviceContractTypes)
            {
                serviceHost.AddServiceEndpoint(serviceContractType, binding, address);
            }
        }

        private static void AddMexEndpoint(ServiceHostBase serviceHost)
        {
            Uri xlMefAddress = new Uri(Settings.Default.AddressMef);

            ServiceMetadataBehavior xlMetadataBehavior = new ServiceMetadataBehavior
            {
                HttpGetEnabled = true,
                HttpGetUrl = xlMefAddress
            };

            serviceHost.Description.Behaviors.Add(xlMetadataBehavior);
        }

        private static void AddDebugEndpoint(ServiceHostBase serviceHost)
        {
            // Behaviors holds at most one behavior of each type, so an existing debug behavior is
            // updated rather than added again.
            ServiceDebugBehavior xlDebugBehaviour = serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (xlDebugBehaviour == null)
            {
                serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
            }
            else if (xlDebugBehaviour.IncludeExceptionDetailInFaults == false)
            {
                xlDebugBehaviour.IncludeExceptionDetailInFaults = true;
            }
        }
    }
}
