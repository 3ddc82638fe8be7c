/*
 * Fluent helpers that change and return the same UriBuilder. Path "/v1/" plus segment "a b"
 * becomes "/v1/a%20b", with the segment escaped and joined by a single slash.
 */
using System;

namespace Common.ServiceInfrastructure
{
    public static class UriBuilderExtensions
    {
        public static UriBuilder WithPathSegment(this UriBuilder uriBuilder, string pathSegment)
        {
            uriBuilder.Path = $"{uriBuilder.Path.TrimEnd('/')}/{Uri.EscapeDataString(pathSegment)}";
            return uriBuilder;
        }

        public static UriBuilder WithPort(this UriBuilder uriBuilder, int port)
        {
            uriBuilder.Port = port;
            return uriBuilder;
        }
    }
}
