using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication
{
    /// <summary>
    /// Builds the headers an outgoing call carries on behalf of the current request. Every map it
    /// returns is new, so callers may add to it.
    /// </summary>
    public interface IRequestHeadersCreator
    {
        /// <summary>
        /// Correlation, identity and authorization headers of the current request; a request id is
        /// always present.
        /// </summary>
        Dictionary<string, string> CreateAllHeaders();

        /// <summary>
        /// Only the correlation headers (the request id); a request id is always present.
        /// </summary>
        Dictionary<string, string> CreateCorrelationHeaders();
    }
}
