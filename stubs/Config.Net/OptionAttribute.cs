// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;

namespace Config.Net
{
    /// <summary>
    /// Marks a configuration interface property with a default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class OptionAttribute : Attribute
    {
        /// <summary>
        /// Value returned when the key is missing or empty; it has the property type.
        /// </summary>
        public object DefaultValue { get; set; }
    }
}
