/*
 * Builds authentication header name-value pairs from a given IRequestHeadersCreator.
 */
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public delegate IDictionary<string, string> AuthenticationHeadersFactory(
        IRequestHeadersCreator creator);
}
