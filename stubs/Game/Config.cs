// Stand-in for BepInEx's configuration: a .cfg file of sections and keys, entries bound to it
// with their descriptions and ranges, and the change event the config page fires.
using System.Globalization;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var equals)
                {
                    _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        /// <summary>Raised after any entry's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        internal void OnChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding a section and key that are already bound adds a second entry here, where
            // BepInEx hands back the entry it already has.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string? text))
            {
                entry.SetSerializedValue(text);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, each with just its description lines; BepInEx also
        /// writes each setting's type, default value and acceptable range, and keeps the values
        /// read from the file that no entry binds.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using var file = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                file.WriteLine($"[{group.Key}]");
                file.WriteLine();
                foreach (var entry in group)
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        file.WriteLine("## " + line);
                    }
                    file.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    file.WriteLine();
                }
            }
        }
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Booleans come out as True or False here, where BepInEx writes them in lower case, and
        /// strings are written without the escaping BepInEx applies.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture) ?? "";

        /// <summary>Sets the value from its text, as the config page or the file has it.</summary>
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(file, section, key, description)
    {
        private T _value = defaultValue;

        public event EventHandler? SettingChanged;

        public T DefaultValue { get; } = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
                if (EqualityComparer<T>.Default.Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged(this);
            }
        }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }

        public override void SetSerializedValue(string text)
        {
            try
            {
                Value = (T)Convert.ChangeType(text.Trim().Trim('"'), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                // BepInEx keeps the value it had when the text doesn't read as one.
            }
        }
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// BepInEx's constructor throws when the minimum is not below the maximum; this one takes any
    /// pair.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value)
        {
            T typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }
}
