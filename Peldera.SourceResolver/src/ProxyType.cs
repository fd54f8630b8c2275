/*
 * Proxy protocol kinds used to key scan proxies: HTTP and HTTPS.
 */
namespace Peldera.SourceResolver
{
    public enum ProxyType
    {
        HTTP,
        HTTPS
    }
}
