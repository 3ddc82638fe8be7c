/*
 * Sends JSON POST requests to services found through discovery. Each call looks up the service's
 * base URI by name via ServiceFinder, adds the route and method segments, and posts the content as
 * UTF-8. Any non-success status ends the call with an exception. PostToService discards the
 * response, while PostToServiceWithResult deserializes its body into the requested type.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceExecuteCommand
    {
        private readonly ServiceFinder _serviceFinder;

        public ServiceExecuteCommand(IServiceDiscoveryConfiguration configuration)
        {
            _serviceFinder = new ServiceFinder(configuration);
        }

        public async Task PostToService(string serviceName, string routeName, string methodName, string content)
        {            
            (await Post(serviceName, routeName, methodName, content)).Dispose();
        }
        
        /// <summary>
        /// An empty body or the JSON literal null yields null.
        /// </summary>
        public async Task<TResult> PostToServiceWithResult<TResult>(string serviceName, string routeName, string methodName, string content) where TResult : class
        {
            using (var response = await Post(serviceName, routeName, methodName, content))
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<TResult>(jsonResponse);
            }
        }

        private async Task<HttpResponseMessage> Post(string serviceName, string routeName, string methodName, string content)
        {            
            var serviceUri = await _serviceFinder.GetServiceUri(serviceName);
            
            using (var client = new HttpClient())
            {
                client.BaseAddress = serviceUri;
                // Responses larger than 256,000 bytes fail the request instead of being buffered.
                client.MaxResponseContentBufferSize = 256000;

                // Route is applied before method, so the order of these calls sets the path order.
                var fullMethodUri = new UriBuilder(serviceUri)
                                    .WithPathSegment(routeName)
                                    .WithPathSegment(methodName);
             
                using (var httpMessageContent = new ByteArrayContent(Encoding.UTF8.GetBytes(content)))
                {
                    httpMessageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                    //the response is read into memory before it is returned, so it outlives the client
                    var response = await client.PostAsync(fullMethodUri.Uri, httpMessageContent);
                    // Throws HttpRequestException on a non-2xx status, so callers never receive a
                    // failed response.
                    response.EnsureSuccessStatusCode();
                    return response;
                }
            }
        }
    }
}
