using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Loads configuration objects
    /// </summary>
    [PublicAPI]
    public sealed class ConfigurationProvider
    {
        /// <summary>
        /// Loads a configuration from environment variables. Each property is read from the variable named as the
        /// property ("ExtractDepth"), or else from its upper-case underscore form ("EXTRACT_DEPTH").
        /// </summary>
        /// <remarks>
        /// An object implementing the interface is created; its properties hold the loaded values and any
        /// setter replaces them.
        /// Only the properties the interface declares itself are loaded, not those of interfaces it inherits.
        /// A property without <see cref="ConfigurationOptionsAttribute"/>, or whose attribute does not allow a
        /// default, must have its variable set.
        /// </remarks>
        /// <typeparam name="T">The configuration interface</typeparam>
        /// <returns>The loaded configuration</returns>
        /// <exception cref="InvalidOperationException">A required variable is missing, or a value cannot be converted to its property's type</exception>
        [NotNull]
        public T LoadFromEnvironmentVariables<T>() where T : class
        {
            var values = new Dictionary<string, object>();
            foreach (var property in typeof(T).GetProperties())
            {
                var attribute = property.GetCustomAttribute<ConfigurationOptionsAttribute>();
                values[property.Name] = TryReadProperty(property, attribute, out var value)
                    ? value
                    : DefaultOf(property, attribute?.DefaultValue);
            }

            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            ((ConfigurationProxy)(object)proxy).Initialize(typeof(T), values);
            return proxy;
        }

        /// <summary>
        /// Reads the variable of a property. False means the variable is missing and the property allows a default.
        /// </summary>
        private static bool TryReadProperty(PropertyInfo property, [CanBeNull] ConfigurationOptionsAttribute attribute, out object value)
        {
            var variableNames = new[] { property.Name, property.Name.ConvertCamelCaseToUnderscore().ToUpperInvariant() };
            var rawValue = variableNames
                .Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(_ => _ != null);

            if (rawValue == null)
            {
                if (attribute != null && attribute.AllowDefault)
                {
                    value = null;
                    return false;
                }

                throw new InvalidOperationException(
                    $"Missing configuration value [property={property.DeclaringType?.Name}.{property.Name}, variables={string.Join(", ", variableNames)}]");
            }

            try
            {
                value = ConvertValue(rawValue, property.PropertyType);
                return true;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"Invalid configuration value [property={property.DeclaringType?.Name}.{property.Name}, value={rawValue}]", e);
            }
        }

        private static object DefaultOf(PropertyInfo property, [CanBeNull] object defaultValue)
        {
            var type = property.PropertyType;
            return defaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        }

        private static object ConvertValue([NotNull] string rawValue, [NotNull] Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return rawValue;
            }

            return Convert.ChangeType(rawValue.Trim(), type, CultureInfo.InvariantCulture);
        }
    }
}
