/*
 * Exercises service discovery and calls through a StandInHost that serves as the Consul endpoint,
 * started either directly or inside TestService. Each test registers first, since queries and
 * commands are expected to find the service only through the host. TestService.Requests then shows
 * the exact method, path and body that reached the service. A non-success HTTP status from the
 * service is expected as HttpRequestException. A failing health route or a deregistration is
 * expected as ServiceNotAvailableException, carrying the service name and the Consul address that
 * was searched.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.Service;
using StandIn;
using Xunit;

namespace Common.ServiceInfrastructure.Tests
{
    public class ServiceTests
    {
        public class Order
        {
            public string ID { get; set; }
            public int Quantity { get; set; }
        }

        [Fact]
        public async Task ServiceRegistrar_MakesTheServiceFindableUntilDeregistered()
        {
            using (var service = new TestService("orders"))
            {
                var queryRunner = new ServiceQueryRunner(service.Configuration);
                // The reply is read when the response is written, so setting it before registering
                // is enough; GetIntResultFromService is expected to parse the body "3" as 3.
                service.Reply = "3";

                await service.Registrar.RegisterThisService();
                Assert.Equal(3, await queryRunner.GetIntResultFromService("orders", "orders", "count", null));

                // Only the health route turns 503 here, while the count route still answers 200
                // with "3"; the failure is expected to come from the service no longer counting as
                // healthy.
                service.HealthStatus = 503;
                await Assert.ThrowsAsync<ServiceNotAvailableException>(
                    () => queryRunner.GetIntResultFromService("orders", "orders", "count", null));

                await service.Registrar.DeregisterThisService();
                var exception = await Assert.ThrowsAsync<ServiceNotAvailableException>(
                    () => queryRunner.GetIntResultFromService("orders", "orders", "count", null));
                Assert.Equal("orders", exception.ServiceName);
                Assert.Equal(service.Host.Address, exception.SearchedConsulUri);
            }
        }

        [Fact]
        public async Task ProcessorRegistrar_PassesItsTTLUntilDeregistered()
        {
            using (var host = new StandInHost(StandInHost.FreeLoopbackAddress()))
            {
                host.Start();
                var registrar = new ProcessorRegistrar(new ProcessorConfiguration
                {
                    ConsulUri = host.Address,
                    ProcessorName = "invoicer",
                    ProcessorVersion = "1.0",
                    TimeToLive = TimeSpan.FromSeconds(10)
                });

                await registrar.RegisterThisService();
                await registrar.PassTTL();
                await registrar.DeregisterThisService();

                // After deregistration the TTL pass is expected to fail at the HTTP level, unlike
                // the pass made while the processor was registered.
                await Assert.ThrowsAsync<HttpRequestException>(() => registrar.PassTTL());
            }
        }

        [Fact]
        public async Task ServiceQueryRunner_GetsFromTheServicesRoutes()
        {
            using (var service = new TestService("orders"))
            {
                await service.Registrar.RegisterThisService();
                var queryRunner = new ServiceQueryRunner(service.Configuration);

                service.Reply = "{\"ID\":\"A 1\",\"Quantity\":2}";
                // The parameter is expected to arrive as one escaped path segment: "A 1/x" becomes
                // "A%201%2Fx", so its space and slash do not split the route.
                var order = await queryRunner.GetResultFromService<Order>("orders", "orders", "get", "A 1/x");
                Assert.Equal(2, order.Quantity);
                service.Reply = "[{\"ID\":\"A1\"},{\"ID\":\"B2\"}]";
                // Several parameters are expected as successive path segments, so "open" and "2"
                // give /orders/list/open/2.
                var orders = await queryRunner.GetEnumerableResultFromService<Order>("orders", "orders", "list", "open", "2");
                Assert.Equal("B2", orders[1].ID);
                service.Reply = "{\"ID\":\"C3\"}";
                // Without a method name, this overload is expected to post the JSON body to the
                // path segment GET.
                var found = await queryRunner.GetResultFromServiceWithComplexParameters<Order>("orders", "orders", "{\"Quantity\":1}");
                Assert.Equal("C3", found.ID);
                // The result is ignored; only the recorded request is checked below.
                await queryRunner.GetResultFromServiceWithComplexParameters<Order>("orders", "orders", "search", "{}");

                Assert.Equal(new[]
                {
                    "GET /orders/get/A%201%2Fx",
                    "GET /orders/list/open/2",
                    "POST /orders/GET {\"Quantity\":1}",
                    "POST /orders/search {}"
                }, service.Requests);

                service.Status = 500;
                // A 500 from the service route is expected to surface as HttpRequestException even
                // though a reply body is still set.
                await Assert.ThrowsAsync<HttpRequestException>(() => queryRunner.GetResultFromService<Order>("orders", "orders", "get", "A1"));
            }
        }

        [Fact]
        public async Task ServiceExecuteCommand_PostsToTheServicesRoutes()
        {
            using (var service = new TestService("orders"))
            {
                await service.Registrar.RegisterThisService();
                var executeCommand = new ServiceExecuteCommand(service.Configuration);

                // Reply is still empty at this point, which is enough because PostToService reads
                // no result.
                await executeCommand.PostToService("orders", "orders", "cancel", "{\"ID\":\"A1\"}");
                service.Reply = "{\"ID\":\"B2\",\"Quantity\":5}";
                var placed = await executeCommand.PostToServiceWithResult<Order>("orders", "orders", "place", "{\"Quantity\":5}");

                Assert.Equal("B2", placed.ID);
                Assert.Equal(new[] { "POST /orders/cancel {\"ID\":\"A1\"}", "POST /orders/place {\"Quantity\":5}" }, service.Requests);

                service.Status = 409;
                // A 409 status is likewise expected to throw HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => executeCommand.PostToService("orders", "orders", "cancel", "{}"));
            }
        }
    }
}
