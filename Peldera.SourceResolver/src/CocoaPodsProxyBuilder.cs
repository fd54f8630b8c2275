using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods;

namespace Peldera.SourceResolver
{
    public sealed class CocoaPodsProxyBuilder : ICocoaPodsProxyBuilder
    {
        private const string ProxyNoAuth = "http://{0}:{1}";
        /// <summary>
        /// User and password are escaped before they are inserted, because an @ or : in them would
        /// otherwise be read as URL delimiters.
        /// </summary>
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Proxy> proxies)
        {
            var toReturn = new Dictionary<string, string>();
            var proxyData = GetDefaultProxy(proxies);
            if (proxyData == null)
            {
                return toReturn;
            }

            var proxyUrl = BuildProxyUrl(proxyData);
            if (string.IsNullOrEmpty(proxyUrl))
            {
                return toReturn;
            }

            toReturn["https_proxy"] = proxyUrl;
            toReturn["all_proxy"] = proxyUrl;

            return toReturn;
        }

        /// <summary>
        /// Only the HTTPS and HTTP keys are consulted; any other proxy type in the map is ignored.
        /// </summary>
        private Proxy GetDefaultProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            if (scanArgumentsProxies.ContainsKey(ProxyType.HTTPS))
            {
                return scanArgumentsProxies[ProxyType.HTTPS];
            }

            return scanArgumentsProxies.ContainsKey(ProxyType.HTTP) 
                ? scanArgumentsProxies[ProxyType.HTTP] 
                : null;
        }

        private string BuildProxyUrl(Proxy proxyData)
        {
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }
            
            return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User),
                Uri.EscapeDataString(proxyData.Password), proxyData.Host,
                proxyData.Port);
        }
    }
}
