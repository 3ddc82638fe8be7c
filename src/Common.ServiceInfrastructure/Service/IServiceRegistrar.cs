/*
 * Contract for registering this service, deregistered after 120 failing seconds by default, and
 * for deregistering it.
 */
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public interface IServiceRegistrar
    {
        Task RegisterThisService(double secondsToDeregisterIfFailing = 120);
        Task DeregisterThisService();
    }
}
