using System.Threading;
using System.Threading.Tasks;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Reads scan results from a SAST server.
    /// </summary>
    public interface ISastServerProvider
    {
        /// <summary>
        /// Logs in, finds the project (by id when given, else by name) and returns the results of its
        /// latest finished scan, or null when it has none.
        /// </summary>
        /// <exception cref="System.ArgumentException">The settings are incomplete or invalid</exception>
        /// <exception cref="SastAuthenticationException">The server refused the login</exception>
        /// <exception cref="SastServerException">The server failed or does not know the project</exception>
        Task<SastScanResults> GetLatestResultsAsync(SastServerSettings settings, CancellationToken cancellationToken = default);
    }
}
