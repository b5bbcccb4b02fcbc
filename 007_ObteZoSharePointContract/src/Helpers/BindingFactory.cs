/*
 * Builds a named-pipe WCF binding with transport security off, ten-day timeouts and every size
 * limit and reader quota raised to int.MaxValue.
 */
using System;
using System.ServiceModel;
using System.Xml;

namespace ObteZo.SharePoint.Contract.Helpers
{
    public static class BindingFactory
    {
        public static NetNamedPipeBinding CreateBinding()
        {
            // MaxBufferSize matches MaxReceivedMessageSize, as WCF requires in buffered transfer
            // mode; a lower limit would reject larger messages.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                CloseTimeout = TimeSpan.FromDays(10),
                OpenTimeout = TimeSpan.FromDays(10),
                ReceiveTimeout = TimeSpan.FromDays(10),
                SendTimeout = TimeSpan.FromDays(10),
                MaxBufferPoolSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxStringContentLength = int.MaxValue
                }
            };

            return binding;
        }
    }
}
