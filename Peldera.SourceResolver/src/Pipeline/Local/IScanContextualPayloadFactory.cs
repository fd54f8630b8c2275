/*
 * Builds payloads bound to a scan context, from a bare value or from an optional value that may
 * already hold an exception or an ignored state.
 */
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public interface IScanContextualPayloadFactory
    {
        IContextualPayload<T, TContext> Create<T, TContext>(TContext context, T value) where TContext : IScanContext;
        IContextualPayload<T, TContext> CreateFromOptional<T, TContext>(TContext context, OptionalValue<T> optionalValue) where TContext : IScanContext;
    }
}
