/*
 * Working replacement for BepInEx 5's configuration: a plain INI file ([Section], "## description",
 * "Key = Value"), read when a setting is bound and on Reload, written after each bind and change.
 * A value is kept inside its AcceptableValueRange, and a change raises SettingChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly BepInPlugin owner;
        // Values read from the file for settings not bound yet; they are written back as they were.
        private Dictionary<(string, string), string> orphans;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            orphans = Read();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An entry bound earlier with another type fails this pattern test, so a second entry
            // with the same section and key is added. BepInEx instead casts the existing entry,
            // which throws.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (orphans.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            orphans.Remove((section, key));
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// No ConfigReloaded event is raised here, unlike BepInEx; only the SettingChanged of
        /// entries whose value changes fires.
        /// </summary>
        public void Reload()
        {
            var values = Read();
            orphans = new Dictionary<(string, string), string>(values);
            foreach (var e in entries) orphans.Remove((e.Section, e.Key));
            foreach (var e in entries.ToList())
                if (values.TryGetValue((e.Section, e.Key), out var text)) e.SetSerializedValue(text);
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var section in entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                sb.Append($"\n[{section}]\n");
                foreach (var e in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    sb.Append($"\n## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues is AcceptableValueBase range) sb.Append(range.ToDescriptionString()).Append('\n');
                    sb.Append($"{e.Key} = {ConfigEntryBase.Serialize(e.BoxedValue)}\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section)) sb.Append($"\n{o.Key.Item2} = {o.Value}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
            => value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Saves on every change; BepInEx saves only while its SaveOnConfigSet switch is
                // on, which is the default.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T v) => Description.AcceptableValues is AcceptableValueBase a ? (T)a.Clamp(v) : v;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that minValue is below maxValue here; BepInEx throws ArgumentException for a
        /// reversed range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }
}
