using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peldera.Logging.Logger
{
    /// <summary>
    /// Turns a type into a logger name: namespace and class, generic arguments written out,
    /// compiler-made classes (lambdas, async state machines) replaced by the class holding them.
    /// </summary>
    internal static class LoggerNames
    {
        public static string For(Type type)
        {
            var named = type;
            while (named.DeclaringType != null && IsCompilerGenerated(named))
            {
                named = named.DeclaringType;
            }

            return Format(named, qualified: true);
        }

        private static bool IsCompilerGenerated(Type type)
        {
            return type.Name.StartsWith("<", StringComparison.Ordinal) || type.IsDefined(typeof(CompilerGeneratedAttribute), false);
        }

        private static string Format(Type type, bool qualified)
        {
            if (type.IsGenericParameter)
            {
                return type.Name;
            }

            var name = type.Name;
            var arityMark = name.IndexOf('`');
            if (arityMark >= 0)
            {
                name = name.Substring(0, arityMark);
            }

            // Nested generic types carry their outer types' arguments first; only their own are
            // written after their own name.
            var arguments = type.GetGenericArguments();
            var outerArgumentCount = type.IsNested ? type.DeclaringType.GetGenericArguments().Length : 0;
            var ownArguments = arguments.Skip(outerArgumentCount).ToArray();
            if (ownArguments.Length > 0)
            {
                name += "<" + string.Join(", ", ownArguments.Select(argument => Format(argument, qualified: false))) + ">";
            }

            if (!qualified)
            {
                return name;
            }

            if (type.IsNested)
            {
                return Format(type.DeclaringType, qualified: true) + "+" + name;
            }

            return string.IsNullOrEmpty(type.Namespace) ? name : type.Namespace + "." + name;
        }
    }
}
