// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;
using System.Reflection;

namespace Config.Net
{
    /// <summary>
    /// Builds an implementation of the configuration interface <typeparamref name="T"/> whose
    /// property reads come from an INI file.
    /// </summary>
    public class ConfigurationBuilder<T> where T : class
    {
        private string _iniFilePath;
        private bool _parseInlineComments;

        /// <summary>
        /// Sets the INI file the values come from. The file is read when <see cref="Build"/> runs; a
        /// missing file counts as empty. With <paramref name="parseInlineComments"/> set, text after
        /// ';' or '#' in a value is dropped.
        /// </summary>
        public ConfigurationBuilder<T> UseIniFile(string iniFilePath, bool parseInlineComments = false)
        {
            _iniFilePath = iniFilePath ?? throw new ArgumentNullException(nameof(iniFilePath));
            _parseInlineComments = parseInlineComments;
            return this;
        }

        /// <summary>
        /// Reads the file and returns an instance of <typeparamref name="T"/>, which must be an
        /// interface made of properties only (inherited interfaces included).
        /// </summary>
        public T Build()
        {
            if (!typeof(T).IsInterface)
            {
                throw new InvalidOperationException($"{typeof(T).FullName} is not an interface.");
            }

            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            ((ConfigurationProxy)(object)proxy).Initialize(typeof(T), IniFile.Read(_iniFilePath, _parseInlineComments));
            return proxy;
        }
    }
}
