using System;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Tells <see cref="ConfigurationProvider"/> how to load a configuration property
    /// </summary>
    [PublicAPI]
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class ConfigurationOptionsAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets a value indicating whether the property may be missing from the source. When true, a
        /// missing property takes <see cref="DefaultValue"/>; when false, a missing property is an error.
        /// </summary>
        public bool AllowDefault { get; set; }

        /// <summary>
        /// Gets or sets the value a missing property takes when <see cref="AllowDefault"/> is set. It is used as
        /// given, so it must have the property's type; null means the default of that type.
        /// </summary>
        [CanBeNull]
        public object DefaultValue { get; set; }
    }
}
