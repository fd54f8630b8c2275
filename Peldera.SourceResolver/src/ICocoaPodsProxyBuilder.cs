using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for pod.
    /// </summary>
    public interface ICocoaPodsProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
