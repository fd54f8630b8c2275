using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver;

namespace ScaResolver.Utils
{
    /// <summary>
    ///     Static class responsible for parsing proxy parameters given in the command line
    /// </summary>
    public static class ProxyArgumentsParser
    {
        private const string TypeKey = "type";
        private const string HostKey = "host";
        private const string PortKey = "port";
        private const string UsernameKey = "username";
        private const string PasswordKey = "password";

        private static readonly Regex ProxyRegex = new Regex(
            $"(?<{TypeKey}>http|https)" +                             // Proxy type http or https
            @"(\:)" +                                                 // Colon character
            $"(?<{HostKey}>[0-9a-zA-Z-.]+)" +                         // Hostname. '-' and '.' are valid characters
            @"(\:)" +                                                 // Colon character
            $"(?<{PortKey}>\\d{{1,5}})" +                             // Port number
            $@"((\@)(?<{UsernameKey}>[^:@]+)(\:)(?<{PasswordKey}>.+))?" + // Optional, username and password if proxy needs authentication
            "$");                                                     // End of string. Verifies all string is usable

        /// <summary>
        ///     Parses proxies extracting their type and strings from them.
        /// </summary>
        /// <param name="proxies">Collection of proxy strings. e.g. "https:hello.com:4434@user:pass"</param>
        /// <returns name="proxyDict">Dictionary containing a ProxyType key and Proxy value</returns>
        public static IDictionary<ProxyType, Proxy> ParseProxies(ICollection<string> proxies)
        {
            // An empty input collection yields an empty dictionary.
            var proxyDict = new Dictionary<ProxyType, Proxy>();

            foreach (var p in proxies)
            {
                // The pattern has no start anchor, so a leading prefix such as "x-http:host:80"
                // still matches; only the tail up to the end of the string must fit.
                if (!ProxyRegex.IsMatch(p))
                {
                    throw new ArgumentException("Unable to retrieve proxy string components.\nProxy strings should be http:HOSTNAME:PORT and/or https:HOSTNAME:PORT .\nIf the proxy needs authentication, please include it as so: http:HOSTNAME:PORT@USERNAME:PASSWORD and/or https:HOSTNAME:PORT@USERNAME:PASSWORD .");
                }

                var proxyMatch = ProxyRegex.Match(p);

                var type = proxyMatch.Groups[TypeKey].Value;
                var host = proxyMatch.Groups[HostKey].Value;
                var port = proxyMatch.Groups[PortKey].Value;
                var user = proxyMatch.Groups[UsernameKey].Value;
                var password = proxyMatch.Groups[PasswordKey].Value;

                // The regex already limits type to http or https, so the throwing arm is reached
                // only if the pattern changes.
                var (proxyType, proxy) = type.ToLower() switch
                {
                    "http" => (ProxyType.HTTP, new Proxy {Host = host, Port = port}),
                    "https" => (ProxyType.HTTPS, new Proxy {Host = host, Port = port}),
                    _ => throw new ArgumentException(
                        "Unable to retrieve proxy type. Please make sure you are using http and/or https as proxy types.")
                };

                // Credentials are set only when both parts are non-empty; the regex makes them
                // either both present or both absent.
                if (!user.IsNullOrEmpty() && !password.IsNullOrEmpty())
                {
                    proxy.User = user;
                    proxy.Password = password;
                }

                // At most one proxy per type, so two "http:" entries fail the whole parse rather
                // than one replacing the other.
                if (proxyDict.ContainsKey(proxyType))
                {
                    throw new ArgumentException(
                        "Proxy type already exists. Please make sure there is only one proxy for each type (HTTP and/or HTTPS).");
                }

                proxyDict[proxyType] = proxy;
            }

            return proxyDict;
        }
    }
}
