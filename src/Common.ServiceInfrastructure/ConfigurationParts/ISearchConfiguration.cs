/*
 * Adds a read-only alias name used for searching to the Consul discovery settings.
 */
namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public interface ISearchConfiguration : IServiceDiscoveryConfiguration
    {
        string OmniSearchAliasName { get; }
    }
}
