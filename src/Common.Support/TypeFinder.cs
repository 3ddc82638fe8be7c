/*
 * Searches the types of the given assemblies in array order and returns the first one the
 * predicate accepts, or null; GetTypes is called again on every search.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Common.Support
{
    public class TypeFinder
    {
        private readonly Assembly[] _assemblies;

        public TypeFinder(Assembly[] assemblies)
        {
            _assemblies = assemblies;
        }

        public Type FindType(Func<Type, bool> predicate)
        {
            return _assemblies.SelectMany(assembly => assembly.GetTypes()).FirstOrDefault(predicate);
        }
    }
}
