/*
 * Builds a single string of JVM system-property flags for sbt from the configured proxies. Host
 * and port are added for each HTTP or HTTPS entry, and user and password only when both are set.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// SbtProxyHelper
    /// </summary>
    public sealed class SbtProxyBuilder : ISbtProxyBuilder
    {
        private const string HttpNoAuth = "-Dhttp.proxyHost={0} -Dhttp.proxyPort={1}";
        private const string HttpAuth = @"-Dhttp.proxyUser={0} -Dhttp.proxyPassword={1}";
        private const string HttpsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
        private const string HttpsAuth = @"-Dhttps.proxyUser={0} -Dhttps.proxyPassword={1}";

        public string GetProxy(IDictionary<ProxyType, Proxy> proxies)
        {
            string packageManagerProxy = string.Empty;
            foreach (var (key, proxyData) in proxies)
            {
                string proxyConfig = string.Empty;
                // Credentials are left out unless both user and password are non-empty, and they
                // are inserted as given, with no escaping.
                if (!string.IsNullOrEmpty(proxyData.User) && !string.IsNullOrEmpty(proxyData.Password))
                {
                    proxyConfig = BuildProxyAuth(key, proxyData);
                }

                // Entries are appended in dictionary order, and other proxy types leave the string
                // unchanged; an empty dictionary returns an empty string.
                packageManagerProxy = key switch
                {
                    ProxyType.HTTP => packageManagerProxy + " " + string.Format(HttpNoAuth, proxyData.Host, proxyData.Port) + " " + proxyConfig,
                    ProxyType.HTTPS => packageManagerProxy + " " + string.Format(HttpsNoAuth, proxyData.Host, proxyData.Port) + " " + proxyConfig,
                    _ => packageManagerProxy
                };
                // Trimming after each entry drops the leading space of the first entry and the
                // trailing space left by an empty credential part; e.g. an HTTP proxy h:3128
                // without credentials gives '-Dhttp.proxyHost=h -Dhttp.proxyPort=3128'.
                packageManagerProxy = packageManagerProxy.Trim();
            }

            return packageManagerProxy;
        }

        private string BuildProxyAuth(ProxyType proxyType, Proxy proxyData)
        {
            return proxyType switch
            {
                ProxyType.HTTP => string.Format(HttpAuth, proxyData.User, proxyData.Password),
                ProxyType.HTTPS => string.Format(HttpsAuth, proxyData.User, proxyData.Password),
                _ => string.Empty
            };
        }
    }
}
