using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for composer.
    /// </summary>
    public interface IComposerProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
