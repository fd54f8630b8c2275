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

        /// <summary>
        /// Sets the INI file the values come from. The file is read when <see cref="Build"/> runs; a
        /// missing file counts as empty.
        /// </summary>
        public ConfigurationBuilder<T> UseIniFile(string iniFilePath)
        {
            _iniFilePath = iniFilePath ?? throw new ArgumentNullException(nameof(iniFilePath));
            return this;
        }

        /// <summary>
        /// Reads the file and returns an instance of <typeparamref name="T"/>, an interface made of
        /// properties only (inherited interfaces included) of type string, int, bool or an enum,
        /// nullable or not.
        /// </summary>
        public T Build()
        {
            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            ((ConfigurationProxy)(object)proxy).Initialize(typeof(T), IniFile.Read(_iniFilePath));
            return proxy;
        }
    }
}
