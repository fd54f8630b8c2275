using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for ant.
    /// </summary>
    public interface IIvyProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
