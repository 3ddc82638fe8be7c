/*
 * Runs a small HTTP service on a free loopback port and answers a fixed set of paths with canned
 * JSON, which gives the example a live service to register and call. The constructor picks the
 * port and sets the listener prefix, so Uri is known before Start. Start opens the listener and
 * begins a request loop, and Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Common.ServiceInfrastructure.Example
{
    public class Order
    {
        public string ID { get; set; }
        public int Quantity { get; set; }
    }

    // A small HTTP service with a health route and the order routes that the example calls.
    public class OrderService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public OrderService()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and then
            // released so that HttpListener can take it.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)tcpListener.LocalEndpoint).Port}/");
            tcpListener.Stop();
            _listener.Prefixes.Add(Uri.AbsoluteUri);
        }

        public Uri Uri { get; }

        public void Start()
        {
            _listener.Start();
            // The loop's task is not awaited, so Start returns while requests are handled in the
            // background.
            _ = Serve();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                object reply;
                // Trim('/') removes the leading and trailing slashes first, so /orders/get/A1/
                // becomes [orders, get, A1] and matches the get case with id A1.
                switch (context.Request.Url.AbsolutePath.Trim('/').Split('/'))
                {
                    case ["health"]:
                        reply = "OK";
                        break;
                    case ["orders", "get", var id]:
                        reply = new Order { ID = id, Quantity = 2 };
                        break;
                    // count and list need exactly one more segment and ignore its value, so a bare
                    // /orders/count gets a 404.
                    case ["orders", "count", _]:
                        reply = 3;
                        break;
                    case ["orders", "list", _]:
                        reply = new[] { new Order { ID = "A1", Quantity = 1 }, new Order { ID = "B2", Quantity = 4 } };
                        break;
                    case ["orders", "search" or "place"]:
                        // A body of {"Quantity":7} gives Order C3 with Quantity 7.
                        reply = new Order { ID = "C3", Quantity = JsonConvert.DeserializeObject<Order>(body).Quantity };
                        break;
                    case ["orders", "cancel"]:
                        reply = "";
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        reply = "";
                        break;
                }
                // Every reply is serialized, including strings, so "OK" is sent as a quoted JSON
                // string and the empty reply is sent as "".
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
