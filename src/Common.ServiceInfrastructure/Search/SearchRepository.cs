/*
 * Stores and fetches objects in Elasticsearch, one index per object type named from the type, with
 * each index also joined to a shared alias from configuration. A write first ensures the index
 * exists and is mapped from the type, then ensures the alias, then stores the object under its own
 * id. A read looks up one id in the type's index.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Logging;
using Humanizer;
using Nest;

namespace Common.ServiceInfrastructure.Search
{
    public class SearchRepository : ISearchRepository
    {
        private readonly ConnectionSettings _connectionSettings;
        private readonly string _groupNameAlias;

        public SearchRepository(ISearchConfiguration configuration)
        {
            _connectionSettings = ElasticConnectionFactory.GetDefaultConnectionSettings(configuration.ConsulUri);
            _groupNameAlias = configuration.OmniSearchAliasName;
        }

        public async Task AddOrUpdateSearchableObject<T>(T searchableObject) where T : class
        {
            var elastic = new ElasticClient(_connectionSettings);
            // The type name is underscored then dasherized, so a type named ErrorResponseLogEntry
            // gets the index error-response-log-entry.
            var indexName = typeof (T).Name.Underscore().Dasherize();

            ExistsResponse indexInformation = null;

            //this is here because if this index doesn't exist, it will throw exception that doesn't seem to be able to catch
            try
            {
                indexInformation = elastic.Indices.Exists(new IndexExistsRequest(index: Indices.Parse(indexName)));
            }
            catch {}

            // A null here means the exists check threw; either way the index is created with a
            // mapping automapped from T's properties and attributes.
            if (indexInformation == null || !indexInformation.Exists)
            {
                await
                    elastic.Indices.CreateAsync(
                        index: indexName,
                        selector:
                            index =>
                                index.Index(indexName)
                                    .Mappings(ms => ms.Map<T>(x => x.AutoMap())));
            }

            var indexAliasInformation =
                await
                    elastic.Indices.AliasExistsAsync(
                        new AliasExistsRequest(index: Indices.Parse(indexName), name: Names.Parse(_groupNameAlias)));

            // The index is added to the shared alias only when not yet a member, so repeated
            // writes don't add it again.
            if (!indexAliasInformation.Exists)
            {
                await elastic.Indices.BulkAliasAsync(a => a.Add(add => add.Index(indexName).Alias(_groupNameAlias)));
            }

            // The id comes from the object itself, so writing an object with the same id again
            // replaces the stored document.
            await
                elastic.IndexAsync(searchableObject,
                    idx =>
                        idx.Index(indexName)
                            .Id(new Id(SearchableObjectExtensions.GetSearchableId(searchableObject))))
                ;
        }

        public async Task<T> GetSearchableObjectOrDefault<T>(string id) where T : class, new()
        {
            var elastic = new ElasticClient(_connectionSettings);
            var indexName = typeof (T).Name.Underscore().Dasherize();
            var result = await
                elastic.SearchAsync<T>(
                    s =>
                        s.Index(indexName)
                            .Query(q => q.Ids(i => i.Values(id))));

            // With no match, Hits is empty and value is null.
            var value = result.Hits.FirstOrDefault()?.Source;

            // A missing object comes back as a new T rather than null.
            return value ?? new T();
        }
    }
}
