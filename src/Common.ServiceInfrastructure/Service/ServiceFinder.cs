/*
 * Resolves a service name to an address by asking a Consul agent for instances that pass their
 * health checks and taking the first one. ServiceQueryRunner calls it before every request, and a
 * missing or unusable instance surfaces as ServiceNotAvailableException.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Consul;

namespace Common.ServiceInfrastructure.Service
{

    internal class ServiceFinder
    {
        private readonly Action<ConsulClientConfiguration> _consulConfiguration;
        private readonly Uri _consulUri;

        public ServiceFinder(IServiceDiscoveryConfiguration configuration)
        {
            _consulUri = configuration.ConsulUri;
            // The delegate captures the configured agent address, so each ConsulClient built in
            // GetServiceUrl talks to the same agent.
            _consulConfiguration = (config) =>
            {
                config.Address = _consulUri;
            };
        }

        public async Task<string> GetServiceUrl(string serviceName)
        {
            using (var client = new ConsulClient(_consulConfiguration))
            {
                // A null tag means no tag filter, and true limits the reply to instances passing
                // their health checks.
                var response = await client.Health.Service(serviceName, null, true);
                // Only the first healthy instance is used; an empty list leaves endpoint null
                // through the null-conditional chain.
                var endpoint = response?.Response?.FirstOrDefault()?.Service;

                // No response, a non-OK status, no instance and an empty address all end in the
                // same exception.
                if (response == null
                    || response.StatusCode != HttpStatusCode.OK
                    || string.IsNullOrEmpty(endpoint?.Address))
                {
                    throw new ServiceNotAvailableException(serviceName, _consulUri);
                }

                // A port of zero or less is treated as not registered, so the address is returned
                // as it stands.
                if (endpoint.Port > 0)
                {
                    return new UriBuilder(endpoint.Address).WithPort(endpoint.Port).Uri.AbsoluteUri;
                }

                // GetServiceUri must be able to parse this raw address as an absolute URI.
                return endpoint.Address;
            }
        }

        public async Task<Uri> GetServiceUri(string serviceName)
        {
            var serviceUrl = await GetServiceUrl(serviceName);
            return new Uri(serviceUrl);
        }
    }

    /// <summary>
    /// No message is passed to the base class, so the details live only in the two properties.
    /// </summary>
    public class ServiceNotAvailableException : Exception
    {
        public string ServiceName { get; }

        public Uri SearchedConsulUri { get; }

        public ServiceNotAvailableException(string serviceName, Uri searchedConsulUri)
        {
            ServiceName = serviceName;
            SearchedConsulUri = searchedConsulUri;
        }

    }

}
