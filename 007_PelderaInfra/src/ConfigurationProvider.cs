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
            foreach (var property in GetInterfaceProperties(typeof(T)))
            {
                var attribute = property.GetCustomAttribute<ConfigurationOptionsAttribute>();
                values[property.Name] = TryReadProperty(property, attribute, out var value)
                    ? value
                    : ConvertDefault(property, attribute?.DefaultValue);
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

        private static object ConvertDefault(PropertyInfo property, [CanBeNull] object defaultValue)
        {
            var type = property.PropertyType;
            if (defaultValue == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (type.IsInstanceOfType(defaultValue))
            {
                return defaultValue;
            }

            // Attribute arguments are constants, so a default may be given in another type than the
            // property's, for example an int for a long.
            return ConvertValue(Convert.ToString(defaultValue, CultureInfo.InvariantCulture), type);
        }

        private static object ConvertValue([NotNull] string rawValue, [NotNull] Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return rawValue;
            }

            var trimmed = rawValue.Trim();
            if (type == typeof(bool))
            {
                // Besides true and false, the usual switch spellings 1/0, yes/no and on/off are accepted.
                switch (trimmed.ToLowerInvariant())
                {
                    case "true": case "1": case "yes": case "on": return true;
                    case "false": case "0": case "no": case "off": return false;
                    default: throw new FormatException($"Not a boolean: {rawValue}");
                }
            }

            return Convert.ChangeType(trimmed, type, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<PropertyInfo> GetInterfaceProperties(Type interfaceType)
        {
            // Properties of inherited interfaces are not returned by GetProperties on an interface.
            return new[] { interfaceType }
                .Concat(interfaceType.GetInterfaces())
                .SelectMany(_ => _.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                .Where(_ => _.GetIndexParameters().Length == 0)
                .GroupBy(_ => _.Name)
                .Select(_ => _.First());
        }
    }
}
