/*
 * Compares two dictionaries by contents: equal counts, plus every key of the first present in the
 * second with an equal value. The single-argument overload uses the default value comparer.
 */
using System.Collections.Generic;

namespace Zalbevan.PhotoshopUxpPlugin
{
    public static class PsHelpers
    {
        public static bool DictionaryEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            return DictionaryEqual(first, second, null);
        }

        public static bool DictionaryEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second, IEqualityComparer<TValue> valueComparer)
        {
            // The same reference, including both null, counts as equal. Exactly one null does not.
            if (first == second)
            {
                return true;
            }

            if ((first == null) || (second == null))
            {
                return false;
            }

            // Equal counts plus each key of the first being found in the second means both hold
            // the same key set.
            if (first.Count != second.Count)
            {
                return false;
            }

            // A null comparer falls back to the default equality for the value type.
            valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;

            foreach (var kvp in first)
            {
                if (!second.TryGetValue(kvp.Key, out var value))
                {
                    return false;
                }

                if (!valueComparer.Equals(kvp.Value, value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
