using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace MELVINIX.ThreatProtection.Attributes
{
    /// <summary>
    /// Reads <typeparamref name="TAttribute"/> from the methods of the derived class by method name (as
    /// [CallerMemberName] gives it) and caches the value computed from it. Overloads share a name: the value comes from
    /// the first overload that carries the attribute. A method without the attribute yields default.
    /// </summary>
    public abstract class AttributeCacheBase<TAttribute, TValue> where TAttribute : Attribute
    {
        private const BindingFlags MethodFlags =
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly ConcurrentDictionary<string, TValue> _cache = new ConcurrentDictionary<string, TValue>();

        protected TValue GetValue(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                return default;
            }

            return _cache.GetOrAdd(methodName, ComputeValue);
        }

        protected abstract TValue ComputeValueFromAttribute(TAttribute attribute);

        private TValue ComputeValue(string methodName)
        {
            TAttribute attribute = GetType()
                .GetMethods(MethodFlags)
                .Where(method => method.Name == methodName)
                .OrderBy(method => method.MetadataToken)
                .Select(method => method.GetCustomAttribute<TAttribute>(true))
                .FirstOrDefault(found => found != null);

            return attribute == null ? default : ComputeValueFromAttribute(attribute);
        }
    }
}
