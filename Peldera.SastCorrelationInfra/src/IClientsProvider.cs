using System;
using System.Net.Http;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Hands out the HTTP clients that talk to SAST servers.
    /// </summary>
    public interface IClientsProvider
    {
        /// <summary>
        /// A client whose base address is <paramref name="serverUrl"/> (ending with a slash), shared
        /// by all callers of the same server; requests carry their own authorization header.
        /// </summary>
        HttpClient GetClient(Uri serverUrl);
    }
}
