// Stand-in for the BepInEx mod loader: plugins, their config files and log sources, and a
// chainloader that loads every plugin assembly it is pointed at.
using System;
using System.Collections;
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
    /// <summary>
    /// Imitates the BepInEx loader. The chainloader loads the assemblies it is given, puts each
    /// concrete plugin class that has a [BepInPlugin] attribute on a game object of its own, and
    /// registers it by GUID. Each plugin's constructor makes a log source that prints to the
    /// console and a config file under Paths.ConfigPath, which is rewritten on every bind and every
    /// change of value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder unless set.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads each plugin assembly: every [BepInPlugin] class goes on a game object of its own and
        /// is registered by its GUID.</summary>
        public static void Start(params string[] assemblyPaths)
        {
            // The real Chainloader.Start takes no arguments and scans the plugins folder; this one
            // loads only the paths passed to it, in the order given, and skips a GUID that is
            // already registered.
            foreach (var path in assemblyPaths)
                foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var info = new PluginInfo();
                    PluginInfos[meta.GUID] = info;
                    var holder = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        private void Log(string level, object data) => Console.WriteLine("[" + level + " : " + source + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            var text = Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            return BoxedValue is bool ? text.ToLowerInvariant() : text;
        }

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description) : base(file, definition, description)
        {
            this.value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>A plugin's settings, read from and written to its file in [Section] / Key = value form.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> onDisk = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    onDisk[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        private readonly string path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key adds another entry here, where BepInEx
            // hands back the entry it already has.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries.Add(entry);
            if (onDisk.TryGetValue((section, key), out var text))
                try { entry.SetSerializedValue(text); } catch (FormatException) { }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                    lines.AddRange(new[] { "", "## " + e.Description, "# Setting type: " + e.BoxedValue.GetType().Name, e.Definition.Key + " = " + e.GetSerializedValue() });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
