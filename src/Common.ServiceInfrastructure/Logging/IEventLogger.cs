/*
 * Contract for storing an event object of any reference type in the event log.
 */
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Logging
{
    public interface IEventLogger
    {
        Task LogEvent<TEvent>(TEvent eventObject)
            where TEvent : class;
    }
}
