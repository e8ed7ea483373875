/*
 * Stand-in for the BepInEx loader, which cannot be had here. It holds only the members the plug-in
 * calls: the plugin base class and attributes, the config folder under the host's game folder, a
 * config file that really reads and writes its .cfg file, a log source that prints each line, and
 * a chainloader that creates the plugin classes it is given in dependency order.
 */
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as a string; in BepInEx the attribute parses the text into a Version object.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>
    /// The host sets the game folder; the config folder is BepInEx/config inside it.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath = ".";
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// Config, Logger and Info are ready before Awake, as the loader prepares them.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the given plugin classes, each on its own game object, so that a dependency that
        /// is present (hard or soft) is loaded first. A missing hard dependency skips the plugin.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Type> types)
        {
            var pending = types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            while (pending.Count > 0)
            {
                var ready = pending.Values.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => !pending.ContainsKey(d.DependencyGUID)));
                if (ready == null) throw new InvalidOperationException("Plugin dependencies form a cycle.");
                pending.Remove(ready.GetCustomAttribute<BepInPlugin>().GUID);
                if (ready.GetCustomAttributes<BepInDependency>().Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))) continue;
                // Each plugin gets its own game object here, whereas BepInEx adds every plugin to
                // one shared manager object, so here destroying one plugin's gameObject (as
                // DedicatedServer.Stop does) removes only that plugin.
                var go = new GameObject(ready.Name);
                var plugin = (BaseUnityPlugin)go.AddComponent(ready);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// Writes straight to the console, while BepInEx hands each message to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public ConfigFile ConfigFile { get; }
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description) { ConfigFile = file; Definition = definition; Description = description; }
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description) : base(file, definition, description) { value = defaultValue; }

        public T Value
        {
            get { return value; }
            set
            {
                // Unlike BepInEx, the setter applies no acceptable-value clamp and raises no
                // SettingChanged event; it only stores the value and, with SaveOnConfigSet,
                // rewrites the whole file.
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }

        /// <summary>
        /// A value that does not parse keeps the current one.
        /// </summary>
        internal override void Parse(string text)
        {
            // A value that fails to parse is dropped silently here; BepInEx logs a warning that it
            // will be ignored.
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The file has "[Section]" lines, "## description" comments and "Key = value" lines. Entries
    /// found in the file but never bound stay in OrphanedEntries, and Save writes them back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.Parse(text);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.Parse(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Each bound entry gets only its description comment, without the setting-type and
            // default-value comment lines that BepInEx writes.
            var lines = entries.Values.Select(e => new { e.Definition, Body = "## " + e.Description + "\n" + e.Definition.Key + " = " + e.Text + "\n" })
                .Concat(OrphanedEntries.Select(o => new { Definition = o.Key, Body = o.Key.Key + " = " + o.Value + "\n" }));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var line in section) text.Append(line.Body).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
