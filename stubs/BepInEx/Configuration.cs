// Working replacement for BepInEx 5's config files (BepInEx.Configuration): binds entries and reads and writes the .cfg text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here, while BepInEx keeps it in the description's Tags
        /// property.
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
        private readonly T min, max;
        /// <summary>
        /// Nothing checks that min is below max here, while BepInEx's constructor throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(min)} to {ConfigFile.Write(max)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;
        /// <summary>
        /// An empty list is accepted here, while BepInEx throws ArgumentException for it.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        // A value outside the list falls back to the first accepted value.
        public override object Clamp(object value) => value is T t && values.Any(v => v.Equals(t)) ? value : values[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", values.Select(v => ConfigFile.Write(v)));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) { value = Accept(defaultValue); }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public T Value
        {
            get => value;
            set
            {
                var v = Accept(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                // No SettingChanged event is raised here, while in BepInEx both the entry and the
                // file raise one when a value changes.
                ConfigFile.OnSettingChanged();
            }
        }
        private T Accept(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    /// <summary>One .cfg file: [Section] headers, "## description" and "# ..." comment lines, "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept so Save does not drop them.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out var text))
            {
                orphans.Remove(def);
                // Text that fails to parse is dropped silently here and the default stays, while
                // BepInEx logs a warning for it.
                try { entry.BoxedValue = Read(text, typeof(T)); } catch (FormatException) { } catch (OverflowException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var entry)) entry.BoxedValue = Read(text, entry.SettingType);
                else orphans[def] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Keys.Concat(orphans.Keys);
            foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (e.Description.Description.Length > 0)
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>
        /// Strings are written as they are here, while BepInEx's converter escapes backslashes and
        /// control characters. BepInEx also refuses at Bind any type it has no converter for, which
        /// this code reads with Convert.ChangeType.
        /// </summary>
        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        private static object Read(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
