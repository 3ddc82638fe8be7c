/*
 * Registers and deregisters this service with a Consul agent, using the name, address,
 * health-check URL and Consul address from configuration. Each call opens its own Consul client
 * and disposes it afterwards. The id built in the constructor is shared by both calls, so
 * deregistering removes the entry that registering made.
 */
using System;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.ConfigurationParts;
using Consul;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceRegistrar : IServiceRegistrar
    {
        private readonly Action<ConsulClientConfiguration> _consulConfiguration;
        private readonly Uri _serviceHealthCheckUri;
        private readonly Uri _serviceUri;
        private readonly string _serviceID;
        private readonly string _serviceName;

        public ServiceRegistrar(IServiceRegistrationConfiguration configuration)
        {
            _serviceName = configuration.ServiceName;
            _serviceUri = configuration.ServiceUri;
            _serviceHealthCheckUri = configuration.ServiceHealthCheckUri;
            //concated name is so that Consul doesn't consider any new deployment of the service a completly new service
            //and keeps the old entry in the service catalog. Only work during development really.
            _serviceID = $"{_serviceName}_{configuration.ServiceVersion}_{_serviceUri.Port}";
            // Applied to each new ConsulClient, where it only sets the Consul address.
            _consulConfiguration = (config) =>
            {
                config.Address = configuration.ConsulUri;
            };

        }

        public async Task RegisterThisService(double secondsToDeregisterIfFailing = 120)
        {
            Console.Write("Registering service with Consul...");

            using (var client = new ConsulClient(_consulConfiguration))
            {
                var registration = new AgentServiceRegistration()
                {
                    ID = _serviceID,
                    Name = _serviceName,
                    Port = _serviceUri.Port,
                    Address = $"{_serviceUri.Scheme}://{_serviceUri.Host}",
                    Check = new AgentServiceCheck
                    {
                        HTTP = _serviceHealthCheckUri.AbsoluteUri,
                        Timeout = TimeSpan.FromSeconds(3),
                        Interval = TimeSpan.FromSeconds(15),
                        Status = HealthStatus.Passing,
                        DeregisterCriticalServiceAfter = TimeSpan.FromSeconds(secondsToDeregisterIfFailing),
                    }
                };

                await client.Agent.ServiceRegister(registration);
            }

            Console.WriteLine("ok");
        }

        public async Task DeregisterThisService()
        {
            using (var client = new ConsulClient(_consulConfiguration))
                await client.Agent.ServiceDeregister(_serviceID);
        }
    }
}
