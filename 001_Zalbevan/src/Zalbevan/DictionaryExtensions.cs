namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Dictionary helpers.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// TryGetValue that gives false for a null key instead of throwing.
        /// </summary>
        public static Boolean TryGetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            if (key == null)
            {
                value = default;
                return false;
            }

            return dictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// Sets each item into the dictionary; an existing key gets the new value.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
            {
                dictionary[item.Key] = item.Value;
            }
        }
    }
}
