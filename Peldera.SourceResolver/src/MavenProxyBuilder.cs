using System.Collections.Generic;
using System.Linq;
using MavenSettingsXmlDTO = Peldera.Common.DTO.MavenSettingsXmlDTO;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Turns the scan proxies into active settings.xml proxy entries, one per proxy type; the
    /// credentials are set only when both user and password are given.
    /// </summary>
    public sealed class MavenProxyBuilder : IMavenProxyBuilder
    {
        public IEnumerable<MavenSettingsXmlDTO.Proxy> GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            return scanArgumentsProxies.Select(proxy =>
            {
                var protocol = proxy.Key == ProxyType.HTTPS ? "https" : "http";
                var hasCredentials = !string.IsNullOrEmpty(proxy.Value.User) && !string.IsNullOrEmpty(proxy.Value.Password);
                return new MavenSettingsXmlDTO.Proxy
                {
                    Id = $"{protocol}-proxy",
                    Active = "true",
                    Protocol = protocol,
                    Host = proxy.Value.Host,
                    Port = proxy.Value.Port,
                    Username = hasCredentials ? proxy.Value.User : null,
                    Password = hasCredentials ? proxy.Value.Password : null
                };
            }).ToList();
        }
    }
}
