using System;
using System.Collections.Generic;
using System.IO;

namespace SOLMERA.Common
{
    /// <summary>
    /// Reads config.ini once: "[SECTION]" headers and "key = value" lines, section and key names
    /// case-insensitive, values trimmed and cut at "#", the same way the editor's save reads them.
    /// A missing file or key gives the caller's default.
    /// </summary>
    public class ConfigReader
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ConfigReader(string path)
        {
            if (!File.Exists(path))
                return;

            Dictionary<string, string> current = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    var name = trimmed.Substring(1, trimmed.Length - 2);
                    if (!_sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sections[name] = current;
                    }
                }
                else if (current != null && trimmed.Contains("="))
                {
                    var idx = trimmed.IndexOf('=');
                    var value = trimmed.Substring(idx + 1);
                    var commentIdx = value.IndexOf('#');
                    if (commentIdx >= 0)
                        value = value.Substring(0, commentIdx);
                    current[trimmed.Substring(0, idx).Trim()] = value.Trim();
                }
            }
        }

        public string Get(string section, string key, string defaultValue)
        {
            return _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value)
                ? value
                : defaultValue;
        }

        public int GetInt(string section, string key, int defaultValue)
        {
            return int.TryParse(Get(section, key, null), out var value) ? value : defaultValue;
        }

        public bool GetBool(string section, string key, bool defaultValue)
        {
            return bool.TryParse(Get(section, key, null), out var value) ? value : defaultValue;
        }
    }
}
