/*
 * Runs EventLogger and EventLogQuery against an in-process StandInHost on a free loopback port,
 * whose address serves as both the Consul and the Elasticsearch endpoint. The first test logs two
 * events and then checks directly through a NEST client what was stored. The second test logs
 * three events and checks the HTML that the query methods return.
 */
using System.Linq;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.Logging;
using Nest;
using StandIn;
using Xunit;

namespace Common.ServiceInfrastructure.Tests
{
    public class LoggingTests
    {
        public class OrderPlaced
        {
            public string ID { get; set; }
            public string referenceNumber { get; set; }
            public string header { get; set; }
            /// <summary>
            /// ShipTo is a nested object, so its value is expected as compact encoded JSON in the
            /// HTML row.
            /// </summary>
            public Address ShipTo { get; set; }
        }

        public class OrderShipped
        {
            public string ID { get; set; }
            public string referenceNumber { get; set; }
        }

        public class Address
        {
            public string City { get; set; }
        }

        [Fact]
        public async Task EventLogger_LogsEachEventTypeIntoItsIndexUnderTheGroupAlias()
        {
            using (var host = new StandInHost(StandInHost.FreeLoopbackAddress()))
            {
                host.Start();
                var eventLogger = new EventLogger("orders", host.Address);

                await eventLogger.LogEvent(new OrderPlaced { ID = "1", referenceNumber = "R1" });
                await eventLogger.LogEvent(new OrderPlaced { ID = "2", referenceNumber = "R1" });

                var client = new ElasticClient(new ConnectionSettings(host.Address));
                // This asserts that the event type is stored in an index named order-placed and
                // that the group name passed to EventLogger is an alias of it.
                Assert.True(client.Indices.AliasExists("orders", a => a.Index("order-placed")).Exists);
                // Both logged events carry reference number R1, so the term query must return
                // exactly two hits.
                var hits = client.Search<object>(s => s.Index("order-placed").Query(q => q.Term("referenceNumber", "R1"))).Hits;
                Assert.Equal(2, hits.Count);
            }
        }

        [Fact]
        public async Task EventLogQuery_ReadsTheMatchingEventsBackAsHtml()
        {
            using (var host = new StandInHost(StandInHost.FreeLoopbackAddress()))
            {
                host.Start();
                var eventLogger = new EventLogger("orders", host.Address);
                await eventLogger.LogEvent(new OrderPlaced
                {
                    ID = "1",
                    referenceNumber = "R1",
                    header = "<b>rush</b>",
                    ShipTo = new Address { City = "Oslo" }
                });
                await eventLogger.LogEvent(new OrderShipped { ID = "1", referenceNumber = "R1" });
                await eventLogger.LogEvent(new OrderShipped { ID = "2", referenceNumber = "R2" });
                // Only the test assembly is passed, and it declares the nested event types.
                var eventLogQuery = new EventLogQuery("orders", host.Address, new[] { typeof(LoggingTests).Assembly });

                // ID 1 matches the OrderPlaced event and the first OrderShipped event, so two HTML
                // fragments are expected.
                var byID = await eventLogQuery.GetByID("1", "orders");
                var byReferenceNumber = await eventLogQuery.GetByReferenceNumber("R2");

                Assert.Equal(2, byID.Count());
                // The header value is HTML-encoded inside the header element, and ShipTo appears
                // as encoded compact JSON.
                Assert.Contains(byID, html => html.StartsWith("<h3>order placed: OrderPlaced</h3><header>&lt;b&gt;rush&lt;/b&gt;</header>")
                    && html.Contains("<tr><th>ShipTo</th><td>{&quot;City&quot;:&quot;Oslo&quot;}</td></tr>"));
                // OrderShipped has no header property, so the table follows the h3 directly.
                Assert.Contains(byID, html => html.StartsWith("<h3>order shipped: OrderShipped</h3><table>"));
                // R2 belongs only to the second OrderShipped event, whose ID is 2.
                Assert.Single(byReferenceNumber, html => html.Contains("<tr><th>ID</th><td>2</td></tr>"));
                // R3 was never logged, so the result is empty rather than an error.
                Assert.Empty(await eventLogQuery.GetByReferenceNumber("R3"));
            }
        }
    }
}
