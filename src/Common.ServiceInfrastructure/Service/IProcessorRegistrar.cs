/*
 * Service registration for processors, plus a call that passes the registration's TTL check.
 */
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public interface IProcessorRegistrar : IServiceRegistrar
    {
        Task PassTTL();
    }
}
