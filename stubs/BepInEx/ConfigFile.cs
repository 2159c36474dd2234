// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry<T>, ConfigEntryBase, ConfigDefinition, SettingChangedEventArgs): binds entries, keeps and saves them in a plain [Section] / Key = value .cfg file, reloads and raises SettingChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub checks nothing. BepInEx's ConfigDefinition throws ArgumentException for null
        /// names, names with leading or trailing whitespace, and names containing =, tab, newline,
        /// backslash, quotes or square brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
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
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? "";
        }

        internal string Serialized => Write(BoxedValue);

        // Text the file cannot read back leaves the value as it is, as BepInEx does.
        internal void SetSerialized(string text)
        {
            object v;
            try { v = Read(text, SettingType); } catch { return; }
            BoxedValue = v;
        }

        internal static string Write(object v) => v is string s ? Escape(s) : v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        static object Read(string text, Type t) =>
            t == typeof(string) ? Unescape(text) : t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); kept so saving never drops them.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        bool reloading, binding;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// This stub accepts any T, whereas BepInEx's Bind throws ArgumentException for a type its
        /// TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out var text))
            {
                orphans.Remove(def);
                binding = true;
                try { entry.SetSerialized(text); } finally { binding = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file: bound entries take the saved values (raising SettingChanged for the
        // ones that change), the rest are kept for later binds.
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
            }
            orphans.Clear();
            reloading = true;
            try
            {
                foreach (var kv in read)
                    if (entries.TryGetValue(kv.Key, out var entry)) entry.SetSerialized(kv.Value);
                    else orphans[kv.Key] = kv.Value;
            }
            finally { reloading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Keys.Concat(orphans.Keys);
            foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(def, out var e))
                    {
                        foreach (var line in e.Description.Split('\n')) if (line.Length > 0) sb.Append("# ").Append(line).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                        sb.Append(def.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
                    }
                    else sb.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // A saved value taken up by Bind is the entry's starting value, not a change.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (binding) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
