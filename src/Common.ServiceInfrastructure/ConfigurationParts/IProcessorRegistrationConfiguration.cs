/*
 * Extends the Consul discovery settings with the name, version and time-to-live a processor
 * registers under.
 */
using System;

namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public interface IProcessorRegistrationConfiguration : IServiceDiscoveryConfiguration
    {
        string ProcessorName { get; set; }
        string ProcessorVersion { get; set; }
        TimeSpan TimeToLive { get; set; }
    }
}
