/*
 * Runs the library's service, processor, logging and search features one after another against the
 * address in the first argument, then prints an Order through CustomJsonSerializer. The service
 * part starts an OrderService, registers it, calls it through the query and command classes,
 * deregisters it, and then shows the exception that a later lookup raises. Each part awaits the
 * previous one, so a failure stops the rest.
 */
using System;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.Logging;
using Common.ServiceInfrastructure.Search;
using Common.ServiceInfrastructure.Service;

namespace Common.ServiceInfrastructure.Example
{
    /// <summary>
    /// Both logged OrderPlaced events below carry the reference number R-100, so one reference
    /// number has two events behind it.
    /// </summary>
    public class OrderPlaced
    {
        public string ID { get; set; }
        public string referenceNumber { get; set; }
        public string header { get; set; }
        public int Quantity { get; set; }
    }

    // Goes through every job of the library once against Consul and Elasticsearch at the address given.
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With no argument this is the local default Consul port; a malformed argument makes
            // the Uri constructor throw before anything runs.
            var consulUri = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:8500/");
            await RunServiceJobs(consulUri);
            await RunProcessorJobs(consulUri);
            await RunLoggingJobs(consulUri);
            await RunSearchJobs(consulUri);

            Console.WriteLine("CustomJsonSerializer:");
            new CustomJsonSerializer().Serialize(Console.Out, new Order { ID = "A1", Quantity = 1 });
            Console.WriteLine();
        }

        private static async Task RunServiceJobs(Uri consulUri)
        {
            // Disposing the OrderService closes its listener only after the service has been
            // deregistered below.
            using (var orderService = new OrderService())
            {
                orderService.Start();
                var configuration = new ServiceConfiguration
                {
                    ServiceName = "orders",
                    ServiceVersion = "1.0",
                    ServiceUri = orderService.Uri,
                    ServiceHealthCheckUri = new Uri(orderService.Uri, "health"),
                    ConsulUri = consulUri
                };
                var registrar = new ServiceRegistrar(configuration);
                await registrar.RegisterThisService();

                var queryRunner = new ServiceQueryRunner(configuration);
                // OrderService answers /orders/get/<id> with that ID and Quantity 2,
                // /orders/count/<x> with 3, and /orders/list/<x> with orders A1 and B2.
                var order = await queryRunner.GetResultFromService<Order>("orders", "orders", "get", "A1");
                Console.WriteLine($"Order {order.ID}: {order.Quantity}");
                Console.WriteLine($"Open orders: {await queryRunner.GetIntResultFromService("orders", "orders", "count", "open")}");
                foreach (var listed in await queryRunner.GetEnumerableResultFromService<Order>("orders", "orders", "list", "open"))
                {
                    Console.WriteLine($"Listed order {listed.ID}: {listed.Quantity}");
                }
                // OrderService reads Quantity from the JSON body, so this search returns order C3
                // with quantity 5.
                var found = await queryRunner.GetResultFromServiceWithComplexParameters<Order>("orders", "orders", "search", "{\"Quantity\":5}");
                Console.WriteLine($"Found order {found.ID}: {found.Quantity}");

                var executeCommand = new ServiceExecuteCommand(configuration);
                // The cancel route replies with an empty JSON string, so there is no result to
                // read.
                await executeCommand.PostToService("orders", "orders", "cancel", "{\"ID\":\"A1\"}");
                Console.WriteLine("Cancelled order A1");
                // The body's Quantity 7 comes back on order C3.
                var placed = await executeCommand.PostToServiceWithResult<Order>("orders", "orders", "place", "{\"Quantity\":7}");
                Console.WriteLine($"Placed order {placed.ID}: {placed.Quantity}");

                await registrar.DeregisterThisService();
                // Only ServiceNotAvailableException is caught, so any other failure of this lookup
                // ends Main.
                try
                {
                    await queryRunner.GetIntResultFromService("orders", "orders", "count", "open");
                }
                catch (ServiceNotAvailableException exception)
                {
                    Console.WriteLine($"After deregistering: {exception.ServiceName} is not available at {exception.SearchedConsulUri}");
                }
            }
        }

        private static async Task RunProcessorJobs(Uri consulUri)
        {
            // The processor is registered with a 30-second TTL, and PassTTL runs right after
            // registration, inside that window.
            var registrar = new ProcessorRegistrar(new ProcessorConfiguration
            {
                ConsulUri = consulUri,
                ProcessorName = "invoicer",
                ProcessorVersion = "1.0",
                TimeToLive = TimeSpan.FromSeconds(30)
            });
            await registrar.RegisterThisService();
            await registrar.PassTTL();
            Console.WriteLine("Processor invoicer passed its TTL");
            await registrar.DeregisterThisService();
            Console.WriteLine("Processor invoicer deregistered");
        }

        private static async Task RunLoggingJobs(Uri consulUri)
        {
            var eventLogger = new EventLogger("shop", consulUri);
            await eventLogger.LogEvent(new OrderPlaced { ID = "A1", referenceNumber = "R-100", header = "First order", Quantity = 1 });
            await eventLogger.LogEvent(new OrderPlaced { ID = "B2", referenceNumber = "R-100", header = "Second order", Quantity = 4 });
            await eventLogger.LogEvent(new ServiceRequestLogEntry { Method = "GET", Path = "/orders/get/A1", Timestamp = DateTime.UtcNow });
            await eventLogger.LogEvent(new ErrorResponseLogEntry { Method = "POST", Path = "/orders/place", StatusCode = 500, Timestamp = DateTime.UtcNow });

            // The query is given both this assembly, which declares OrderPlaced, and the assembly
            // that declares EventLogger.
            var eventLogQuery = new EventLogQuery("shop", consulUri, new[] { typeof(Program).Assembly, typeof(EventLogger).Assembly });
            foreach (var html in await eventLogQuery.GetByID("A1", "shop"))
            {
                Console.WriteLine($"By ID A1: {html}");
            }
            foreach (var html in await eventLogQuery.GetByReferenceNumber("R-100"))
            {
                Console.WriteLine($"By reference number R-100: {html}");
            }
        }

        private static async Task RunSearchJobs(Uri consulUri)
        {
            var searchRepository = new SearchRepository(new SearchConfiguration { ConsulUri = consulUri });
            await searchRepository.AddOrUpdateSearchableObject(new Order { ID = "A1", Quantity = 1 });
            // The second write uses the same ID A1, which is the value GetSearchableId reads, so
            // the lookup below is expected to show the later quantity, 6.
            await searchRepository.AddOrUpdateSearchableObject(new Order { ID = "A1", Quantity = 6 });
            var stored = await searchRepository.GetSearchableObjectOrDefault<Order>("A1");
            Console.WriteLine($"Stored order {stored.ID}: {stored.Quantity}");
            var unknown = await searchRepository.GetSearchableObjectOrDefault<Order>("Z9");
            // The ?? prints (none) when the returned object has no ID.
            Console.WriteLine($"Unknown order: ID {unknown.ID ?? "(none)"}, quantity {unknown.Quantity}");
        }
    }
}
