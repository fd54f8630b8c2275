// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;

namespace Config.Net
{
    /// <summary>
    /// Marks a configuration interface property with a default value and, optionally, the key
    /// name to look up instead of the property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class OptionAttribute : Attribute
    {
        /// <summary>
        /// Key name used instead of the property name; null or empty means the property name.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Value returned when the key is missing or empty; converted to the property type.
        /// </summary>
        public object DefaultValue { get; set; }
    }
}
