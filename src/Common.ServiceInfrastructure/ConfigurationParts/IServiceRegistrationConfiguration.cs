/*
 * Extends the Consul discovery settings with the name, address, version and health-check address a
 * service registers under.
 */
using System;

namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public interface IServiceRegistrationConfiguration : IServiceDiscoveryConfiguration
    {
        string ServiceName { get; set; }
        Uri ServiceUri { get; set; }
        string ServiceVersion { get; set; }
        Uri ServiceHealthCheckUri { get; set; }
    }
}
