// Stand-in for BepInEx 5 (with BepInEx.Bootstrap, BepInEx.Configuration and BepInEx.Logging):
// the chainloader finds [BepInPlugin] classes in an assembly and adds each to a kept GameObject;
// a ConfigFile binds entries to a text file and saves them; a ManualLogSource writes lines to
// the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Loads the plugins of one given assembly in GetTypes order; BepInEx sorts by dependencies and
    /// skips a repeated GUID, while here a repeat overwrites the PluginInfos entry and is added as
    /// well.
    /// </summary>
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
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        internal static void Load(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                Console.WriteLine($"[Message:   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Adds a new entry even when the section and key are already bound; BepInEx returns the
        /// entry bound before.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Load(text); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        /// <summary>
        /// Writes only the description and value of each entry; BepInEx also writes setting-type
        /// and default-value lines.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                    text.Append("## ").Append(entry.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = value;
        }

        public T Value
        {
            get => _value;
            // Saves on a change and raises no SettingChanged event, which BepInEx's entries have.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        internal void Load(string text) => _value = typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        internal override string Text() => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Goes straight to the console; BepInEx sends log sources through its listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}
