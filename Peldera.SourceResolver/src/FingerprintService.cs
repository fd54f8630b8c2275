/*
 * Runs each supplied collector whose pattern matches a file and gathers their fingerprints into
 * one list, one entry per matching collector, in the order the collectors were supplied.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.SourceResolver
{
    public sealed class FingerprintService : IFingerprintService
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IReadOnlyCollection<IFingerprintCollector> _fingerprintCollectors;

        public FingerprintService(IReadOnlyCollection<IFingerprintCollector> fingerprintCollectors)
        {
            _fingerprintCollectors = fingerprintCollectors;
        }

        public async Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath)
        {
            Ensure.NotNullOrWhitespace(nameof(fullPath), fullPath);
            Ensure.FileExists(fullPath);

            Logger.Debug($"Collecting fingerprints for \"{fullPath}\"", new { Path = fullPath });
            var fingerprints = new List<Fingerprint>();
            // Collectors run one after another, each awaited before the next; for collectors built
            // on FingerprintCollectorBase the file is opened once per matching collector.
            foreach (var collector in _fingerprintCollectors)
            {
                if(collector.ShouldCollectFingerprints(fullPath))
                {
                    Logger.Debug($"Collecting fingerprints of type {collector.FingerprintType}", new {Path = fullPath, collector.FingerprintType});
                    fingerprints.Add(await collector.CollectFileFingerprintAsync(fullPath));
                }
            }

            // A file that no collector matches yields an empty list, not null.
            return fingerprints;
        }
    }
}
