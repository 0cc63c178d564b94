// Stand-in for BepInEx 5, the plugin loader: plugins with their config file and logger, the
// config file with typed, clamped entries that are read back from and saved to disk, the plugin
// table of the chainloader, and the plugin attributes. Written from the calls of the mod and of
// ConfigEntryExt.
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
    /// <summary>Folders of the game install; the host sets ConfigPath before it creates plugins.</summary>
    public static class Paths
    {
        /// <summary>
        /// Anyone can set this in the stub; in BepInEx the setter is private and the loader sets
        /// the folder from its own install path.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>What the chainloader knows of a loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>
    /// A plugin: its metadata comes from its [BepInPlugin] attribute, which names its config file
    /// (the GUID, in the config folder) and its log source.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo
            {
                Metadata = GetType().GetCustomAttribute<BepInPlugin>()
                    ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute."),
                Instance = this,
            };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
            Logger = new ManualLogSource(Info.Metadata.Name);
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
        /// <summary>Plugins loaded so far, by GUID; a plugin sees those loaded before it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console as "[Level:Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Writes straight to the console; BepInEx's ManualLogSource only raises a log event, and
        /// registered listeners such as the console and the log file do the writing.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Accepts any section and key; BepInEx throws an ArgumentException for ones holding
        /// characters such as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>A rule limiting the values of a setting; the config file lists it above the setting.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }

            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }

            if (minValue.CompareTo(maxValue) >= 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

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

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");

            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values are not of the type of the setting.", nameof(configDescription));
            }
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text in the config file; text that does not parse leaves it as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not parse is dropped silently here; BepInEx also logs a warning that
            // the value could not be parsed and will be ignored.
            if (ConfigFile.TryRead(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged();

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }

            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigFile.Write(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // For a [Flags] enum BepInEx adds a further line saying several values can be
                // combined with commas; this stub writes only the names.
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised, and the file saved, whenever the value changes.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value))
                {
                    return;
                }

                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A plugin's config file: "[Section]" headers and "Key = Value" lines, each setting preceded by
    /// its description as "##" lines and its type, default and acceptable values as "#" lines.
    /// Values of the file that no setting has bound yet are kept for the setting that binds them.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;

            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binds a setting of any type; BepInEx throws an ArgumentException when its type converter
        /// cannot handle T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;

            if (orphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                orphanedEntries.Remove(definition);
            }

            Save();
            return entry;
        }

        /// <summary>Reads the file again; every bound setting takes the value written there.</summary>
        public void Reload()
        {
            // Orphaned values from an earlier read are kept; BepInEx clears them before reading,
            // so keys deleted from the file drop out there.
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    orphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {ownerMetadata.GUID}");
                text.AppendLine();
            }

            var all = entries.Select(e => (e.Key, Value: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(orphanedEntries.Select(e => (e.Key, e.Value, Entry: (ConfigEntryBase)null)));
            // Sections are written in the order first met; BepInEx sorts them by name.
            foreach (var section in all.GroupBy(e => e.Key.Section))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var (definition, value, entry) in section)
                {
                    entry?.WriteDescription(text);
                    text.AppendLine($"{definition.Key} = {value}");
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged() => Save();

        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>
        /// Only string, enum, bool, int and float are read; BepInEx's converter also reads types
        /// such as double, long and Unity's vector and color types.
        /// </summary>
        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type.IsEnum)
            {
                try
                {
                    value = Enum.Parse(type, text, true);
                }
                catch (ArgumentException)
                {
                }
            }
            else if (type == typeof(bool) && bool.TryParse(text, out bool b))
            {
                value = b;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                value = i;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                value = f;
            }

            return value != null;
        }
    }
}
