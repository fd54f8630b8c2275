/*
 * A mutable box that holds one value in the scan context; the explicit cast unwraps it.
 */
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public sealed class PipelineContextValue<T> : IPipelineContextValue
    {
        public T Value { get; set; }

        public PipelineContextValue(T value)
        {
            Value = value;
        }

        public static explicit operator T(PipelineContextValue<T> @this) => @this.Value;
    }
}
