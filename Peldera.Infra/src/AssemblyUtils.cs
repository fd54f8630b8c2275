using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    ///     Assembly helper
    /// </summary>
    public static class AssemblyUtils
    {
        /// <summary>
        /// Gets the embedded resource of the calling assembly whose name ends with the relative path
        /// </summary>
        /// <param name="relativePath">A relative path containing directory path and file name same as what would be relevant to the relevant assembly.
        /// On this moment we don't know on how to support including directories in embedded assemblies</param>
        [PublicAPI, NotNull]
        public static Stream GetEmbeddedResource([NotNull] string relativePath)
        {
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            // Resolves the caller's assembly, so resources are found in the assembly that calls
            // this method, not in this library.
            var calling = Assembly.GetCallingAssembly();
            // Backslashes become dots to match manifest resource names; the first resource ending
            // with that suffix wins, so a shorter path can match more than one resource.
            return calling.GetManifestResourceNames()
                          .Where(_ => _.EndsWith(relativePath.Replace('\\', '.')))
                          .FirstOrNone()
                          .Case(_ => calling.GetManifestResourceStream(_),
                                () => throw new FileNotFoundException($"{nameof(GetEmbeddedResource)} failed [{nameof(relativePath)}={relativePath}]"));
        }

        /// <summary>
        /// Gets a custom attribute for the calling assembly
        /// </summary>
        /// <typeparam name="T">The type of attribute to retrieve</typeparam>
        /// <returns>A list of matching attributes for the calling assembly</returns>
        [PublicAPI, NotNull]
        public static IReadOnlyCollection<T> GetCustomAssemblyAttribute<T>()
        {
            // Also tied to the caller's assembly; returns an empty list when no attribute matches.
            return Assembly.GetCallingAssembly().GetCustomAttributes(typeof(T), inherit: false).Cast<T>().ToList();
        }
    }
}
