/*
 * Carries a pipeline result as a value, an exception and an ignored flag. A success comes from
 * AsOptional, with a null exception. A failure comes from the typed subclass's explicit cast from
 * an exception, with a default value. The shared Ignored instance marks input to be skipped.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public class OptionalValue<T>
    {
        /// <summary>
        /// One shared instance per T, holding a default value, no exception and the ignored flag
        /// set.
        /// </summary>
        public static readonly OptionalValue<T> Ignored = new OptionalValue<T>(default, null, true);

        public T Value { get; }

        public Exception Exception { get; }

        public bool IsIgnored { get; }

        /// <summary>
        /// The JsonConstructor attribute lets Newtonsoft rebuild the object even though its
        /// properties are get-only.
        /// </summary>
        [JsonConstructor]
        public OptionalValue(T value, Exception exception, bool isIgnored)
        {
            Value = value;
            Exception = exception;
            IsIgnored = isIgnored;
        }

        public void Deconstruct(out T value, out Exception exception, out bool isIgnored)
        {
            value = Value;
            exception = Exception;
            isIgnored = IsIgnored;
        }
    }


    public sealed class OptionalValue<T, TException> : OptionalValue<T>
        where TException : Exception
    {
        /// <summary>
        /// The cast holds because this class's constructor only accepts a TException.
        /// </summary>
        public TException TypedException => (TException)Exception;

        public OptionalValue(T value, TException exception, bool isIgnored)
            : base(value, exception, isIgnored) { }

        /// <summary>
        /// Creates a <see cref="OptionalValue{T, TException}"/> from exception with a default value.
        /// </summary>
        public static explicit operator OptionalValue<T, TException>(TException e) =>
            new OptionalValue<T, TException>(default, e, false);
    }


    public static class OptionalValue
    {
        public static OptionalValue<T> AsOptional<T>(this T @this) =>
            new OptionalValue<T>(@this, null, false);
    }
}
