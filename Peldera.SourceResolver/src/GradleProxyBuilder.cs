/*
 * Turns the scan's proxy settings into Java system-property arguments for the Gradle command line,
 * one space-separated group per proxy type.
 */
using Peldera.SourceResolver.ScanConfiguration;
using System.Collections.Generic; 

namespace Peldera.SourceResolver
{
    public sealed class GradleProxyBuilder : IGradleProxyBuilder
    {
        public string GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
        {
            string proxiesCmdArguments = string.Empty;

            // Each group is trimmed and joined with one space, and the trailing space is trimmed
            // at the end; an empty dictionary yields an empty string.
            foreach (var (proxyType, value) in scanArgumentsProxies)
            {
                proxiesCmdArguments += BuildProxy(proxyType, value) + " ";
            }

            return proxiesCmdArguments.Trim();
        }

        private string BuildProxy(ProxyType proxyType, Proxy value)
        {
            var proxyTypeString = string.Empty;
            var cmdArguments = string.Empty;

            switch (proxyType)
            {
                case ProxyType.HTTP:
                    proxyTypeString = "-Dhttp";
                    break;
                case ProxyType.HTTPS:
                    proxyTypeString = "-Dhttps";
                    break;
                default:
                    break;
            }

            // Each property is added only when its value is non-null. For example, HTTP with Host
            // proxy and Port 8080 gives -Dhttp.proxyHost=proxy -Dhttp.proxyPort=8080.
            cmdArguments += value.Host != null ? proxyTypeString + ".proxyHost=" + value.Host + " " : string.Empty;
            cmdArguments += value.Port != null ? proxyTypeString + ".proxyPort=" + value.Port + " " : string.Empty;
            cmdArguments += value.User != null ? proxyTypeString + ".proxyUser=" + value.User + " " : string.Empty;
            cmdArguments += value.Password != null ? proxyTypeString + ".proxyPassword=" + value.Password + " " : string.Empty;

            return cmdArguments.Trim();
        }
    }
}
