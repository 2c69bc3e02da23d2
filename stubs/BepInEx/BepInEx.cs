// Stand-in for the BepInEx mod loader (BepInEx.dll), not the loader itself: only the members that the plugin and the
// other stand-ins call. A plugin is made by adding it to a GameObject, as the loader does; its constructor reads the
// [BepInPlugin] attribute, opens its config file and registers it in Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute also keeps it, parsed as a Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // The host loads the plugins in order itself, so nothing reads the dependencies.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Relative to the working directory here, whereas BepInEx sets an absolute path under the
        /// game folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored here; BepInEx's description keeps them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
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

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        internal abstract string GetSerializedValue();

        internal abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description) => Value = defaultValue;

        public T Value
        {
            get => _value;
            // Setting Value here only stores it, clamped; BepInEx's entry also raises
            // SettingChanged and can save the file.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string GetSerializedValue()
        {
            var text = Convert.ToString(Value, CultureInfo.InvariantCulture);
            return Value is bool ? text.ToLowerInvariant() : text;
        }

        // A value that can't be read leaves the default.
        internal override void SetSerializedValue(string value)
        {
            try
            {
                Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), value, true)
                    : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
        }
    }

    /// <summary>Reads "[Section]" and "Key = Value" lines; "#" starts a comment.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            var section = "";
            foreach (var raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (equals > 0) OrphanedEntries[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
            if (saveOnInit) Save();
        }

        /// <summary>Values in the file that no Bind has claimed.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each Bind makes a new entry, so binding the same key twice gives the second entry
            // the default value; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue,
                configDescription ?? new ConfigDescription(""));
            if (OrphanedEntries.Remove(entry.Definition, out var value)) entry.SetSerializedValue(value);
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            // Writes one "# description" line above each key; BepInEx's file also records each
            // setting's type and default value.
            var lines = _entries
                .Select(e => (e.Definition, Comment: $"# {e.Description.Description}\n", Value: e.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Comment: "", o.Value)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Definition.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var (definition, comment, value) in section) text.Append($"{comment}{definition.Key} = {value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The mod loader's Harmony has PatchAll(Type); the served Lib.Harmony lacks it.</summary>
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
