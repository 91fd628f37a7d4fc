// Stand-in for BepInEx's settings (BepInEx.Configuration: ConfigFile, ConfigEntry, ConfigDescription,
// AcceptableValueRange): a plug-in's .cfg file of [Section]s and `Key = value` lines, read on load, a
// default written on first Bind, ranged values clamped.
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
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                    {
                        read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }

            // This stub rewrites an existing file whenever saveOnInit is set, whereas BepInEx
            // saves on load only when the file is missing.
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known)
            {
                return known;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (read.TryGetValue((section, key), out string text))
            {
                // Here a value that does not parse is dropped silently, whereas BepInEx logs a
                // warning and then keeps the default.
                try
                {
                    entry.Value = (T)ConfigEntryBase.Parse(text, typeof(T));
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
                {
                    // a value that does not parse keeps the default
                }
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var bound = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            var sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    sb.Append("\n## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Format(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues is AcceptableValueBase range)
                    {
                        sb.Append("# ").Append(range.ToDescriptionString()).Append('\n');
                    }

                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Format(e.BoxedValue)).Append('\n');
                }

                foreach (var kv in read.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                {
                    sb.Append('\n').Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
                }

                sb.Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub discards the tags and turns a null description into an empty one, whereas
        /// BepInEx keeps the tags in Tags and rejects a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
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
        /// No check here that the minimum lies below the maximum, whereas BepInEx throws an
        /// ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        protected ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        /// <summary>
        /// For strings this stub unescapes only \n, whereas BepInEx's converter also handles other
        /// escapes such as backslash and tab.
        /// </summary>
        internal static object Parse(string text, Type type) =>
            type == typeof(string) ? text.Replace("\\n", "\n")
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string Format(object value) =>
            value is string s ? s.Replace("\n", "\\n") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        private readonly T defaultValue;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            // Setting a value here neither saves the file nor raises a SettingChanged event,
            // whereas BepInEx raises one on each change and by default saves the file.
            set => this.value = Clamp(value);
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue;
        public override object BoxedValue => value;

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }
}
