using System.Threading.Tasks;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Gets the SAST results of a project for correlation with the resolved dependencies.
    /// </summary>
    public interface ISastProxyProvider
    {
        /// <summary>
        /// Returns the results JSON of the project's latest finished scan without the results of
        /// unsupported languages, or an empty string when the project has no finished scan.
        /// </summary>
        /// <exception cref="System.ArgumentException">The settings are incomplete or invalid</exception>
        /// <exception cref="SastAuthenticationException">The server refused the login</exception>
        /// <exception cref="SastServerException">The server failed or does not know the project</exception>
        /// <exception cref="System.TimeoutException">The request took longer than the scan timeout</exception>
        Task<string> RunSastProxyScanAsync(SastProxyScanRequest request);
    }
}
