// Stand-in for BepInEx 5's config file (BepInEx.Configuration): a .cfg of [Section] and Key = Value lines.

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
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A second Bind of the same section and key adds another entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            // A value that doesn't read as T keeps the default, as BepInEx does.
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.SetQuietly((T)Parse(text, typeof(T))); }
                catch (Exception) { }
            }
            // Writes the default for a new key, and a clamped value back.
            if (!_read.TryGetValue((section, key), out text) || text != entry.Text) Save();
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine();
            sb.Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine();
            // Keys that the file holds and no entry has bound yet are kept, each in its own section.
            var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Section, e.Key)));
            var kept = _read.Where(r => !bound.Contains(r.Key)).ToList();
            foreach (var section in _entries.Select(e => e.Section).Concat(kept.Select(r => r.Key.Item1)).Distinct().ToList())
            {
                sb.AppendLine().Append('[').Append(section).Append(']').AppendLine();
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    sb.AppendLine().Append("## ").Append(entry.Description.Description).AppendLine();
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(entry.DefaultText).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                        sb.Append("# ").Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    sb.Append(entry.Key).Append(" = ").Append(entry.Text).AppendLine();
                    _read[(entry.Section, entry.Key)] = entry.Text;
                }
                foreach (var read in kept.Where(r => r.Key.Item1 == section))
                    sb.AppendLine().Append(read.Key.Item2).Append(" = ").Append(read.Value).AppendLine();
            }
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract Type SettingType { get; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }

        protected static string Write(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            SetQuietly(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                SetQuietly(value);
                _file.Save();
            }
        }

        internal void SetQuietly(T value)
        {
            _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override Type SettingType => typeof(T);
        internal override string Text => Write(_value);
        internal override string DefaultText => Write(_default);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check is made here; BepInEx throws ArgumentException when minValue is not lower than
        /// maxValue.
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

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }
}
