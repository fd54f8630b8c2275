using Peldera.Infra;

namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// A request for the SAST results of one project.
    /// </summary>
    public sealed class SastProxyScanRequest
    {
        public SastProxyScanRequest(SastServerSettings serverSettings)
        {
            Ensure.NotNull(nameof(serverSettings), serverSettings);

            ServerSettings = serverSettings;
        }

        public SastServerSettings ServerSettings { get; }
    }
}
