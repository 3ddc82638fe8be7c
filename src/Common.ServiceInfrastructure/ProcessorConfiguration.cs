/*
 * Holds what a processor needs to register with Consul: the Consul address, its name and version,
 * and its health-check TTL.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using System;

namespace Common.ServiceInfrastructure
{
    public class ProcessorConfiguration : IProcessorRegistrationConfiguration, IServiceDiscoveryConfiguration
    {
        public Uri ConsulUri { get; set; }
        public string ProcessorName { get; set; }
        public string ProcessorVersion { get; set; }
        public TimeSpan TimeToLive { get; set; }
    }
}
