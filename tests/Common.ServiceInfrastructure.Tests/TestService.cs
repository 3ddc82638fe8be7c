/*
 * Runs an HttpListener on its own free loopback address next to a started StandInHost, with a
 * ServiceConfiguration pointing at both and a ServiceRegistrar built from it. Serve handles one
 * request at a time and reads Status, HealthStatus and Reply only when answering, so a test may
 * change them between calls. Dispose closes the listener before the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.Service;
using StandIn;

namespace Common.ServiceInfrastructure.Tests
{
    // A stand-in host and a small HTTP service with its registrar: the service records each request
    // and answers with the status and reply that the test sets, and its health route with HealthStatus.
    internal class TestService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestService(string name)
        {
            Host = new StandInHost(StandInHost.FreeLoopbackAddress());
            Host.Start();
            var address = StandInHost.FreeLoopbackAddress();
            _listener.Prefixes.Add(address);
            _listener.Start();
            // The loop's task is discarded; closing the listener in Dispose ends the loop with an
            // exception that nothing observes.
            _ = Serve();
            // "health" resolves against the listener's root address, so health checks arrive with
            // RawUrl "/health", the exact value Serve tests for.
            Configuration = new ServiceConfiguration
            {
                ServiceName = name,
                ServiceVersion = "1.0",
                ServiceUri = new Uri(address),
                ServiceHealthCheckUri = new Uri(new Uri(address), "health"),
                ConsulUri = Host.Address
            };
            Registrar = new ServiceRegistrar(Configuration);
        }

        public StandInHost Host { get; }

        public ServiceConfiguration Configuration { get; }

        public ServiceRegistrar Registrar { get; }

        public int Status { get; set; } = 200;

        public int HealthStatus { get; set; } = 200;

        public string Reply { get; set; } = "";

        public List<string> Requests { get; } = new List<string>();

        public void Dispose()
        {
            _listener.Close();
            Host.Dispose();
        }

        private async Task Serve()
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var health = context.Request.RawUrl == "/health";
                if (!health)
                {
                    // TrimEnd drops the trailing space left by an empty body, so a GET is recorded
                    // as "GET /orders/list/open/2".
                    Requests.Add($"{context.Request.HttpMethod} {context.Request.RawUrl} {body}".TrimEnd());
                }
                // The health route also gets the Reply body; only its status code differs.
                var bytes = Encoding.UTF8.GetBytes(Reply);
                context.Response.StatusCode = health ? HealthStatus : Status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
