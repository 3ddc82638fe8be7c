/*
 * Search settings: a settable Consul address plus the fixed alias name "omnisearch".
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using System;

namespace Common.ServiceInfrastructure
{
    public class SearchConfiguration : ISearchConfiguration, IServiceDiscoveryConfiguration
    {
        public Uri ConsulUri { get; set; }

        public string OmniSearchAliasName => "omnisearch";
    }
}
