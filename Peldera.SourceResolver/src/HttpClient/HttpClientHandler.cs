/*
 * IHttpClient adapter that holds one HttpClient per instance; headers set on DefaultRequestHeaders
 * apply to every later GetAsync call made through that instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.HttpClient
{
    public sealed class HttpClientHandler : IHttpClient
    {
        private readonly System.Net.Http.HttpClient _httpClient;

        public HttpClientHandler()
        {
            _httpClient = new();
        }
        
        public HttpRequestHeaders DefaultRequestHeaders => _httpClient.DefaultRequestHeaders;
        
        public Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            return _httpClient.GetAsync(uri);
        }
    }
}
