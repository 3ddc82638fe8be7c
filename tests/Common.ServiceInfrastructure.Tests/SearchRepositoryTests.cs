/*
 * Checks SearchRepository against a started StandInHost passed as its ConsulUri. A second add for
 * the same id replaces the first. Lookups for an unknown id, or for another type under the same
 * id, return an object whose properties are null rather than null itself.
 */
using System.Threading.Tasks;
using Common.ServiceInfrastructure.Search;
using StandIn;
using Xunit;

namespace Common.ServiceInfrastructure.Tests
{
    public class SearchRepositoryTests
    {
        public class Customer
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class Supplier
        {
            public string ID { get; set; }
        }

        [Fact]
        public async Task SearchRepository_KeepsOneObjectPerId()
        {
            using (var host = new StandInHost(StandInHost.FreeLoopbackAddress()))
            {
                host.Start();
                var searchRepository = new SearchRepository(new SearchConfiguration { ConsulUri = host.Address });

                await searchRepository.AddOrUpdateSearchableObject(new Customer { Id = 7, Name = "Ann" });
                await searchRepository.AddOrUpdateSearchableObject(new Customer { Id = 7, Name = "Bea" });

                Assert.Equal("Bea", (await searchRepository.GetSearchableObjectOrDefault<Customer>("7")).Name);
                // Dereferencing the result shows that a missing id is expected to give a non-null
                // default object, so the test would fail with an exception on a null result.
                Assert.Null((await searchRepository.GetSearchableObjectOrDefault<Customer>("8")).Name);
                Assert.Null((await searchRepository.GetSearchableObjectOrDefault<Supplier>("7")).ID);
            }
        }
    }
}
