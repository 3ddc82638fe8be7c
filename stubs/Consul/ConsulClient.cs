// Stand-in for the Consul .NET client, which cannot be had here: only the members that
// Common.ServiceInfrastructure calls, each a real request to Consul's HTTP API at Address.
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Consul
{
    public class ConsulClientConfiguration
    {
        public Uri Address { get; set; }
    }

    public class ConsulClient : IDisposable
    {
        private readonly HttpClient _httpClient;

        public ConsulClient(Action<ConsulClientConfiguration> configure)
        {
            var configuration = new ConsulClientConfiguration();
            configure(configuration);
            _httpClient = new HttpClient { BaseAddress = configuration.Address };
            Agent = new Agent(_httpClient);
            Health = new Health(_httpClient);
        }

        public Agent Agent { get; }

        public Health Health { get; }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }

    public class Agent
    {
        private readonly HttpClient _httpClient;

        internal Agent(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// This stub returns a plain Task, while the Consul .NET client's ServiceRegister returns a
        /// WriteResult and also accepts a CancellationToken.
        /// </summary>
        public async Task ServiceRegister(AgentServiceRegistration service)
        {
            var check = service.Check;
            var body = new
            {
                service.ID,
                service.Name,
                service.Address,
                service.Port,
                Check = check == null ? null : new
                {
                    check.HTTP,
                    TTL = ToDuration(check.TTL),
                    Interval = ToDuration(check.Interval),
                    Timeout = ToDuration(check.Timeout),
                    Status = check.Status?.Status,
                    DeregisterCriticalServiceAfter = ToDuration(check.DeregisterCriticalServiceAfter)
                }
            };
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            await Send(HttpMethod.Put, "v1/agent/service/register", content);
        }

        public async Task ServiceDeregister(string serviceID)
        {
            await Send(HttpMethod.Put, $"v1/agent/service/deregister/{Uri.EscapeDataString(serviceID)}");
        }

        public async Task PassTTL(string checkID, string note)
        {
            await Send(HttpMethod.Put, $"v1/agent/check/pass/{Uri.EscapeDataString(checkID)}?note={Uri.EscapeDataString(note)}");
        }

        private async Task Send(HttpMethod method, string path, HttpContent content = null)
        {
            using (var response = await _httpClient.SendAsync(new HttpRequestMessage(method, path) { Content = content }))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        private static string ToDuration(TimeSpan? duration)
        {
            return duration.HasValue ? $"{(long)duration.Value.TotalMilliseconds}ms" : null;
        }
    }

    public class Health
    {
        private readonly HttpClient _httpClient;

        internal Health(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<QueryResult<ServiceEntry[]>> Service(string service, string tag, bool passingOnly)
        {
            var query = (tag == null ? "" : $"&tag={Uri.EscapeDataString(tag)}") + (passingOnly ? "&passing=1" : "");
            using (var response = await _httpClient.GetAsync($"v1/health/service/{Uri.EscapeDataString(service)}?{query.TrimStart('&')}"))
            {
                response.EnsureSuccessStatusCode();
                return new QueryResult<ServiceEntry[]>
                {
                    StatusCode = response.StatusCode,
                    Response = JsonConvert.DeserializeObject<ServiceEntry[]>(await response.Content.ReadAsStringAsync())
                };
            }
        }
    }

    public class QueryResult<T>
    {
        public HttpStatusCode StatusCode { get; set; }

        public T Response { get; set; }
    }

    public class ServiceEntry
    {
        /// <summary>
        /// This stub carries only Service, while the Consul .NET client's ServiceEntry also has
        /// Node and Checks.
        /// </summary>
        public AgentService Service { get; set; }
    }

    public class AgentService
    {
        public string Address { get; set; }

        public int Port { get; set; }
    }

    public class AgentServiceRegistration
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public AgentServiceCheck Check { get; set; }
    }

    public class AgentServiceCheck
    {
        public string HTTP { get; set; }

        public TimeSpan? TTL { get; set; }

        public TimeSpan? Interval { get; set; }

        public TimeSpan? Timeout { get; set; }

        public HealthStatus Status { get; set; }

        public TimeSpan? DeregisterCriticalServiceAfter { get; set; }
    }

    public class HealthStatus
    {
        /// <summary>
        /// This stub defines only Passing; the Consul .NET client's HealthStatus also offers
        /// Warning, Critical, Maintenance and Any.
        /// </summary>
        public static readonly HealthStatus Passing = new HealthStatus("passing");

        private HealthStatus(string status)
        {
            Status = status;
        }

        public string Status { get; }
    }
}
