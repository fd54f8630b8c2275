/*
 * Contract for obtaining an IRestClient for a URL, given a client factory function and a sequence
 * of client adapters.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpClientCreator
    {
        IRestClient CreateClient(Func<string, IRestClient> factory, IEnumerable<Action<IRestClient>> adapters,
            string url);
    }
}
