// Stand-in for the Config.Net library, written for this project; covers only what the callers use.
using System;
using System.Collections.Generic;
using System.IO;

namespace Config.Net
{
    /// <summary>
    /// Minimal INI reader: "key=value" lines, whole-line ';' and '#' comments, whitespace trimmed.
    /// Keys compare case-insensitively and the last occurrence of a key wins.
    /// </summary>
    internal static class IniFile
    {
        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return values;
            }

            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                var separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, separator).Trim();
                values[key] = line.Substring(separator + 1).Trim();
            }

            return values;
        }
    }
}
