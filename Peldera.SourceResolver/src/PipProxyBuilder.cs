/*
 * Turns proxy settings into http_proxy and https_proxy environment-variable entries for pip
 * commands, each value being an http URL with optional escaped credentials.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// List of proxies to use for commandLineService
    /// </summary>
    public sealed class PipProxyBuilder : IPipProxyBuilder
    {
        private const string ProxyNoAuth = "http://{0}:{1}/";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}/";

        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            var result = new Dictionary<string, string>();
            // Each HTTP or HTTPS entry sets one key and other proxy types are dropped, so an input
            // with neither yields an empty dictionary.
            foreach (var (proxyType, proxyData) in scanArgumentsProxies)
            {
                string url = BuildProxyUrl(proxyData);
                if (string.IsNullOrEmpty(url))
                {
                    continue;
                }

                switch (proxyType)
                {
                    case ProxyType.HTTP:
                        result["http_proxy"] = url;
                        break;
                    case ProxyType.HTTPS:
                        result["https_proxy"] = url;
                        break;
                }
            }

            return result;
        }

        private string BuildProxyUrl(Proxy proxyData)
        {
            return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password)
                ? string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port)
                : string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}
