/*
 * Plain, settable implementation of the discovery settings, carrying only the Consul address.
 */
using System;

namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public class ServiceDiscoveryConfiguration : IServiceDiscoveryConfiguration
    {
        public Uri ConsulUri { get; set; }
    }
}
