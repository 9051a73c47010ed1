// Stand-in for BepInEx (plugin base class, attribute, paths, config file, logging): own code, the members the plugin and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public static class Paths
    {
        /// <summary>
        /// Paths come from the working directory and stay settable here, whereas BepInEx sets them
        /// once at startup from the game executable's location.
        /// </summary>
        static Paths() => SetGameRoot(Directory.GetCurrentDirectory());
        public static string GameRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
            PluginPath = Path.Combine(GameRootPath, "BepInEx", "plugins");
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(Info.Name);
            // Passing true writes the file as soon as the plugin is built, whereas BepInEx passes
            // false here.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }
        /// <summary>
        /// This is the attribute itself, not the PluginInfo object that BepInEx gives, whose
        /// Metadata holds the attribute.
        /// </summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Each line goes straight to standard output with its own prefix, whereas BepInEx raises a
        /// log event for its registered listeners to format.
        /// </summary>
        private void Log(string level, object data)
        {
            foreach (string line in (data?.ToString() ?? "").Replace("\r\n", "\n").Split('\n'))
                Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {line}");
            Console.Out.Flush();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped and a null description becomes empty here, whereas BepInEx keeps the
        /// tags and throws ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
            => (Description, AcceptableValues) = (description ?? "", acceptableValues);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here, whereas BepInEx throws for a null bound or for a
        /// minimum that is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    /// <summary>
    /// This is empty here, whereas BepInEx's event arguments carry the changed entry as
    /// ChangedSetting, so a handler here cannot tell which setting changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            (ConfigFile, Definition, SettingType, DefaultValue) = (configFile, definition, settingType, defaultValue);
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigConverter.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed)) BoxedValue = parsed;
        }
        internal bool TryParse(string value, out object parsed)
        {
            try { parsed = ConfigConverter.Read(value, SettingType); return true; }
            catch (Exception e)
            {
                Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}");
                parsed = null; return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = ClampValue(defaultValue);
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void SetWithoutEvents(object value) => _value = ClampValue((T)value);
        private T ClampValue(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (string Section, string Key, string Value)> _orphans =
            new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            // A file that exists is still rewritten when saveOnInit is true, whereas BepInEx saves
            // on init only when no file exists yet.
            if (File.Exists(ConfigFilePath)) Load();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        private static string Id(string section, string key) => section + "\u0001" + key;
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && eq > 0)
                {
                    string key = line.Substring(0, eq).Trim();
                    _orphans[Id(section, key)] = (section, key, line.Substring(eq + 1).Trim());
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = Id(section, key);
            if (_entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[id] = entry;
            if (_orphans.Remove(id, out var orphan) && entry.TryParse(orphan.Value, out object parsed)) entry.SetWithoutEvents(parsed);
            Save();
            return entry;
        }

        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry) => _entries.TryGetValue(Id(section, key), out entry);
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var sections = _entries.Values.Select(e => e.Definition.Section).Concat(_orphans.Values.Select(o => o.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append($"[{section}]\n");
                foreach (var e in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (e.Description.Description.Length > 0)
                        foreach (string line in e.Description.Description.Replace("\r\n", "\n").Split('\n')) sb.Append($"## {line}\n");
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigConverter.Write(e.DefaultValue, e.SettingType)}\n");
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n");
                }
                foreach (var o in _orphans.Values.Where(o => o.Section == section).OrderBy(o => o.Key, StringComparer.Ordinal))
                    sb.Append($"\n{o.Key} = {o.Value}\n");
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    internal static class ConfigConverter
    {
        public static string Write(object value, Type type) =>
            value == null ? "" : type == typeof(bool) ? ((bool)value ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text ?? "";
            text = (text ?? "").Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
