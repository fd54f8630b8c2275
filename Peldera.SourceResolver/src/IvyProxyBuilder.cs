/*
 * Builds the environment for the Ant process from the scan's proxy settings, expressed as Java
 * system properties in ANT_OPTS. For each HTTP or HTTPS entry it adds host and port properties,
 * plus user and password properties when both are non-empty; other proxy types add nothing. When
 * no HTTP or HTTPS entry exists, the returned dictionary is empty.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class IvyProxyBuilder : IIvyProxyBuilder
    {
        private const string HttpNoAuth = "-Dhttp.proxyHost={0} -Dhttp.proxyPort={1}";
        private const string HttpAuth = "-Dhttp.proxyUser={0} -Dhttp.proxyPassword={1}";
        private const string HttpsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
        private const string HttpsAuth = "-Dhttps.proxyUser={0} -Dhttps.proxyPassword={1}";
        private const string NonProxyHosts = "-Dhttp.nonProxyHosts=";
        private const string AntOptsEnvVar = "ANT_OPTS";
        
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            var antOptsValue = string.Empty;
            var envVars = new Dictionary<string, string>();

            foreach (var (proxyType, proxyData) in scanArgumentsProxies)
            {
                var proxyAuth = string.Empty;
                // Credentials are added only when both user and password are set; a user without a
                // password, or the reverse, is dropped.
                if (!string.IsNullOrEmpty(proxyData.User) && !string.IsNullOrEmpty(proxyData.Password))
                {
                    proxyAuth = BuildProxyAuth(proxyType, proxyData);
                }
                
                switch (proxyType)
                {
                    case ProxyType.HTTP:
                        // Example: one HTTP entry with host h, port 3128 and no credentials
                        // appends " -Dhttp.proxyHost=h -Dhttp.proxyPort=3128 " (space on both
                        // sides), and after trimming and the suffix, ANT_OPTS is
                        // "-Dhttp.proxyHost=h -Dhttp.proxyPort=3128  -Dhttp.nonProxyHosts=".
                        antOptsValue += " " + string.Format(HttpNoAuth, proxyData.Host, proxyData.Port) + " " + proxyAuth;
                        break;
                    case ProxyType.HTTPS:
                        antOptsValue += " " + string.Format(HttpsNoAuth, proxyData.Host, proxyData.Port) + " " + proxyAuth;
                        break;
                }
            }

            if (!string.IsNullOrEmpty(antOptsValue))
            {
                // TrimStart removes only the leading space added before the first entry. The
                // nonProxyHosts property is appended once, after all entries.
                antOptsValue = antOptsValue.TrimStart(' ') + " " + NonProxyHosts; 
                envVars[AntOptsEnvVar] = antOptsValue;
            }

            return envVars;
        }

        /// <summary>
        /// Types other than HTTP and HTTPS get an empty string, matching the switch in GetProxy,
        /// which adds nothing for them.
        /// </summary>
        private string BuildProxyAuth(ProxyType proxyType, Proxy proxyData)
        {
            switch (proxyType)
            {
                case ProxyType.HTTP:
                    return string.Format(HttpAuth, proxyData.User, proxyData.Password);
                case ProxyType.HTTPS:
                    return string.Format(HttpsAuth, proxyData.User, proxyData.Password);
                default:
                    return string.Empty;
            }
        }
    }
}
