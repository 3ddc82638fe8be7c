/*
 * Registers a processor with a Consul agent under a TTL health check, keeps that check passing,
 * and removes the registration. The constructor fixes the service ID and a callback that points
 * each new ConsulClient at the configured address, and every method opens and disposes its own
 * client. RegisterThisService has to run first so that the check exists. After that, PassTTL has
 * to be called more often than the TTL, or Consul marks the service critical and later deregisters
 * it.
 */
using Consul;
using Common.ServiceInfrastructure.ConfigurationParts;
using System;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class ProcessorRegistrar : IProcessorRegistrar, IServiceRegistrar
    {
        private readonly Action<ConsulClientConfiguration> _consulConfiguration;
        private readonly string _processorName;
        private readonly string _serviceID;
        private readonly TimeSpan _timeToLive;

        public ProcessorRegistrar(IProcessorRegistrationConfiguration configuration)
        {            
            _processorName = configuration.ProcessorName;
            _timeToLive = configuration.TimeToLive;
            // Name and version form the ID, so "indexer" and "2.1" give "indexer_2.1" and
            // different versions register as separate instances.
            _serviceID = $"{_processorName}_{configuration.ProcessorVersion}";
            _consulConfiguration = (ConsulClientConfiguration config) =>
            {
                config.Address = configuration.ConsulUri;
            };            
        }

        #region interface methods
        public async Task RegisterThisService(double secondsToDeregisterIfFailing = 0)
        {
            Console.Write("Registering service with Consul...");
            // Zero or negative means use the default of 3.3 TTLs, so a 10 s TTL yields 33 s before
            // a critical service is removed.
            if (secondsToDeregisterIfFailing <= 0)
                secondsToDeregisterIfFailing = _timeToLive.TotalSeconds * 3.3; //give a third for any hiccups, and one cycle itself
                                
            using (var client = new ConsulClient(_consulConfiguration))
            {
                await client.Agent.ServiceRegister(new AgentServiceRegistration
                {
                    ID = _serviceID,
                    Name = _processorName,
                    Check = new AgentServiceCheck()
                    {
                        TTL = _timeToLive,
                        Status = HealthStatus.Passing,
                        DeregisterCriticalServiceAfter = TimeSpan.FromSeconds(secondsToDeregisterIfFailing)
                    }
                });

                await Task.Delay(500); //allow time before PassTTL casts service records

                // "service:" plus the ID addresses the check Consul creates for a service
                // registration.
                await client.Agent.PassTTL($"service:{_serviceID}", "PASS at registration");
            }
            Console.WriteLine("ok");
        }

        public async Task DeregisterThisService()
        {
            using (var client = new ConsulClient(_consulConfiguration))
            {
                await client.Agent.ServiceDeregister(_serviceID);
            }          
        }

        public async Task PassTTL()
        {
            using (var client = new ConsulClient(_consulConfiguration))
            {
                await client.Agent.PassTTL($"service:{_serviceID}", $"PASS at {DateTime.Now}");
            }
        }
        #endregion
    }
}
