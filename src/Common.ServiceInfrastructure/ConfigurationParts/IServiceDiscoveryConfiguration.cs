/*
 * Base settings for service discovery, holding the Consul address shared by the registration and
 * search settings.
 */
using System;

namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public interface IServiceDiscoveryConfiguration
    {
        Uri ConsulUri { get; set; }
    }
}
