// Stand-in for the BepInEx mod loader: plugin attributes and base class, log sources, and config files
// read and written for real ([Section] lines, then Key = value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub, while BepInEx keeps the GUID and flags and its
        /// loader orders and checks plugins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths {
        // Set by the host before it loads plugins.
        public static string ConfigPath;
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
        }
    }
}

namespace BepInEx.Logging {
    public static class Logger {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource {
        readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration {
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription {
        /// <summary>
        /// The description and acceptable values are dropped in this stub. In BepInEx they are
        /// kept, written to the file as comments, and a range or list clamps the values set.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { }
    }

    public abstract class ConfigEntryBase {
        public ConfigDefinition Definition { get; protected set; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue) {
            this.file = file;
            Definition = definition;
            value = defaultValue;
        }

        public T Value {
            get => value;
            // This stub saves on every set, even with an unchanged value, and raises no
            // SettingChanged event. BepInEx returns early on an equal value and raises that event.
            set {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        // This sets the value without saving, as a reload or a host's settings do.
        public override void SetSerializedValue(string serialized) {
            value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), serialized) : (T)Convert.ChangeType(serialized, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile {
        readonly string path;
        // What the file holds, bound or not.
        readonly Dictionary<ConfigDefinition, string> stored = new();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// saveOnInit is ignored in this stub, while BepInEx writes a missing file at once when it
        /// is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            path = configPath;
            Reload();
        }

        // A value already in the file wins over the default; binding the same key again gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue);
            if (stored.TryGetValue(definition, out var value)) entry.SetSerializedValue(value);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload() {
            stored.Clear();
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0]) {
                var pair = line.Trim().Split('=', 2);
                if (line.Trim().StartsWith("[")) section = line.Trim().Trim('[', ']');
                else if (pair.Length == 2) stored[new ConfigDefinition(section, pair[0].Trim())] = pair[1].Trim();
            }
            foreach (var entry in entries.Values) {
                if (stored.TryGetValue(entry.Definition, out var value)) entry.SetSerializedValue(value);
            }
        }

        public void Save() {
            foreach (var entry in entries.Values) stored[entry.Definition] = entry.GetSerializedValue();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, stored.GroupBy(pair => pair.Key.Section)
                .SelectMany(section => section.Select(pair => $"{pair.Key.Key} = {pair.Value}").Prepend($"[{section.Key}]").Append("")));
        }
    }
}
