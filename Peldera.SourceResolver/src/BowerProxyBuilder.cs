/*
 * Turns Proxy entries keyed by ProxyType into proxy URL strings for .bowerrc, and picks one raw
 * entry for the registry probe. GetProxy builds each URL through BuildProxyUrl, while
 * GetProxyForRegistry returns the stored Proxy as is.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class BowerProxyBuilder : IBowerProxyBuilder, INpmProxyBuilder
    {
        /// <summary>
        /// The HTTPS entry uses these templates too, so both URLs carry the http scheme.
        /// </summary>
        private const string ProxyNoAuth = "http://{0}:{1}/";
        /// <summary>
        /// Credentials are escaped before going into the URL, for example user:p%40ss@host:8080.
        /// </summary>
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}/";

        /// <summary>
        /// Keys other than HTTP and HTTPS are ignored, and a missing key leaves its URL empty, so
        /// an empty dictionary yields two empty strings.
        /// </summary>
        public (string httpProxy, string httpsProxy) GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            string httpProxy = string.Empty;
            string httpsProxy = string.Empty;

            foreach (var (key, proxyData) in scanArgumentsProxies)
            {
                string url = BuildProxyUrl(proxyData);

                switch (key)
                {
                    case ProxyType.HTTP:
                        httpProxy = url;
                        break;

                    case ProxyType.HTTPS:
                        httpsProxy = url;
                        break;
                }
            }

            return (httpProxy, httpsProxy);
        }

        /// <summary>
        /// The HTTPS entry wins when both are present, and the result is null when neither is.
        /// </summary>
        public Proxy GetProxyForRegistry(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            if (scanArgumentsProxies.ContainsKey(ProxyType.HTTPS))
            {
                return scanArgumentsProxies[ProxyType.HTTPS];
            }

            if (scanArgumentsProxies.ContainsKey(ProxyType.HTTP))
            {
                return scanArgumentsProxies[ProxyType.HTTP];
            }

            return null;
        }

        private string BuildProxyUrl(Proxy proxyData)
        {
            // Credentials go into the URL only when both user and password are non-empty, so a
            // user without a password gives the plain host and port form.
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }

            return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}
