/*
 * Stand-in for the BepInEx plug-in loader, which can't be had here. The loader itself is the host's
 * part: a plug-in is loaded by AddComponent on a GameObject. BaseUnityPlugin gives the plug-in a
 * log source and its config file, and the config file does the real work: entries bound from and
 * saved to <config folder>/<guid>.cfg, reloaded on request, clamped to their acceptable range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        // BepInEx/config under the working directory, as in a game folder; a host or test may
        // point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }

        protected ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    // Writes one console line a message, with its level and source.
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogMessage(object data)
        {
            Log("Message", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1}] {2}", level, _source, data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // The file's values as last read: "Section\nKey" to the value's text.
        private Dictionary<string, string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
        }

        public string ConfigFilePath { get; private set; }

        // Raised when an entry's Value is set to a new value.
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // The entry takes the file's value for its key when the file has one, else the default;
        // the file is then written with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description);
            entry.BoxedValue = defaultValue;
            TakeFileValue(entry);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again into the bound entries.
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (var entry in _entries)
            {
                TakeFileValue(entry);
            }
        }

        private void TakeFileValue(ConfigEntryBase entry)
        {
            string text;
            if (_fileValues.TryGetValue(entry.Section + "\n" + entry.Key, out text))
            {
                entry.SetSerializedValue(text);
            }
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var entry in section)
                {
                    text.Append("# ").Append(entry.Description.Description).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        // Each `Key = value` line of the file, under its section.
        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }

        public abstract object BoxedValue { get; set; }

        protected abstract Type SettingType { get; }

        public string GetSerializedValue()
        {
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        // A value that does not parse leaves the entry as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, ConfigDescription description)
            : base(configFile, section, key, description)
        {
        }

        // Setting it to a new value saves the file and raises SettingChanged.
        public T Value
        {
            get { return _value; }
            set
            {
                T old = _value;
                SetValue(value);
                if (!Equals(old, _value))
                {
                    ConfigFile.OnSettingChanged();
                }
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { SetValue((T)value); }
        }

        protected override Type SettingType
        {
            get { return typeof(T); }
        }

        private void SetValue(T value)
        {
            if (Description.AcceptableValues != null)
            {
                value = (T)Description.AcceptableValues.Clamp(value);
            }
            _value = value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }
    }
}
