using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// An optional value: either holds a non-null value or holds nothing. The default instance holds nothing.
    /// </summary>
    /// <typeparam name="T">The type of the value</typeparam>
    [PublicAPI]
    public readonly struct Maybe<T>
    {
        private readonly T _value;

        private Maybe(T value)
        {
            _value = value;
            HasValue = true;
        }

        /// <summary>
        /// An instance that holds no value.
        /// </summary>
        public static Maybe<T> None => default;

        /// <summary>
        /// Creates an instance that holds the value.
        /// </summary>
        /// <param name="value">The value to hold</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null; use <see cref="MaybeExtensions.ToMaybe{T}"/> for values that may be null</exception>
        public static Maybe<T> Set([NotNull] T value)
        {
            Ensure.NotNull(nameof(value), value);
            return new Maybe<T>(value);
        }

        /// <summary>
        /// Gets a value indicating whether a value is held.
        /// </summary>
        public bool HasValue { get; }

        /// <summary>
        /// Gets the held value.
        /// </summary>
        /// <exception cref="InvalidOperationException">No value is held</exception>
        [NotNull]
        public T Value => HasValue
            ? _value
            : throw new InvalidOperationException($"{nameof(Maybe<T>)}<{typeof(T).Name}> holds no value");

        /// <summary>
        /// Returns the result of <paramref name="some"/> for a held value, otherwise the result of <paramref name="none"/>.
        /// </summary>
        public TResult Case<TResult>([NotNull, InstantHandle] Func<T, TResult> some, [NotNull, InstantHandle] Func<TResult> none)
        {
            Ensure.NotNull(nameof(some), some);
            Ensure.NotNull(nameof(none), none);

            return HasValue ? some(_value) : none();
        }

        /// <summary>
        /// Maps a held value; an empty instance stays empty and a null result becomes empty.
        /// </summary>
        public Maybe<TResult> Map<TResult>([NotNull, InstantHandle] Func<T, TResult> map)
        {
            Ensure.NotNull(nameof(map), map);

            return HasValue ? map(_value).ToMaybe() : Maybe<TResult>.None;
        }

        /// <summary>
        /// Maps a held value asynchronously; an empty instance stays empty without calling <paramref name="map"/>.
        /// </summary>
        public async Task<Maybe<TResult>> MapAsync<TResult>([NotNull] Func<T, Task<TResult>> map)
        {
            Ensure.NotNull(nameof(map), map);

            if (!HasValue)
            {
                return Maybe<TResult>.None;
            }

            return (await map(_value)).ToMaybe();
        }
    }
}
