/*
 * Merges two dictionaries so that entries from second overwrite or extend those in source.
 */
using Peldera.Infra;
using MoreLinq.Extensions;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public static class DictionaryExtensions
    {
        public static IDictionary<TKey, TValue> OverrideWithValuesFrom<TKey, TValue>(this IDictionary<TKey, TValue> source,
            IDictionary<TKey, TValue> second)
        {
            // With a null source, a new dictionary is always returned: a copy of second, or an
            // empty one.
            if (source == null)
            {
                return second != null
                    ? new Dictionary<TKey, TValue>(second)
                    : new Dictionary<TKey, TValue>();
            }

            // Returns source itself, unchanged, when second passes IsNullOrEmpty.
            if (second.IsNullOrEmpty())
            {
                return source;
            }
            // Changes source in place: {a:1,b:2} merged with {b:3} becomes {a:1,b:3}.
            second.ForEach(variable => source[variable.Key] = variable.Value);

            return source;
        }
    }
}
