// Stand-in host for a Consul agent and an Elasticsearch 7 node, neither of which can be had here.
// It serves, in memory at one address, the Consul agent and health routes and the Elasticsearch REST
// calls that Common.ServiceInfrastructure makes, answered in the shapes that Consul and Elasticsearch 7 use.
// A service's HTTP check is run when its health is asked for; a TTL check keeps the status of its last pass.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class StandInHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, JObject> _services = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _checks = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Index> _indices = new Dictionary<string, Index>();
        private readonly Dictionary<string, HashSet<string>> _aliases = new Dictionary<string, HashSet<string>>();

        public StandInHost(string address)
        {
            Address = new Uri(address);
            _listener.Prefixes.Add(Address.AbsoluteUri);
        }

        public Uri Address { get; }

        public static string FreeLoopbackAddress()
        {
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        public void Start()
        {
            _listener.Start();
            _ = Serve();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var request = context.Request;
                var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                var body = new StreamReader(request.InputStream).ReadToEnd();
                var (status, reply) = Route(request.HttpMethod, path, body, request.QueryString);

                var response = context.Response;
                response.StatusCode = status;
                // The Elastic product header goes on every reply here, including the Consul
                // routes, where a Consul agent sends none.
                response.Headers["X-elastic-product"] = "Elasticsearch";
                response.ContentType = "application/json";
                var bytes = request.HttpMethod == "HEAD" ? new byte[0] : Encoding.UTF8.GetBytes(reply);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        private (int, string) Route(string method, string[] path, string body, NameValueCollection query)
        {
            switch (method, path)
            {
                case ("PUT", ["v1", "agent", "service", "register"]):
                    return RegisterService(JObject.Parse(body));
                case ("PUT", ["v1", "agent", "service", "deregister", var serviceID]):
                    _services.Remove(serviceID);
                    _checks.Remove($"service:{serviceID}");
                    return (200, "");
                case ("PUT", ["v1", "agent", "check", "pass", var checkID]):
                    return PassCheck(checkID, query["note"]);
                case ("GET", ["v1", "health", "service", var serviceName]):
                    return (200, new JArray(_services
                        .Where(service => (string)service.Value["Name"] == serviceName)
                        .Where(service => query["tag"] == null || (service.Value["Tags"]?.Values<string>().Contains(query["tag"]) ?? false))
                        .Select(service => (service, status: CheckStatus(service.Key)))
                        .Where(entry => query["passing"] == null || entry.status == "passing")
                        .Select(entry => new JObject
                        {
                            ["Service"] = new JObject
                            {
                                ["ID"] = entry.service.Key,
                                ["Service"] = entry.service.Value["Name"],
                                ["Address"] = entry.service.Value["Address"] ?? "",
                                ["Port"] = entry.service.Value["Port"] ?? 0
                            },
                            ["Checks"] = new JArray(new JObject { ["ServiceID"] = entry.service.Key, ["Status"] = entry.status })
                        })).ToString());
                // The root reply is fixed: it always reports version 7.17.5 and has no cluster
                // name or UUID, which an Elasticsearch node would return.
                case ("GET", [""]):
                    return (200, new JObject
                    {
                        ["name"] = "stand-in",
                        ["version"] = new JObject { ["number"] = "7.17.5", ["build_flavor"] = "default" },
                        ["tagline"] = "You Know, for Search"
                    }.ToString());
                case ("HEAD", [var index]):
                    return _indices.ContainsKey(index) ? (200, "") : IndexNotFound(index);
                case ("PUT", [var index]):
                    return CreateIndex(index, body);
                case ("HEAD", [var index, "_alias", var alias]):
                    return _aliases.TryGetValue(alias, out var aliasIndices) && aliasIndices.Contains(index)
                        ? (200, "")
                        : (404, "");
                case ("POST", ["_aliases"]):
                    return AddAliases(JObject.Parse(body));
                case ("PUT", [var index, "_doc", var id]):
                    return IndexDocument(index, id, JObject.Parse(body));
                case ("POST" or "GET", [var target, "_search"]):
                    return Search(target, JObject.Parse(body));
                default:
                    return (404, $"No route for {method} /{string.Join("/", path)}");
            }
        }

        private (int, string) RegisterService(JObject registration)
        {
            var serviceID = (string)registration["ID"] ?? (string)registration["Name"];
            _services[serviceID] = registration;
            var check = registration["Check"] as JObject;
            if (check != null)
            {
                _checks[$"service:{serviceID}"] = new JObject
                {
                    ["Status"] = (string)check["Status"] ?? "critical",
                    ["Output"] = ""
                };
            }
            return (200, "");
        }

        private (int, string) PassCheck(string checkID, string note)
        {
            if (!_checks.TryGetValue(checkID, out var check))
            {
                return (404, $"Unknown check ID \"{checkID}\"");
            }
            check["Status"] = "passing";
            check["Output"] = note ?? "";
            return (200, "");
        }

        private string CheckStatus(string serviceID)
        {
            if (!_checks.TryGetValue($"service:{serviceID}", out var check))
            {
                return "passing";
            }
            var registered = (JObject)_services[serviceID]["Check"];
            var http = (string)registered["HTTP"];
            if (http != null)
            {
                var timeout = (string)registered["Timeout"];
                using (var client = new HttpClient())
                {
                    client.Timeout = timeout == null ? TimeSpan.FromSeconds(10) : TimeSpan.FromMilliseconds(long.Parse(timeout.TrimEnd('m', 's')));
                    try
                    {
                        using (var response = client.GetAsync(http).GetAwaiter().GetResult())
                        {
                            check["Status"] = response.IsSuccessStatusCode ? "passing"
                                : response.StatusCode == HttpStatusCode.TooManyRequests ? "warning" : "critical";
                            check["Output"] = $"HTTP GET {http}: {(int)response.StatusCode}";
                        }
                    }
                    catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException)
                    {
                        check["Status"] = "critical";
                        check["Output"] = exception.Message;
                    }
                }
            }
            return (string)check["Status"];
        }

        private (int, string) CreateIndex(string index, string body)
        {
            if (_indices.ContainsKey(index))
            {
                return Error(400, "resource_already_exists_exception", $"index [{index}] already exists");
            }
            // Mappings are stored but never used for indexing or search, unlike Elasticsearch.
            _indices[index] = new Index(body.Length > 0 ? JObject.Parse(body)["mappings"] : null);
            return (200, new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = index }.ToString());
        }

        private (int, string) AddAliases(JObject body)
        {
            // Only add actions are applied, and remove or other actions are ignored. An unknown
            // index returns a 404 while the adds before it are kept, whereas Elasticsearch applies
            // the actions atomically.
            foreach (var add in body["actions"].Select(action => action["add"]).Where(add => add != null))
            {
                var index = (string)add["index"];
                if (!_indices.ContainsKey(index))
                {
                    return IndexNotFound(index);
                }
                var alias = (string)add["alias"];
                if (!_aliases.ContainsKey(alias))
                {
                    _aliases[alias] = new HashSet<string>();
                }
                _aliases[alias].Add(index);
            }
            return (200, new JObject { ["acknowledged"] = true }.ToString());
        }

        private (int, string) IndexDocument(string index, string id, JObject source)
        {
            if (!_indices.TryGetValue(index, out var stored))
            {
                _indices[index] = stored = new Index(null);
            }
            var result = stored.Documents.ContainsKey(id) ? "updated" : "created";
            stored.Documents[id] = source;
            // The reply leaves out the _version, _seq_no and _shards fields that Elasticsearch
            // includes.
            return (result == "created" ? 201 : 200,
                new JObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["result"] = result }.ToString());
        }

        private (int, string) Search(string target, JObject body)
        {
            var indices = _indices.ContainsKey(target) ? new HashSet<string> { target } : _aliases.GetValueOrDefault(target);
            if (indices == null)
            {
                return IndexNotFound(target);
            }

            Func<string, JObject, bool> matches;
            // A term query compares a top-level field's text with the value exactly, without
            // analysis, where Elasticsearch matches against indexed terms. Queries other than term
            // and ids are refused with a 400.
            var term = body.SelectToken("query.term") as JObject;
            var ids = body.SelectToken("query.ids.values")?.Values<string>().ToHashSet();
            if (term != null)
            {
                var field = term.Properties().First();
                var value = field.Value is JObject termObject ? termObject["value"] : field.Value;
                matches = (id, source) => source[field.Name]?.ToString() == value.ToString();
            }
            else if (ids != null)
            {
                matches = (id, source) => ids.Contains(id);
            }
            else
            {
                return Error(400, "parsing_exception", "only term and ids queries are served");
            }

            var hits = indices
                .SelectMany(index => _indices[index].Documents
                    .Where(document => matches(document.Key, document.Value))
                    .Select(document => new JObject
                    {
                        ["_index"] = index,
                        ["_type"] = "_doc",
                        ["_id"] = document.Key,
                        ["_score"] = 1.0,
                        ["_source"] = document.Value
                    }))
                .ToList();
            return (200, new JObject
            {
                ["took"] = 0,
                ["timed_out"] = false,
                ["hits"] = new JObject
                {
                    ["total"] = new JObject { ["value"] = hits.Count, ["relation"] = "eq" },
                    ["hits"] = new JArray(hits)
                }
            }.ToString());
        }

        private static (int, string) IndexNotFound(string index)
        {
            return Error(404, "index_not_found_exception", $"no such index [{index}]");
        }

        private static (int, string) Error(int status, string type, string reason)
        {
            return (status, new JObject
            {
                ["error"] = new JObject { ["type"] = type, ["reason"] = reason },
                ["status"] = status
            }.ToString());
        }

        private class Index
        {
            public Index(JToken mappings)
            {
                Mappings = mappings;
            }

            public JToken Mappings { get; }

            public Dictionary<string, JObject> Documents { get; } = new Dictionary<string, JObject>();
        }
    }
}
