using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    ///     Metric data object to send to Metric system
    /// </summary>
    public abstract class MetricData : IMetricData
    {
        [NotNull] private DateTime _timestampUtc = DateTime.UtcNow;

        private int _storageResolution = 1;

        public IReadOnlyCollection<double> Counts { get; set; } = new List<double>();

        public IDictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>();

        public StatisticSet StatisticValues { get; set; } = new StatisticSet();

        public IReadOnlyCollection<double> Values { get; set; } = new List<double>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="MetricData"/> class named after its type.
        /// </summary>
        protected MetricData()
        {
            // The default name comes from the runtime type, so GeneralMetricData becomes
            // general_metric_data before any caller sets a name.
            MetricName = $"{GetType().Name}".ConvertCamelCaseToUnderscore();
        }

        /// <summary>
        /// Gets or sets the name of the metric.
        /// </summary>
        /// <value>
        /// The name of the metric.
        /// </value>
        public string MetricName { get; set; }

        /// <summary>
        /// Gets or sets the storage resolution. By default 1.
        /// </summary>
        /// <value>
        /// The storage resolution.
        /// </value>
        /// <exception cref="System.ArgumentOutOfRangeException">StorageResolution must be between 1-60</exception>
        public int StorageResolution
        {
            get => this._storageResolution;
            set
            {
                // Allowed values are 1 to 60 inclusive; 0 or 61 throws and keeps the previous
                // value.
                if (value > 60 || value < 1)
                {
                    throw new ArgumentOutOfRangeException("StorageResolution must be between 1-60");
                }

                this._storageResolution = value;
            }
        }

        public DateTime TimestampUtc
        {
            get => this._timestampUtc;
            // A Local or Unspecified kind is converted to UTC with ToUniversalTime, which treats
            // Unspecified as local time.
            set => this._timestampUtc = value.ToUniversalTime();
        }

        public MetricUnit Unit { get; set; }

        public double Value { get; set; }
    }
}
