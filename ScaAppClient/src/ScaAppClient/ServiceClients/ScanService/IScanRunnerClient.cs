/*
 * Declares a client that starts a scan from resolved sources, a SAST result, a project ID and a
 * version, and returns a Guid.
 */
using Peldera.SourceResolver;

using System;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ScanService
{
    public interface IScanRunnerClient
    {
        /// <summary>
        /// Starts a scan
        /// </summary>
        Task<Guid> StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version);
    }
}
