// Stand-in for BepInEx's config file and config entries (host loader, not rebuilt): a plain
// "[Section]" / "Key = value" text file, read on creation and written on every bind and change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The library's range constructor rejects a minimum that is not below the maximum, but
        /// this stub accepts any pair, so a reversed range clamps every value to MinValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
        }
        /// Applies the entry's value range; a change is announced by the file and saved.
        protected object Accept(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
        protected void Changed() => ConfigFile.OnSettingChanged(this);

        internal string Serialized()
        {
            switch (BoxedValue)
            {
                case Color c: return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Mathf.Round(Mathf.Clamp01(v) * 255f)).ToString("X2")));
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return BoxedValue?.ToString() ?? "";
            }
        }

        /// <summary>
        /// A value that fails to parse is dropped here without a word, while the library logs a
        /// warning naming the setting and then ignores the value.
        /// </summary>
        internal void Deserialize(string text)
        {
            Type type = DefaultValue.GetType();
            try
            {
                if (type == typeof(Color))
                    BoxedValue = new Color(Byte(text, 0), Byte(text, 2), Byte(text, 4), text.Length >= 8 ? Byte(text, 6) : 1f);
                else if (type.IsEnum) BoxedValue = Enum.Parse(type, text, true);
                else BoxedValue = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        private static float Byte(string hex, int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber) / 255f;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) { value = (T)Accept(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                T accepted = (T)Accept(value);
                if (Equals(this.value, accepted)) return;
                this.value = accepted;
                Changed();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool binding;
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T binds here, while the library's Bind first throws an ArgumentException for a type
        /// its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            binding = true;
            if (orphans.TryGetValue(definition, out var text)) { entry.Deserialize(text); orphans.Remove(definition); }
            binding = false;
            Save();
            return entry;
        }

        /// Reads every "Key = value" line; each value waits for the Bind of its entry.
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                orphans[definition] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}");
            foreach (var section in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (var entry in section)
                    text.AppendLine().AppendLine($"## {entry.Description.Description}").AppendLine($"{entry.Definition.Key} = {entry.Serialized()}");
            }
            foreach (var orphan in orphans)
                text.AppendLine().AppendLine($"[{orphan.Key.Section}]").AppendLine($"{orphan.Key.Key} = {orphan.Value}");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (binding) return;
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
