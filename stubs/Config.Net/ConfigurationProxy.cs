// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Config.Net
{
    /// <summary>
    /// Runtime implementation of a configuration interface. Getters return a value stored through
    /// the setter on this instance, else the INI value, else the Option default, else default(T).
    /// Setters keep the value in memory only.
    /// </summary>
    internal class ConfigurationProxy : DispatchProxy
    {
        private readonly Dictionary<MethodInfo, PropertyInfo> _getters = new Dictionary<MethodInfo, PropertyInfo>();
        private readonly Dictionary<MethodInfo, PropertyInfo> _setters = new Dictionary<MethodInfo, PropertyInfo>();
        private readonly Dictionary<PropertyInfo, object> _assigned = new Dictionary<PropertyInfo, object>();
        private IReadOnlyDictionary<string, string> _values;

        internal void Initialize(Type interfaceType, IReadOnlyDictionary<string, string> values)
        {
            _values = values;

            var interfaces = new List<Type> { interfaceType };
            interfaces.AddRange(interfaceType.GetInterfaces());
            foreach (var type in interfaces)
            {
                foreach (var property in type.GetProperties())
                {
                    if (property.GetMethod != null)
                    {
                        _getters[property.GetMethod] = property;
                    }

                    if (property.SetMethod != null)
                    {
                        _setters[property.SetMethod] = property;
                    }
                }
            }
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (_setters.TryGetValue(targetMethod, out var setProperty))
            {
                // Setting a property here only keeps the value in this proxy's memory, so the INI
                // file never changes, unlike Config.Net, where an INI-backed setting writes the
                // new value back to its store.
                _assigned[setProperty] = args[0];
                return null;
            }

            if (_getters.TryGetValue(targetMethod, out var getProperty))
            {
                return _assigned.TryGetValue(getProperty, out var assigned) ? assigned : Read(getProperty);
            }

            throw new NotSupportedException($"Only properties are supported; {targetMethod.DeclaringType?.FullName}.{targetMethod.Name} is not one.");
        }

        private object Read(PropertyInfo property)
        {
            var option = property.GetCustomAttribute<OptionAttribute>();
            var type = property.PropertyType;

            if (_values.TryGetValue(property.Name, out var text) && text.Length > 0 && TryParse(text, type, out var parsed))
            {
                return parsed;
            }

            if (option?.DefaultValue != null)
            {
                return option.DefaultValue;
            }

            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static bool TryParse(string text, Type type, out object result)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            result = null;
            bool ok;

            if (target == typeof(string))
            {
                result = text;
                return true;
            }

            if (target.IsEnum)
            {
                return Enum.TryParse(target, text, true, out result);
            }

            if (target == typeof(bool))
            {
                ok = bool.TryParse(text, out var value);
                result = value;
            }
            else if (target == typeof(int))
            {
                ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
                result = value;
            }
            else
            {
                // Any property type other than string, enum, bool or int counts as unparseable
                // here and falls through to the Option default or default(T), unlike Config.Net,
                // which also parses types such as double, DateTime, TimeSpan and Uri.
                ok = false;
            }

            return ok;
        }
    }
}
