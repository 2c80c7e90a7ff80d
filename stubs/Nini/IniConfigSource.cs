// Stand-in for the Nini configuration library (Nini.Config), which NuGet does not serve.
// Only what the hub calls: an INI file read into sections of keys and values.
using System;
using System.Collections.Generic;
using System.IO;

namespace Nini.Config
{
    public interface IConfig
    {
        bool Contains(string key);
        string GetString(string key, string defaultValue = null);
        bool GetBoolean(string key, bool defaultValue = false);
        int GetInt(string key, int defaultValue = 0);
        string[] GetKeys();
    }

    public class ConfigCollection
    {
        private Dictionary<string, IConfig> configs = new Dictionary<string, IConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>La seccion con ese nombre, o null si no existe</summary>
        public IConfig this[string name]
        {
            get
            {
                IConfig config;
                return configs.TryGetValue(name, out config) ? config : null;
            }
        }

        internal void Add(string name, IConfig config)
        {
            configs[name] = config;
        }
    }

    public abstract class ConfigSourceBase
    {
        public ConfigCollection Configs { get; } = new ConfigCollection();
    }

    public class IniConfigSource : ConfigSourceBase
    {
        public IniConfigSource(string path)
        {
            IniConfig section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new IniConfig();
                    Configs.Add(line.Substring(1, line.Length - 2).Trim(), section);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section == null || equals < 1)
                    throw new FormatException("Linea invalida en " + path + ": " + raw);
                section.Values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        private class IniConfig : IConfig
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public bool Contains(string key)
            {
                return Values.ContainsKey(key);
            }

            public string GetString(string key, string defaultValue = null)
            {
                string value;
                return Values.TryGetValue(key, out value) ? value : defaultValue;
            }

            public bool GetBoolean(string key, bool defaultValue = false)
            {
                string value = GetString(key);
                if (value == null)
                    return defaultValue;
                switch (value.ToLowerInvariant())
                {
                    case "true": case "yes": case "on": case "1": return true;
                    case "false": case "no": case "off": case "0": return false;
                }
                throw new FormatException("Valor booleano invalido para " + key + ": " + value);
            }

            public int GetInt(string key, int defaultValue = 0)
            {
                string value = GetString(key);
                return value == null ? defaultValue : int.Parse(value);
            }

            public string[] GetKeys()
            {
                return new List<string>(Values.Keys).ToArray();
            }
        }
    }
}
