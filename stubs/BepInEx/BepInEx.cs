// Small working replacement for the BepInEx plug-in loader: the plug-in attributes, the
// BaseUnityPlugin base class with its Config file, a config file on disk
// (<Paths.ConfigPath>/<plugin GUID>.cfg) with typed, described and range-checked entries, and the
// loader step that finds the [BepInPlugin] type in an assembly and adds it as a component.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in's constructor reads its own [BepInPlugin] attribute and opens its config file, so
    /// a type added without that attribute fails at Info.GUID. Each Bind reads the stored text for
    /// its section and key. It falls back to the default on unreadable text and then rewrites the
    /// whole file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>The folder config files are written to; BepInEx/config under the working folder unless the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every [BepInPlugin] BaseUnityPlugin of the assembly onto the manager object, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                // Unlike BepInEx, which sorts plug-ins by their BepInDependency attributes and
                // skips those whose hard dependencies are missing, this loop reads no dependencies
                // and adds types in the order GetTypes gives them.
                if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin info)
                {
                    System.Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, whose constructor throws for a minimum above the maximum, this one
        /// accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var typed = (T)value;
            if (typed.CompareTo(MinValue) < 0) return MinValue;
            if (typed.CompareTo(MaxValue) > 0) return MaxValue;
            return typed;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            m_file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, m_value)) return;
                m_value = clamped;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Setting BoxedValue here neither saves nor raises SettingChanged. In BepInEx it goes
        /// through Value, which raises the event and, by default, saves.
        /// </summary>
        internal override object BoxedValue { get => m_value; set => m_value = Clamp((T)value); }
        internal override Type SettingType => typeof(T);

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_fileValues.TryGetValue((section, key), out string stored))
            {
                try
                {
                    entry.BoxedValue = FromString(stored, typeof(T));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException)
                {
                    // An unreadable value falls back to the default, which is written back below.
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            // Unlike BepInEx, Reload only refills the stored text: entries already bound keep
            // their values, and no reload event is raised.
            m_fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split > 0) m_fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            foreach (ConfigEntryBase entry in m_entries) m_fileValues[(entry.Section, entry.Key)] = ToString(entry.BoxedValue);
            var text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                text.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                text.AppendLine();
            }
            foreach (var section in m_fileValues.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var pair in m_fileValues.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) text.AppendLine("## " + entry.Description.Description);
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ToString(entry.DefaultValue));
                        if (entry.Description?.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine($"{pair.Key.Item2} = {pair.Value}").AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string ToString(object value) => value is bool flag ? (flag ? "true" : "false") : value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";

        private static object FromString(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}
