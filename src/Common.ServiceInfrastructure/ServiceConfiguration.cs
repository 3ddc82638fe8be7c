/*
 * Settings for a hosted service: its name, version, address and health-check URI for registration,
 * the Consul address for discovery, and the fixed "omnisearch" search alias.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using System;

namespace Common.ServiceInfrastructure
{
    public class ServiceConfiguration : ISearchConfiguration, IServiceDiscoveryConfiguration, IServiceRegistrationConfiguration
    {
        public string OmniSearchAliasName => "omnisearch";
        public string ServiceName { get; set; }
        public Uri ServiceUri { get; set; }
        public string ServiceVersion { get; set; }
        public Uri ServiceHealthCheckUri { get; set; }
        public Uri ConsulUri { get; set; }
    }
}
