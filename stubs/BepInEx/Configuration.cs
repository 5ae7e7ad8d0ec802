// Stand-in for BepInEx's configuration files (no BepInEx on this machine): typed settings bound
// by section and key, kept in a plain-text .cfg file that is read back and rewritten.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// Section and key of one setting (ordinal comparison).
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("empty section", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("empty key", nameof(key));
            // This stub trims names and takes any characters. BepInEx instead throws for section
            // or key names with leading or trailing whitespace, or with characters such as '=',
            // brackets, quotes, backslash, tab or newline.
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    /// Description text and optional limits of a setting.
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// Limits on a setting's values.
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        /// The nearest acceptable value.
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// The comment line written to the .cfg file.
        public abstract string ToDescriptionString();
    }

    /// Values from MinValue to MaxValue, both included.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null) throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (!(value is T v)) return MinValue;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value)
        {
            return value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.ToText(MinValue) + " to " + ConfigText.ToText(MaxValue);
        }
    }

    /// Text form of setting values (invariant culture).
    internal static class ConfigText
    {
        internal static bool Supports(Type t)
        {
            // BepInEx's converter also handles more types, such as KeyboardShortcut and Unity's
            // Color and vector types; this stub rejects them in Bind.
            return t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(float) || t == typeof(double)
                || t == typeof(decimal) || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong)
                || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte);
        }

        internal static string ToText(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// Throws FormatException/OverflowException/ArgumentException when the text does not parse.
        internal static object Parse(string text, Type t)
        {
            text = (text ?? "").Trim();
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    /// One bound setting, untyped view.
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// Raised after the value changed (by Value, BoxedValue or ConfigFile.Reload).
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        internal abstract object DefaultBoxed { get; }

        public string GetSerializedValue() { return ConfigText.ToText(BoxedValue); }

        /// Sets the value from file text without saving; false when the text does not parse.
        internal abstract bool SetFromText(string text, out bool changed);

        internal void OnSettingChanged() { SettingChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// One bound setting of type T.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
        {
            DefaultValue = Clamp(defaultValue);
            m_value = DefaultValue;
        }

        /// Setting clamps to the acceptable values; a change saves the file, then raises SettingChanged.
        public T Value
        {
            get { return m_value; }
            set
            {
                if (!Assign(value)) return;
                // This stub always saves on a change. BepInEx saves here only while
                // ConfigFile.SaveOnConfigSet is true. It also raises a file-level SettingChanged
                // event, which this stub's ConfigFile does not have.
                ConfigFile.Save();
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }

        internal override object DefaultBoxed { get { return DefaultValue; } }

        internal override bool SetFromText(string text, out bool changed)
        {
            changed = false;
            object parsed;
            try { parsed = ConfigText.Parse(text, typeof(T)); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
            changed = Assign((T)parsed);
            return true;
        }

        private T Clamp(T v)
        {
            var av = Description.AcceptableValues;
            return av == null ? v : (T)av.Clamp(v);
        }

        private bool Assign(T v)
        {
            v = Clamp(v);
            if (EqualityComparer<T>.Default.Equals(v, m_value)) return false;
            m_value = v;
            return true;
        }

        public override string ToString() { return Definition + " = " + GetSerializedValue(); }
    }

    /// A .cfg file of settings. Values read from the file win over defaults; keys in the file that
    /// nobody bound are kept and written back.
    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_byDef = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values from the file with no bound entry, in file order.
        private readonly List<KeyValuePair<ConfigDefinition, string>> m_orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private static readonly Logging.ManualLogSource s_log = new Logging.ManualLogSource("BepInEx");

        public string ConfigFilePath { get; }

        /// <summary>
        /// This stub takes no owner plug-in metadata, so saved files lack the header lines naming
        /// the plug-in that BepInEx writes when given one.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentException("empty config path", nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        /// Bound entries, in bind order.
        public IList<ConfigEntryBase> Entries
        {
            get { lock (m_lock) { return m_entries.ToArray(); } }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// Binding the same section and key again returns the first entry (same T required).
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.Supports(typeof(T))) throw new ArgumentException("setting type " + typeof(T).Name + " is not supported");
            var av = configDescription?.AcceptableValues;
            if (av != null && av.ValueType != typeof(T))
                throw new ArgumentException("acceptable values are " + av.ValueType.Name + ", setting is " + typeof(T).Name);
            var def = new ConfigDefinition(section, key);
            lock (m_lock)
            {
                ConfigEntryBase old;
                if (m_byDef.TryGetValue(def, out old))
                {
                    var typed = old as ConfigEntry<T>;
                    if (typed == null) throw new InvalidOperationException(def + " is already bound as " + old.SettingType.Name);
                    return typed;
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                int i = m_orphans.FindIndex(kv => kv.Key.Equals(def));
                if (i >= 0)
                {
                    bool changed;
                    if (!entry.SetFromText(m_orphans[i].Value, out changed))
                        s_log.LogWarning("Config " + def + ": cannot read '" + m_orphans[i].Value + "' as " + typeof(T).Name + ", using the default");
                    m_orphans.RemoveAt(i);
                }
                m_entries.Add(entry);
                m_byDef[def] = entry;
                Save();
                return entry;
            }
        }

        /// Re-reads the file: bound entries take its values (SettingChanged raised for changes),
        /// other keys are kept for later binds. Nothing happens when the file is missing.
        public void Reload()
        {
            var changed = new List<ConfigEntryBase>();
            lock (m_lock)
            {
                if (!File.Exists(ConfigFilePath)) return;
                m_orphans.Clear();
                string section = null;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || string.IsNullOrEmpty(section)) continue;
                    string key = line.Substring(0, eq).Trim();
                    string text = line.Substring(eq + 1).Trim();
                    if (key.Length == 0) continue;
                    var def = new ConfigDefinition(section, key);
                    ConfigEntryBase entry;
                    if (m_byDef.TryGetValue(def, out entry))
                    {
                        bool ch;
                        if (!entry.SetFromText(text, out ch))
                            s_log.LogWarning("Config " + def + ": cannot read '" + text + "' as " + entry.SettingType.Name + ", value kept");
                        else if (ch && !changed.Contains(entry)) changed.Add(entry);
                    }
                    else
                    {
                        m_orphans.RemoveAll(kv => kv.Key.Equals(def));
                        m_orphans.Add(new KeyValuePair<ConfigDefinition, string>(def, text));
                    }
                }
            }
            foreach (var e in changed) e.OnSettingChanged();
        }

        /// Writes every section (sorted by name) with its bound keys in bind order, then unbound ones.
        public void Save()
        {
            lock (m_lock)
            {
                var sections = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var e in m_entries) sections.Add(e.Definition.Section);
                foreach (var kv in m_orphans) sections.Add(kv.Key.Section);
                var sb = new StringBuilder();
                foreach (var s in sections)
                {
                    sb.Append('[').Append(s).Append("]\n\n");
                    foreach (var e in m_entries)
                    {
                        if (e.Definition.Section != s) continue;
                        foreach (var dl in e.Description.Description.Replace("\r", "").Split('\n'))
                            if (dl.Length > 0) sb.Append("## ").Append(dl).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigText.ToText(e.DefaultBoxed)).Append('\n');
                        if (e.Description.AcceptableValues != null)
                            sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var kv in m_orphans)
                        if (kv.Key.Section == s) sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }
}
