/*
 * Contract for gathering every applicable fingerprint of one existing file.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public interface IFingerprintService
    {
        Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath);
    }
}
