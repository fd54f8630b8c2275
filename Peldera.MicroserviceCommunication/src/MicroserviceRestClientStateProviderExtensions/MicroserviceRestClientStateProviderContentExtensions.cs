/*
 * Fluent helpers that register client adapters controlling response deserialization. Each adapter
 * runs only when the client is built for a call, not when the helper is invoked.
 */
using System;
using Peldera.Infra;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serialization;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderContentExtensions
  {
    public static IMicroserviceRestClientState IgnoreResponse(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      return state.AddRestClientAdapter(client =>
      {
        // All registered handlers are removed and the wildcard content type is mapped to a factory
        // that returns null. Deserialization failures are also switched off, so any response body
        // is accepted without a deserializer error.
        client.ClearHandlers();
        client.AddHandler("*", () => null);
        client.FailOnDeserializationError = false;
        client.ThrowOnDeserializationError = false;
      });
    }

    public static IMicroserviceRestClientState SetSerializer(this IMicroserviceRestClientStateProvider stateProvider, Func<IRestSerializer> serializerFactory)
    {
      Ensure.NotNull(nameof(serializerFactory), serializerFactory);

      var state = stateProvider.GetState();
      return state.AddRestClientAdapter(client => client.UseSerializer(serializerFactory));
    }

    public static IMicroserviceRestClientState SetDefaultContentHandler(this IMicroserviceRestClientStateProvider stateProvider, Func<IDeserializer> deserializerFactory)
    {
      Ensure.NotNull(nameof(deserializerFactory), deserializerFactory);

      var state = stateProvider.GetState();
      // "*" is the wildcard content type, used when no more specific handler matches.
      return state.SetContentHandler("*", deserializerFactory);
    }

    public static IMicroserviceRestClientState SetContentHandler(this IMicroserviceRestClientStateProvider stateProvider, string contentType, Func<IDeserializer> deserializerFactory)
    {
      Ensure.NotNullOrWhitespace(nameof(contentType), contentType);
      Ensure.NotNull(nameof(deserializerFactory), deserializerFactory);

      var state = stateProvider.GetState();
      // Adapters run in the order they were registered, so a handler added after IgnoreResponse is
      // applied after the handlers have been cleared.
      return state.AddRestClientAdapter(client => client.AddHandler(contentType, deserializerFactory));
    }
  }
}
