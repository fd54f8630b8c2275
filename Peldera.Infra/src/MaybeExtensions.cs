using System.Collections.Generic;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions that create <see cref="Maybe{T}"/> instances
    /// </summary>
    [PublicAPI]
    public static class MaybeExtensions
    {
        /// <summary>
        /// Wraps a value; null becomes an empty instance.
        /// </summary>
        /// <param name="value">The value to wrap</param>
        /// <returns>An instance holding <paramref name="value"/>, or an empty one if it is null</returns>
        [Pure]
        public static Maybe<T> ToMaybe<T>([CanBeNull] this T value)
        {
            return value == null ? Maybe<T>.None : Maybe<T>.Set(value);
        }

        /// <summary>
        /// Gets the first item of a sequence.
        /// </summary>
        /// <param name="source">The sequence</param>
        /// <returns>The first item, or an empty instance if the sequence is empty or its first item is null</returns>
        public static Maybe<T> FirstOrNone<T>([NotNull, InstantHandle] this IEnumerable<T> source)
        {
            Ensure.NotNull(nameof(source), source);

            // Only the first item is read, so a lazy sequence is not enumerated further.
            using (var enumerator = source.GetEnumerator())
            {
                return enumerator.MoveNext() ? enumerator.Current.ToMaybe() : Maybe<T>.None;
            }
        }
    }
}
