/*
 * Renders a JSON object as an HTML fragment: an h3 with the title and the type's name, then an
 * optional header element taken from one named property, then a table with one row per property.
 * Every name and value is HTML-encoded.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Support.Extensions
{
    public static class JObjectExtensions
    {
        public static string ToHTML(this JObject json, string title, TypeInfo header, string headerTagPropertyName)
        {
            var html = new StringBuilder();
            html.Append($"<h3>{WebUtility.HtmlEncode(title)}: {WebUtility.HtmlEncode(header.Name)}</h3>");

            // TryGetValue matches the name case-sensitively, and the header property still appears
            // again as a row in the table.
            if (json.TryGetValue(headerTagPropertyName, out var headerTag))
            {
                html.Append($"<header>{ToHtmlValue(headerTag)}</header>");
            }

            html.Append("<table>");
            foreach (var property in json.Properties())
            {
                html.Append($"<tr><th>{WebUtility.HtmlEncode(property.Name)}</th><td>{ToHtmlValue(property.Value)}</td></tr>");
            }
            html.Append("</table>");

            return html.ToString();
        }

        private static string ToHtmlValue(JToken value)
        {
            // Nested objects and arrays are written as compact JSON before encoding, so
            // {"City":"Oslo"} becomes {&quot;City&quot;:&quot;Oslo&quot;}; other values use their
            // plain text.
            var text = value is JContainer ? value.ToString(Formatting.None) : value.ToString();
            return WebUtility.HtmlEncode(text);
        }
    }
}
