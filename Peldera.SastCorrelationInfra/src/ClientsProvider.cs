using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using Peldera.Infra;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Keeps one HTTP client per SAST server address for the lifetime of the provider.
    /// </summary>
    public sealed class ClientsProvider : IClientsProvider, IDisposable
    {
        private readonly ConcurrentDictionary<string, Lazy<HttpClient>> _clients = new ConcurrentDictionary<string, Lazy<HttpClient>>(StringComparer.OrdinalIgnoreCase);

        public HttpClient GetClient(Uri serverUrl)
        {
            Ensure.NotNull(nameof(serverUrl), serverUrl);
            Ensure.That("serverUrl is absolute", serverUrl.IsAbsoluteUri);

            var baseAddress = ToBaseAddress(serverUrl);

            return _clients.GetOrAdd(baseAddress.AbsoluteUri, _ => new Lazy<HttpClient>(() => CreateClient(baseAddress))).Value;
        }

        public void Dispose()
        {
            foreach (var client in _clients.Values)
            {
                if (client.IsValueCreated)
                {
                    client.Value.Dispose();
                }
            }

            _clients.Clear();
        }

        /// <summary>
        /// Drops query and fragment and ends the path with a slash, so that relative request paths
        /// keep a server path such as "http://host/sast/".
        /// </summary>
        private static Uri ToBaseAddress(Uri serverUrl)
        {
            var builder = new UriBuilder(serverUrl)
            {
                Query = string.Empty,
                Fragment = string.Empty
            };

            if (!builder.Path.EndsWith("/", StringComparison.Ordinal))
            {
                builder.Path += "/";
            }

            return builder.Uri;
        }

        private static HttpClient CreateClient(Uri baseAddress)
        {
            var client = new HttpClient
            {
                BaseAddress = baseAddress
            };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }
    }
}
