/*
 * Describes one logged error response as an Elasticsearch document; the Nest attributes fix each
 * property's mapped field type: text for the strings, a number for the status code and a date for
 * the timestamp.
 */
using System;
using Nest;

namespace Common.ServiceInfrastructure.Logging
{
    public class ErrorResponseLogEntry
    {
        [Text]
        public string Method { get; set; }

        [Text]
        public string Path { get; set; }

        [Text]
        public string Parameters { get; set; }

        [Text]
        public string[] Tags { get; set; }

        [Text]
        public string UserHostAddress { get; set; }
        
        [Number]
        public int StatusCode { get; set; }

        [Text]
        public string StackTrace { get; set; }

        [Date]
        public DateTime Timestamp { get; set; }
    }
}
