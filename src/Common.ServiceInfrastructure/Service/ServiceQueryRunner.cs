/*
 * Calls HTTP endpoints of services located through Consul and turns their JSON replies into
 * objects with Json.NET. Each call first resolves the service's base address through ServiceFinder
 * and builds a path from route, method and optional parameters. It then sends either a GET or a
 * POST with a JSON body and throws on a non-success status before parsing. Nothing is cached
 * between calls, so every request repeats the Consul lookup and creates its own HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Common.ServiceInfrastructure.ConfigurationParts;
using Newtonsoft.Json;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceQueryRunner
    {
        private readonly ServiceFinder _serviceFinder;
        public ServiceQueryRunner(IServiceDiscoveryConfiguration configuration)
        {
            _serviceFinder = new ServiceFinder(configuration);
        }

        /// <summary>
        /// The whole reply is parsed as one TResult; a body of JSON null yields null.
        /// </summary>
        public async Task<TResult> GetResultFromService<TResult>(string serviceName, string routeName,
            string methodName, string parameter1, string parameter2 = null) where TResult : class
        {
            var jsonResponse = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2);
            return JsonConvert.DeserializeObject<TResult>(jsonResponse);
        }

        /// <summary>
        /// Meant for endpoints that reply with a bare JSON number.
        /// </summary>
        public async Task<int> GetIntResultFromService(string serviceName, string routeName,
            string methodName, string parameter1, string parameter2 = null)
        {
            var jsonResponse = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2);
            return JsonConvert.DeserializeObject<int>(jsonResponse);
        }

        /// <summary>
        /// Shared by the three GET helpers; it returns the raw body text so each caller chooses the
        /// type to parse into.
        /// </summary>
        private async Task<string> GetRawResultFromService(string serviceName, string routeName,
            string methodName, string parameter1, string parameter2)
        {
            // Throws ServiceNotAvailableException when no healthy instance is found, before any
            // HTTP request is made.
            var serviceUri = await _serviceFinder.GetServiceUri(serviceName);

            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = serviceUri;
                // A reply larger than 256000 bytes makes the read fail instead of being buffered
                // without limit.
                httpClient.MaxResponseContentBufferSize = 256000;
                // The target comes from this builder seeded with the resolved address, with route
                // and method appended as path segments in that order.
                var uriBuilder = new UriBuilder(serviceUri)
                    .WithPathSegment(routeName)
                    .WithPathSegment(methodName);

                // Null or empty parameters are skipped, so a parameter2 given without parameter1
                // lands directly after the method segment.
                if (!string.IsNullOrEmpty(parameter1))
                {
                    uriBuilder = uriBuilder.WithPathSegment(parameter1);
                }

                if (!string.IsNullOrEmpty(parameter2))
                {
                    uriBuilder = uriBuilder.WithPathSegment(parameter2);
                }

                using (var response = await httpClient.GetAsync(uriBuilder.Uri))
                {
                    // A non-success status throws HttpRequestException before any body is read.
                    response.EnsureSuccessStatusCode();

                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Expects a JSON array in the reply, and each element becomes one TResult.
        /// </summary>
        public async Task<List<TResult>> GetEnumerableResultFromService<TResult>(string serviceName, string routeName,
            string methodName, string parameter1, string parameter2 = null) where TResult : class
        {
            var jsonResponse = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2);
            return JsonConvert.DeserializeObject<List<TResult>>(jsonResponse);
        }

        /// <summary>
        /// Passes "GET" as the method segment, yet the overload below still sends the request as a
        /// POST.
        /// </summary>
        public async Task<TResult> GetResultFromServiceWithComplexParameters<TResult>(string serviceName, string routeName,
            string content)
        {
            return await GetResultFromServiceWithComplexParameters<TResult>(serviceName, routeName, "GET", content);
        }


        /// <summary>
        /// Unlike the GET helpers, input travels in the body: content is sent as UTF-8 JSON, and
        /// methodName only becomes a path segment.
        /// </summary>
        public async Task<TResult> GetResultFromServiceWithComplexParameters<TResult>(string serviceName, string routeName, string methodName,
            string content)
        {
            var serviceUri = await _serviceFinder.GetServiceUri(serviceName);

            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = serviceUri;
                httpClient.MaxResponseContentBufferSize = 256000;
                var uriBuilder = new UriBuilder(serviceUri)
                    .WithPathSegment(routeName)
                    .WithPathSegment(methodName);

                // Encoding.GetBytes throws on a null string, so content must not be null.
                using (var contentWrapper = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(content)))
                {
                    contentWrapper.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                    using (var response = await httpClient.PostAsync(uriBuilder.Uri, contentWrapper))
                    {
                        response.EnsureSuccessStatusCode();

                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // TResult has no class constraint here, so value types such as int can be
                        // parsed as well.
                        return JsonConvert.DeserializeObject<TResult>(jsonResponse);
                    }
                }
            }
        }

    }
}
