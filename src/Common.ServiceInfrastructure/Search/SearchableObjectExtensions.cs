/*
 * Returns the text of an object's public instance property named ID, matched ignoring case, or
 * null when there is no such property or its value is null.
 */
using System.Reflection;

namespace Common.ServiceInfrastructure.Search
{
    public static class SearchableObjectExtensions
    {
        public static string GetSearchableId(this object searchableObject)
        {
            var idProperty = searchableObject.GetType()
                .GetProperty("ID", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return idProperty?.GetValue(searchableObject)?.ToString();
        }
    }
}
