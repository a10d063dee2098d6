// Stand-in for BepInEx's configuration: a .cfg file of [Section] and "Key = value" lines, entries
// bound to it with defaults, descriptions and value ranges, and reloading from disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<IBoundEntry> _entries = new List<IBoundEntry>();
        // Every "Key = value" last read from the file, including keys no one has bound, so those
        // survive the next Save.
        private Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        private List<ConfigDefinition> _fileOrder = new List<ConfigDefinition>();

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var definition = new ConfigDefinition(section, key);
            IBoundEntry existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException(definition + " is already bound as " + existing.SettingType.Name + ".");
            }
            var entry = new ConfigEntry<T>(definition, defaultValue, description ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_fileValues.TryGetValue(definition, out string text)) ((IBoundEntry)entry).SetText(text);
            Save();
            return entry;
        }

        /// <summary>Reads the file again. Bound keys present in it take its value; the others
        /// keep theirs.</summary>
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            var order = new List<ConfigDefinition>();
            string section = "";
            foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                if (!values.ContainsKey(definition)) order.Add(definition);
                values[definition] = line.Substring(equals + 1).Trim();
            }
            _fileValues = values;
            _fileOrder = order;
            foreach (IBoundEntry entry in _entries)
                if (values.TryGetValue(entry.Definition, out string text)) entry.SetText(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine(_owner == null
                ? "## Settings file"
                : "## Settings file for " + _owner.Name + " " + _owner.Version + " (" + _owner.GUID + ")");
            text.AppendLine();
            var sections = _entries.Select(e => e.Definition.Section).Concat(_fileOrder.Select(d => d.Section)).Distinct();
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (IBoundEntry entry in _entries.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + entry.DefaultText);
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetText());
                    text.AppendLine();
                }
                foreach (ConfigDefinition orphan in _fileOrder.Where(d => d.Section == section && !_entries.Any(e => e.Definition.Equals(d))))
                {
                    text.AppendLine(orphan.Key + " = " + _fileValues[orphan]);
                    text.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Writes a value as the file holds it: invariant culture, lower-case booleans,
        /// shortcuts as "LeftShift + F9".</summary>
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool flag: return flag ? "true" : "false";
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>What ConfigFile needs from an entry without knowing its value type.</summary>
    internal interface IBoundEntry
    {
        ConfigDefinition Definition { get; }
        ConfigDescription Description { get; }
        Type SettingType { get; }
        string DefaultText { get; }
        string GetText();
        void SetText(string text);
    }

    public sealed class ConfigEntry<T> : IBoundEntry
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public T DefaultValue { get; }

        /// <summary>
        /// Setting Value here only clamps and stores it. It raises no SettingChanged event and does
        /// not save the file, unlike BepInEx, where ConfigEntry raises SettingChanged and
        /// ConfigFile saves after each change by default.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        Type IBoundEntry.SettingType { get { return typeof(T); } }
        string IBoundEntry.DefaultText { get { return ConfigFile.ToText(DefaultValue); } }
        string IBoundEntry.GetText() { return ConfigFile.ToText(Value); }

        void IBoundEntry.SetText(string text)
        {
            // Text that does not parse as T leaves the value as it was, as a hand-edited typo
            // should not stop the plugin from loading.
            try { Value = (T)ConfigFile.FromText(text, typeof(T)); }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is InvalidCastException || error is OverflowException) { }
        }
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

        public override bool Equals(object other) { return other is ConfigDefinition d && d.Section == Section && d.Key == Key; }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Brings a value into the accepted set.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("The minimum is above the maximum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var given = (T)value;
            if (given.CompareTo(MinValue) < 0) return MinValue;
            if (given.CompareTo(MaxValue) > 0) return MaxValue;
            return given;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
        }
    }
}
