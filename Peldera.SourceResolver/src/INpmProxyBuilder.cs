/*
 * npm proxy contract: an http/https proxy pair built from scan proxies, plus one proxy for the
 * registry.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface INpmProxyBuilder: IProxyBuilder<(string httpProxy, string httpsProxy)>
    {
        public Proxy GetProxyForRegistry(IDictionary<ProxyType, Proxy> scanArgumentsProxies);
    }
}
