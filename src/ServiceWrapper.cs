using System;
using System.ServiceModel;
using System.Xml;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the WCF channel to net.tcp://address/service, where address is the server's host:port.
    /// net.tcp carries the session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(String address, String service)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            // Data packets of a few hundred KB must arrive; the defaults stop a byte array at 16 KB.
            binding.MaxReceivedMessageSize = binding.MaxBufferSize = Int32.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            ChannelFactory<T> factory = new ChannelFactory<T>(binding,
                new EndpointAddress("net.tcp://" + address + "/" + service));
            Channel = factory.CreateChannel();
            // The factory serves this one channel, and goes with it when it is closed or aborted.
            ((ICommunicationObject)Channel).Closed += delegate { factory.Abort(); };
        }
    }
}
