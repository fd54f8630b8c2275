using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for Bower that yields a pair of strings per proxy selection.
    /// </summary>
    public interface IBowerProxyBuilder: IProxyBuilder<(string, string)>
    {
        public Proxy GetProxyForRegistry(IDictionary<ProxyType, Proxy> scanArgumentsProxies);
    }
}
