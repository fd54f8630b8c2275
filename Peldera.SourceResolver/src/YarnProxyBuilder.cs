using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Create yarn proxy parameters.
    /// </summary>
    public sealed class YarnProxyBuilder : IYarnProxyBuilder
    {
        private const string ProxyNoAuth = "http://{0}:{1}/";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}/";

        /// <summary>
        /// Method will create the necessary proxy arguments required by yarn.
        /// the arguments are https/http.
        /// </summary>
        public (string, string) GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            var proxy = string.Empty;
            var proxyHttps = string.Empty;

            // If several entries map to the same type, the last one wins. Types other than HTTP
            // and HTTPS are ignored and leave an empty string.
            foreach (var (proxyType, proxyArguments) in scanArgumentsProxies)
            {
                var proxyUrl = BuildProxyUrl(proxyArguments);

                switch (proxyType)
                {
                    case ProxyType.HTTP:
                        proxy = proxyUrl;
                        break;
                    case ProxyType.HTTPS:
                        proxyHttps = proxyUrl;
                        break;
                }
            }

            return (proxy, proxyHttps);
        }

        /// <summary>
        /// Method will build the proxy url.
        /// </summary>
        private string BuildProxyUrl(Proxy proxyData)
        {
            // Credentials are used only when both user and password are present; otherwise the
            // address has no auth part.
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }
            // User and password are escaped before being inserted.
            return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}
