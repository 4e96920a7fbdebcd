/*
 * Stand-in for BepInEx, the mod loader that the game install provides: the plug-in attribute and
 * base class, the config file (entries bound to a real .cfg file, defaults written, edited values
 * read back and clamped by their acceptable values), log sources that print, and the chainloader's
 * table of loaded plug-ins. Plain code written from the plug-in's calls; not BepInEx itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Where the loader keeps its files; the host sets ConfigPath before loading plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    /// <summary>A plug-in's base: its config file is ConfigPath/GUID.cfg and its log source is its name.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            if (meta == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>What the chainloader knows of one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
        public string Location;
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plug-ins by GUID; the host fills it as it loads each one.</summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each message with its level and source, as the loader's console does.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        private void Write(string level, object data) { Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A setting's description and, optionally, the values it accepts.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Limits a setting's values; Clamp turns any value into an accepted one.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue; others are clamped to the nearer bound.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    /// <summary>Accepts only the listed values; anything else becomes the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value)
        {
            return value is T t && AcceptableValues.Any(v => v.Equals(t)) ? value : AcceptableValues[0];
        }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v))); }
    }

    /// <summary>One setting; Value is always an accepted value.</summary>
    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object Default;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly ConfigFile _file;
        internal ConfigEntry(ConfigFile file) { _file = file; }
        public T Value
        {
            get { return _value; }
            set
            {
                object v = value;
                if (Description.AcceptableValues != null) v = Description.AcceptableValues.Clamp(v);
                _value = (T)v;
                _file.Save();
            }
        }
        internal override object Boxed { get { return _value; } set { Value = (T)value; } }
        internal override Type SettingType { get { return typeof(T); } }
    }

    /// <summary>
    /// A .cfg file: [Section] headers, '#' comments and 'Key = value' lines. Values found in the
    /// file when it is opened are used by Bind; every bound entry is written back with its
    /// description, type, default and accepted values.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        { return Bind(section, key, defaultValue, new ConfigDescription(description)); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var old = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Default = defaultValue, Description = configDescription ?? new ConfigDescription("") };
            _entries.Add(entry);
            _loading = true;
            entry.Value = defaultValue;
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (Exception e) when (e is FormatException or OverflowException) { Console.WriteLine("[Warning:BepInEx] Config value '{0}' of {1}.{2} is not a {3}; the default is used.", text, section, key, typeof(T).Name); }
            }
            _loading = false;
            Save();
            return entry;
        }

        public void Save()
        {
            if (_loading) return;
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                {
                    if (e.Description.Description.Length > 0) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Write(e.Default));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(e.Key + " = " + Write(e.Boxed)).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v)
        {
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static object Read(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
