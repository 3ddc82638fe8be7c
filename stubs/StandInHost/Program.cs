// Starts the stand-in host for Consul and Elasticsearch at the address given (default http://127.0.0.1:8500/).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://127.0.0.1:8500/";
            using (var host = new StandInHost(address))
            {
                host.Start();
                Console.WriteLine($"Stand-in host for Consul and Elasticsearch listening on {host.Address}");
                await Task.Delay(Timeout.Infinite);
            }
        }
    }
}
