/*
 * Generic contract mapping scan-argument proxies, keyed by proxy type, into a result of type T.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IProxyBuilder<T>
    {
        T GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies);
    }
}
