// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its config file, configuration entries, and HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under the current folder.</summary>
        public BepInEx.Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }

    /// <summary>HarmonyX's call, handed on to Lib.Harmony.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// A minimum that is not below the maximum is accepted here, while BepInEx's
        /// AcceptableValueRange throws an ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile m_file;
        private T m_value;

        public event EventHandler SettingChanged;

        /// <summary>Kept inside its acceptable values; a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return m_value; }
            set
            {
                T held = Hold(value);
                if (EqualityComparer<T>.Default.Equals(m_value, held)) return;
                m_value = held;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }

        internal void Load(T value)
        {
            m_value = Hold(value);
        }

        private T Hold(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            m_owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    m_stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A value found in the file is read back (an enum by its name), else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, m_file = this };
            T value = defaultValue;
            if (m_stored.TryGetValue(section + "." + key, out string text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            entry.Load(value);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
            string section = null;
            // Entries are written in bind order, and a section header repeats when sections
            // alternate, while BepInEx groups the entries by section.
            foreach (ConfigEntryBase e in m_entries)
            {
                if (e.Section != section)
                {
                    section = e.Section;
                    sb.AppendLine().AppendLine($"[{section}]");
                }
                sb.AppendLine().AppendLine("## " + e.Description.Description);
                sb.AppendLine("# Setting type: " + e.DefaultValue.GetType().Name);
                sb.AppendLine("# Default value: " + Format(e.DefaultValue));
                if (e.DefaultValue is Enum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.DefaultValue.GetType())));
                // Only int ranges get this line here, while BepInEx writes it for a range of any
                // type.
                if (e.Description.AcceptableValues is AcceptableValueRange<int> range) sb.AppendLine($"# Acceptable value range: From {range.MinValue} to {range.MaxValue}");
                sb.AppendLine(e.Key + " = " + Format(e.BoxedValue));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
