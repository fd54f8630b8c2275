/*
 * Builds a RestSharp client by passing the URL to the factory, then runs each adapter on it in
 * list order, so later adapters can override earlier settings.
 */
using System;
using System.Collections.Generic;
using MoreLinq.Extensions;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
  public class RestSharpClientCreator : IRestSharpClientCreator
  {
    public IRestClient CreateClient(Func<string, IRestClient> factory, IEnumerable<Action<IRestClient>> adapters, string url)
    {
      var client = factory(url);
      adapters.ForEach(adapter => adapter(client));

      return client;
    }
  }
}
