// Stand-in for BepInEx, the mod loader: the plugin base class and attribute, the log source (it writes to
// the console) and the config file (it writes and reads a .cfg file and raises SettingChanged).
// Only members the mod or the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Writes straight to the console, whereas BepInEx's log source only raises an event for
        /// registered listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// The acceptable values are dropped in this stub, so no setting is ever clamped or
        /// rejected the way BepInEx does.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; Tags = tags; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public event EventHandler SettingChanged;
        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
        internal abstract string Text { get; set; }
        internal abstract string DefaultText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file; Definition = definition; Description = description; DefaultValue = value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                OnSettingChanged();
            }
        }

        internal override string Text { get => Format(value); set => Value = Parse(value); }
        internal override string DefaultText => Format(DefaultValue);

        static string Format(T v) => v is Color c ? string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
            : Convert.ToString(v, CultureInfo.InvariantCulture);

        static T Parse(string s)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), s, true);
            if (typeof(T) == typeof(Color))
            {
                var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return (T)(object)new Color(p[0], p[1], p[2], p[3]);
            }
            return (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> read = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Definition.Section == definition.Section && e.Definition.Key == definition.Key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(entry);
            if (read.TryGetValue((definition.Section, definition.Key), out var text)) entry.Text = text;
            Save();
            return entry;
        }

        // Reads the file again; entries whose value changed raise SettingChanged.
        public void Reload()
        {
            read = new();
            string section = "";
            if (File.Exists(ConfigFilePath))
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is int eq and > 0)
                        read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            foreach (var e in entries)
                if (read.TryGetValue((e.Definition.Section, e.Definition.Key), out var text)) e.Text = text;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var e in section)
                    lines.AddRange(new[] { "", $"## {e.Description?.Description}", $"# Default value: {e.DefaultText}", $"{e.Definition.Key} = {e.Text}" });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
