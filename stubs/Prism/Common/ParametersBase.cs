// Stand-in for Prism's ParametersBase: the key/value list behind NavigationParameters and DialogParameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(entry => entry.Key);

        /// <summary>
        /// The first value stored under the key, or null.
        /// </summary>
        public object this[string key]
        {
            get
            {
                foreach (KeyValuePair<string, object> entry in _entries)
                {
                    if (entry.Key == key)
                    {
                        return entry.Value;
                    }
                }

                return null;
            }
        }

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Exists(entry => entry.Key == key);
        }

        /// <summary>
        /// The value under the key converted to T, or default(T) when the key is absent.
        /// </summary>
        public T GetValue<T>(string key)
        {
            return TryGetValue(key, out T value) ? value : default;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (KeyValuePair<string, object> entry in _entries)
            {
                if (entry.Key == key)
                {
                    value = ConvertValue<T>(entry.Value);
                    return true;
                }
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static T ConvertValue<T>(object value)
        {
            if (value == null)
            {
                return default;
            }

            if (value is T typed)
            {
                return typed;
            }

            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
            {
                return (T)(value is string text ? Enum.Parse(target, text) : Enum.ToObject(target, value));
            }

            return (T)Convert.ChangeType(value, target);
        }
    }
}
