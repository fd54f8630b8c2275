/*
 * Builds the optional WebProxy for outgoing REST clients from the configured proxy map, which is
 * keyed by protocol. GetClientProxy returns null when no HTTP or HTTPS entry exists. Otherwise it
 * takes one entry through GetProxyVariables, preferring HTTPS, and adds credentials only when both
 * user and password are non-empty. Any failure while building the proxy is logged and rethrown.
 */
using System;
using System.Net;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;

namespace ScaAppClient
{
    public class ClientProxyService : IClientProxyService
    {
        private readonly IExtendedLogger _logger;
        private readonly IScaAppClientConfiguration _clientConfiguration;

        public ClientProxyService(IScaAppClientConfiguration clientConfiguration, IExtendedLogger logger)
        {
            _clientConfiguration = clientConfiguration;
            _logger = logger;
        }

        public WebProxy GetClientProxy()
        {
            // && binds tighter than ||, so null comes back when the map is null or holds neither
            // key.
            if (_clientConfiguration.Proxies == null ||
                !_clientConfiguration.Proxies.ContainsKey(ProxyType.HTTP) &&
                !_clientConfiguration.Proxies.ContainsKey(ProxyType.HTTPS))
            {
                return null;
            }

            try
            {
                var proxyVariables = GetProxyVariables();
                var proxy = new WebProxy(new Uri($"{(proxyVariables.Host.StartsWith("http") ? proxyVariables.Host : $"http://{proxyVariables.Host}")}:{proxyVariables.Port}"));
                if (!string.IsNullOrEmpty(proxyVariables.User) && !string.IsNullOrEmpty(proxyVariables.Password))
                {
                    proxy.Credentials = new NetworkCredential(proxyVariables.User, proxyVariables.Password);
                }

                return proxy;
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while configuring the proxy!", ex);
                throw;
            }
        }

        private Proxy GetProxyVariables()
        {
            return _clientConfiguration.Proxies.ContainsKey(ProxyType.HTTPS)
                ? _clientConfiguration.Proxies[ProxyType.HTTPS]
                : _clientConfiguration.Proxies[ProxyType.HTTP];
        }
    }
}
