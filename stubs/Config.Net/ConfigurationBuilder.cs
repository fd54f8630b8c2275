// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Config.Net
{
    /// <summary>
    /// Builds an implementation of the configuration interface <typeparamref name="T"/> whose
    /// property reads come from INI files.
    /// </summary>
    public class ConfigurationBuilder<T> where T : class
    {
        private readonly List<(string Path, bool ParseInlineComments)> _iniFiles = new List<(string, bool)>();

        /// <summary>
        /// Adds an INI file as a source. The file is read when <see cref="Build"/> runs; a missing
        /// file counts as empty. When several files are added, the first one holding a key wins.
        /// With <paramref name="parseInlineComments"/> set, text after ';' or '#' in a value is dropped.
        /// </summary>
        public ConfigurationBuilder<T> UseIniFile(string iniFilePath, bool parseInlineComments = false)
        {
            if (iniFilePath == null)
            {
                throw new ArgumentNullException(nameof(iniFilePath));
            }

            _iniFiles.Add((iniFilePath, parseInlineComments));
            return this;
        }

        /// <summary>
        /// Reads the sources and returns an instance of <typeparamref name="T"/>, which must be an
        /// interface made of properties only (inherited interfaces included).
        /// </summary>
        public T Build()
        {
            if (!typeof(T).IsInterface)
            {
                throw new InvalidOperationException($"{typeof(T).FullName} is not an interface.");
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (path, parseInlineComments) in _iniFiles)
            {
                foreach (var pair in IniFile.Read(path, parseInlineComments))
                {
                    values.TryAdd(pair.Key, pair.Value);
                }
            }

            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            ((ConfigurationProxy)(object)proxy).Initialize(typeof(T), values);
            return proxy;
        }
    }
}
