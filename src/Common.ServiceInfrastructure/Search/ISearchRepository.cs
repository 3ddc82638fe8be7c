/*
 * Contract for reading a searchable object by id, with a default when absent, and for adding or
 * updating one.
 */
using System.Threading.Tasks;
using Common.Support;
using Nest;

namespace Common.ServiceInfrastructure.Search
{
    public interface ISearchRepository
    {
        Task<T> GetSearchableObjectOrDefault<T>(string id) where T : class, new();
        Task AddOrUpdateSearchableObject<T>(T searchableObject)
            where T : class;
    }
}
