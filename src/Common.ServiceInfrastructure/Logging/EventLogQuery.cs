/*
 * Reads logged events back out of Elasticsearch and renders each hit as an HTML string. Both
 * public lookups build a term query and hand it to one shared routine. The ID lookup searches the
 * index or group named by the caller, and the reference-number lookup searches the alias given at
 * construction. That routine runs the search and maps each hit's index name back to a type found
 * in the supplied assemblies. It then converts the hit's JSON source to HTML, with that type's
 * info passed as the header.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Common.Support;
using Common.Support.Extensions;
using Humanizer;
using Nest;
using Newtonsoft.Json.Linq;

namespace Common.ServiceInfrastructure.Logging
{
    public class EventLogQuery
    {
        private readonly IConnectionSettingsValues _connectionSettings;
        private readonly string _aliasName;
        private readonly TypeFinder _typeFinder;

        public EventLogQuery(string aliasName, Uri elasticSearchUri, Assembly[] typeLookupAssemblies)
        {
            _aliasName = aliasName;
            _connectionSettings = new ConnectionSettings(elasticSearchUri);
            _typeFinder = new TypeFinder(typeLookupAssemblies);
        }

        public async Task<IEnumerable<string>> GetByID(string id, string eventGroupName)
        {
            var search = new SearchRequest(eventGroupName)
            {
                Query = new TermQuery { Field = "ID", Value = id}
            };

            return await ListHtmlEvents(search);
        }

        public async Task<IEnumerable<string>> GetByReferenceNumber(string referenceNumber)
        {
            var search = new SearchRequest(_aliasName)
            {
                Query = new TermQuery { Field = "referenceNumber", Value = referenceNumber }
            };

            return await ListHtmlEvents(search);
        }

        private async Task<IEnumerable<string>> ListHtmlEvents(SearchRequest search, TypeInfo eventTypeInfo = null, string headerTagPropertyName = "header")
        {
            var client = new ElasticClient(_connectionSettings);

            var result = await client.SearchAsync<object>(search);
            var events = new List<string>();
            foreach (var hit in result.Hits)
            {
                var source = hit.Source;
                // The humanized index name becomes the HTML title, while the raw name is matched
                // against each type name run through Underscore then Dasherize. For example,
                // ServiceRequestLogEntry becomes service_request_log_entry and then
                // service-request-log-entry.
                var index = hit.Index.Humanize();
                var type = hit.Index; //EventLogger names each index after its event type's Name
                var eventType = _typeFinder.FindType(t => t.Name.Underscore().Dasherize() == type);
                var json = JObject.FromObject(source);
                var html = json.ToHTML(index, header: eventType.GetTypeInfo(), headerTagPropertyName: headerTagPropertyName);
                events.Add(html);
            }
            return events;
        }
    }

}
