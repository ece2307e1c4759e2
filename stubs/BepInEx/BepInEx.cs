// Stand-in for BepInEx 5, the plug-in loader, which cannot run here: the plug-in attribute and base
// class, the config folder, config files and the log source that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as text here; BepInEx's BepInPlugin parses the version string into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game folder; set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to standard output with its level and source.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file in "[Section]" and "Key = Value" form. Values already in the file are read
    /// back on Bind; every bound entry, and every line of the file not bound yet, is written back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly List<KeyValuePair<string, string>> _fileValues = new List<KeyValuePair<string, string>>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            string section = string.Empty;
            foreach (string rawLine in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                {
                    _fileValues.Add(new KeyValuePair<string, string>(section + "\n" + line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            int index = _fileValues.FindIndex(pair => pair.Key == section + "\n" + key);
            if (index >= 0 && entry.TryParse(_fileValues[index].Value, out object value))
            {
                entry.Load((T)value);
            }

            if (index >= 0)
            {
                _fileValues.RemoveAt(index);
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> sections = new List<string>();
            Dictionary<string, StringBuilder> bodies = new Dictionary<string, StringBuilder>();
            foreach (ConfigEntryBase entry in _entries)
            {
                // Each entry gets only its "## " description and its value; BepInEx also writes a
                // file header and "# Setting type" and "# Default value" lines.
                Body(entry.Section, sections, bodies).Append("## ").AppendLine(entry.Description)
                    .Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }

            foreach (KeyValuePair<string, string> pair in _fileValues)
            {
                string[] parts = pair.Key.Split('\n');
                Body(parts[0], sections, bodies).Append(parts[1]).Append(" = ").AppendLine(pair.Value).AppendLine();
            }

            StringBuilder text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine().Append(bodies[section]);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static StringBuilder Body(string section, List<string> sections, Dictionary<string, StringBuilder> bodies)
        {
            if (!bodies.TryGetValue(section, out StringBuilder body))
            {
                sections.Add(section);
                body = bodies[section] = new StringBuilder();
            }

            return body;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue()
        {
            return BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>Sets the value from its text, as read from a file; text that does not parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        internal bool TryParse(string text, out object value)
        {
            try
            {
                // Convert.ChangeType cannot turn text into an enum, so an enum setting, which
                // BepInEx parses by name, throws InvalidCastException here, which the catch below
                // does not take.
                value = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                value = null;
                return false;
            }
        }

        /// <summary>Saves the file, then tells the listeners.</summary>
        protected void OnSettingChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void Load(T value)
        {
            _value = value;
        }
    }
}
