using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for sequences
    /// </summary>
    [PublicAPI]
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Indicates whether the sequence is null or has no items.
        /// </summary>
        [Pure, ContractAnnotation("source:null => true")]
        public static bool IsNullOrEmpty<T>([CanBeNull, InstantHandle] this IEnumerable<T> source) => source == null || !source.Any();

        /// <summary>
        /// Returns the sequence, or an empty one if it is null.
        /// </summary>
        [Pure, NotNull]
        public static IEnumerable<T> EmptyIfNull<T>([CanBeNull] this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        /// <summary>
        /// Indicates whether the sequence has no items. A null sequence has none.
        /// </summary>
        [Pure, ContractAnnotation("source:null => true")]
        public static bool None<T>([CanBeNull, InstantHandle] this IEnumerable<T> source) => source == null || !source.Any();

        /// <summary>
        /// Adds every pair in order; like Add it throws on a key already present.
        /// </summary>
        public static void AddRange<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary,
            [NotNull, InstantHandle] IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
            {
                dictionary.Add(item.Key, item.Value);
            }
        }
    }
}
