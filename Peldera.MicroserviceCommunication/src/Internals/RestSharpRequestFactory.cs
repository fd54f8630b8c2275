/*
 * Builds a RestSharp request from the resource and method, adding a JSON body when one is given,
 * then headers from the authentication header factory, then applying the caller's adapters in list
 * order.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using MoreLinq;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public class RestSharpRequestFactory : IRestSharpRequestFactory
    {
        private readonly IRequestHeadersCreator _requestHeadersCreator;

        public RestSharpRequestFactory(IRequestHeadersCreator requestHeadersCreator)
        {
            _requestHeadersCreator = requestHeadersCreator;
        }

        public IRestRequest CreateRequest(Method method, string resource, object body,
            AuthenticationHeadersFactory authenticationHeadersFactory,
            IList<Action<IRestRequest>> restRequestAdapters)
        {
            var request = new RestRequest(resource, method);

            if (body != null)
            {
                request.AddJsonBody(body);
            }

            // The factory is invoked even when there is no body, so it must not be null.
            var authenticationHeaders = authenticationHeadersFactory(_requestHeadersCreator);
            if (!authenticationHeaders.IsNullOrEmpty())
            {
                request.AddHeaders(authenticationHeaders);
            }

            // Adapters run last, so they see the body and headers already set and can change them;
            // a null adapter list is skipped.
            restRequestAdapters?.ForEach(adapter => { adapter(request); });

            return request;
        }
    }
}
