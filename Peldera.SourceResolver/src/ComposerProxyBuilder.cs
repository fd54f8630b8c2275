/*
 * Turns the scan's proxy settings into entries keyed http_proxy or https_proxy whose values are
 * proxy URLs, with credentials escaped and included only when both user and password are set.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver;

public sealed class ComposerProxyBuilder : IComposerProxyBuilder
{
    public IDictionary<string, string> GetProxy(IDictionary<ProxyType,Proxy> scanArgumentsProxies)
    {
        var result = new Dictionary<string, string>();

        // Dictionary.Add throws on a repeated key, e.g. two proxy types outside HTTP and HTTPS
        // both map to "_proxy".
        foreach (var (proxyType, value) in scanArgumentsProxies)
        {
            var (key, proxyValue) = BuildProxy(proxyType, value);
            result.Add(key, proxyValue);
        }

        return result;
    }

    private (string key, string proxyValue) BuildProxy(ProxyType proxyType, Proxy value)
    {
        // Any type other than HTTP or HTTPS gets an empty scheme, giving the key "_proxy" and a
        // value starting with "://".
        var scheme = proxyType switch
        {
            ProxyType.HTTP => "http",
            ProxyType.HTTPS => "https",
            _ => string.Empty
        };

        // no user or password for proxy
        var proxyValue = value.User == null || value.Password == null
            ? $"{scheme}://{value.Host}:{value.Port}"
            : $"{scheme}://{System.Uri.EscapeDataString(value.User)}:{System.Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}";

        return ($"{scheme}_proxy", proxyValue.Trim());
    }
}
