// Stand-in for BepInEx 5 (the plug-in loader): the plug-in base class, its attributes, the
// config file and the log source. Plain versions of what the mod calls; the host adds the
// plug-in component as BepInEx does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored and not kept, unlike BepInEx, whose attribute parses it and exposes
        /// it as a Version property.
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
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is dropped, unlike BepInEx, which keeps it so the loader can order
        /// and check plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public sealed class PluginInfo
    {
        /// <summary>The plug-in DLL's path.</summary>
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>Gets Config, Logger and Info from its [BepInPlugin] when it is created.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogDebug(object data) { Log("Debug", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ":" + m_source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Keeps `[Section]` / `Key = value` in a file: reads saved values, writes defaults.</summary>
    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) m_saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind adds a new entry, even for a section and key already bound, unlike
            // BepInEx, which returns the existing entry.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_saved.TryGetValue(section + "/" + key, out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                    text.AppendLine("## " + entry.Description.Description).AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() { return m_entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            return m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return BoxedValue is Vector3 v ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z)
                : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        public void SetSerializedValue(string value)
        {
            // A value that fails to convert throws here, unlike BepInEx, which logs a warning and
            // keeps the old value.
            Type type = BoxedValue.GetType();
            if (type != typeof(Vector3))
            {
                BoxedValue = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return;
            }
            float[] parts = value.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            BoxedValue = new Vector3(parts[0], parts[1], parts[2]);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                // Every set saves the file and no SettingChanged event exists, unlike BepInEx,
                // which skips a value that has not changed and raises SettingChanged.
                m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
