/*
 * Contract for building a request from a method, resource and body, together with an
 * authentication header factory and a list of request adapters.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpRequestFactory
    {
        IRestRequest CreateRequest(Method method, string resource, object body,
            AuthenticationHeadersFactory authenticationHeadersFactory,
            IList<Action<IRestRequest>> restRequestAdapters);
    }
}
