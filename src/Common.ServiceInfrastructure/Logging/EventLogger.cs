/*
 * Writes events to Elasticsearch, one index per event type, and joins each index to a shared group
 * alias so all event types can be searched together. Each call creates a fresh client and derives
 * the index name from the event type's name. It creates the index with an automapped mapping if it
 * is missing, and adds the alias if that is missing. Finally it stores the event under a newly
 * generated GUID id, so logging the same object twice yields two documents.
 */
using System;
using System.Threading.Tasks;
using Humanizer;
using Nest;

namespace Common.ServiceInfrastructure.Logging
{
    public class EventLogger : IEventLogger
    {
        private readonly ConnectionSettings _connectionSettings;
        private readonly string _groupNameAlias;

        public EventLogger(string groupNameAlias, Uri elasticSearchUri)
        {
            _groupNameAlias = groupNameAlias;

            _connectionSettings = ElasticConnectionFactory.GetDefaultConnectionSettings(elasticSearchUri);
        }

        public async Task LogEvent<TEvent>(TEvent eventObject)
            where TEvent : class
        {
            var client = new ElasticClient(_connectionSettings);

            var indexName = typeof(TEvent).Name.Underscore().Dasherize();

            // Any exception from the existence check is swallowed and leaves the response null,
            // which the next step treats as the index not existing, so creation is attempted.
            ExistsResponse indexExistsResponse = null;
            try
            {
                indexExistsResponse = client.Indices.Exists(new IndexExistsRequest(Indices.Parse(indexName)));
            }
            catch
            {
            }

            if (indexExistsResponse == null || !indexExistsResponse.Exists)
            {
                await client.Indices.CreateAsync(indexName, index => index
                    .Index(indexName)
                    .Mappings(ms => ms.Map<TEvent>(x => x.AutoMap())));
            }

            if ((await client.Indices.AliasExistsAsync(new AliasExistsRequest(Indices.Parse(indexName), Names.Parse(_groupNameAlias))))
                .Exists == false)
            {
                await client.Indices.BulkAliasAsync(a => a.Add(add => add
                    .Index(indexName)
                    .Alias(_groupNameAlias)));
            }

            await client.IndexAsync(eventObject, idx => idx.Index(indexName).Id(new Id(Guid.NewGuid().ToString())));
        }
    }
}
