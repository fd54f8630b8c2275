using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// A worker that does a piece of work again and again, waiting <see cref="WorkInterval"/> between runs
    /// </summary>
    [PublicAPI]
    public interface IRecurrentWorker
    {
        /// <summary>
        /// Does one run of the work.
        /// </summary>
        [NotNull]
        Task WorkAsync();

        /// <summary>
        /// Gets the time to wait between two runs of <see cref="WorkAsync"/>.
        /// </summary>
        TimeSpan WorkInterval { get; }
    }
}
