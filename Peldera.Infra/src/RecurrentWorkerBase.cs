using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <inheritdoc cref="IRecurrentWorker"/>
    [PublicAPI]
    public abstract class RecurrentWorkerBase : IRecurrentWorker
    {
        /// <inheritdoc />
        public abstract Task WorkAsync();

        /// <inheritdoc />
        public TimeSpan WorkInterval { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecurrentWorkerBase"/> class.
        /// </summary>
        /// <param name="workInterval">The work interval.</param>
        protected RecurrentWorkerBase(TimeSpan workInterval)
        {
            // Stored as given; no range check is done here.
            WorkInterval = workInterval;
        }

    }
}
