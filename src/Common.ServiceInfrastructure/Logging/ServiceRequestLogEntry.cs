/*
 * One logged service request; the Nest attributes map the strings as text, the timestamp as a date
 * and the location as a geo point when automapping.
 */
using System;
using Nest;

namespace Common.ServiceInfrastructure.Logging
{
    public class ServiceRequestLogEntry
    {
        [Text] public string Method { get; set; }

        [Text] public string Path { get; set; }

        [Text] public string Parameters { get; set; }

        [Text] public string UserHostAddress { get; set; }

        [Date] public DateTime Timestamp { get; set; }

        [GeoPoint] public GeoLocation GeoLocation { get; set; }
    }
}
