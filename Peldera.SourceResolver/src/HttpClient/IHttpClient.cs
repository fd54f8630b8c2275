/*
 * Minimal HTTP contract exposing default request headers and an asynchronous GET by URI.
 */
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.HttpClient
{
    public interface IHttpClient
    {
        HttpRequestHeaders DefaultRequestHeaders { get; }

        Task<System.Net.Http.HttpResponseMessage> GetAsync(Uri uri);
    }
}
