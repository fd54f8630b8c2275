using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Implements a configuration interface for <see cref="ConfigurationProvider"/>: property getters return the loaded
    /// values and property setters replace them. Not meant to be used directly.
    /// </summary>
    [UsedImplicitly]
    internal class ConfigurationProxy : DispatchProxy
    {
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        private Type _interfaceType;

        internal void Initialize([NotNull] Type interfaceType, [NotNull] IDictionary<string, object> values)
        {
            _interfaceType = interfaceType;
            foreach (var pair in values)
            {
                _values[pair.Key] = pair.Value;
            }
        }

        /// <inheritdoc />
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            Ensure.NotNull(nameof(targetMethod), targetMethod);

            // Only property accessors are served; any other interface member has no configured
            // behaviour.
            if (targetMethod.IsSpecialName && targetMethod.Name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
            {
                return _values.TryGetValue(targetMethod.Name.Substring(4), out var value) ? value : DefaultOf(targetMethod.ReturnType);
            }

            if (targetMethod.IsSpecialName && targetMethod.Name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                _values[targetMethod.Name.Substring(4)] = args[0];
                return null;
            }

            throw new NotSupportedException($"Only properties are supported by a configuration [interface={_interfaceType?.Name}, member={targetMethod.Name}]");
        }

        private static object DefaultOf(Type type) => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
