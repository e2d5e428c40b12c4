// Stand-in for BepInEx 5, the plugin loader, which no registry serves: the plugin attribute,
// BaseUnityPlugin with the config file and log source the loader gives a plugin, and the config
// file itself (read at start, written on every Bind and change).
using System;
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] leaves meta null and fails with a
            // NullReferenceException when meta.Name is read. BepInEx instead throws an
            // InvalidOperationException naming the missing attribute.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_name;

        public ManualLogSource(string sourceName) { m_name = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { System.Console.WriteLine("[" + level.PadRight(7) + ":" + m_name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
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
        readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue) { m_min = minValue; m_max = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, T value)
        {
            m_file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            m_value = Clamp(value);
        }

        public T Value
        {
            get { return m_value; }
            // Every set saves the file, even when the clamped value equals the old one, and no
            // SettingChanged event exists here. BepInEx returns early on an unchanged value and
            // raises that event otherwise.
            set { m_value = Clamp(value); m_file.Save(); }
        }

        internal override string Text => m_value is bool b ? (b ? "true" : "false") : Convert.ToString(m_value, CultureInfo.InvariantCulture);

        T Clamp(T value) { return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
    }

    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            string text;
            if (m_read.TryGetValue(section + "." + key, out text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription, value);
            // Binding the same section and key twice adds a second entry, which Save then writes
            // twice; BepInEx returns the entry already bound.
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                text.Append("[" + section.Key + "]\n\n");
                // Only the description and the value are written; BepInEx also writes the setting
                // type, the default value and any acceptable range as comment lines.
                foreach (ConfigEntryBase e in section) text.Append("## " + e.Description.Description + "\n" + e.Key + " = " + e.Text + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString());
        }
    }
}
