using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for pip.
    /// </summary>
    public interface IPipProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
