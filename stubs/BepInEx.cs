/*
 * Stand-in for the BepInEx 6 IL2CPP mod loader: plug-in attributes, BasePlugin, a ConfigFile that
 * reads and saves a plain .cfg file, a printing log source, Paths, and a small chainloader that
 * loads one plug-in type the way the loader does.
 */
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The minimum version is dropped here, while BepInEx keeps it and skips a plug-in whose
        /// dependency is older.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) => DependencyGUID = guid;

        /// <summary>
        /// The flags are dropped here, while BepInEx keeps them and a missing hard dependency stops
        /// the plug-in from loading.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) => DependencyGUID = guid;

        public string DependencyGUID { get; }
    }

    /// <summary>Where the loader keeps its files, under the game folder the host names.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");

        public static void SetGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public sealed class PluginInfo(string guid, object instance)
    {
        public string Guid { get; } = guid;
        public object Instance { get; } = instance;
    }
}

namespace BepInEx.Logging
{
    /// <summary>A log source that prints each line with its source name.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ConfigFile Config { get; internal set; }
        public ManualLogSource Log { get; internal set; }

        public abstract void Load();

        /// <summary>
        /// Unlike BepInEx, which registers the type with IL2CPP and adds the component to a
        /// GameObject, this stub builds it with a zero native pointer and never attaches it.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Frames.Add(component);
            return component;
        }
    }

    /// <summary>Loads plug-ins: reads BepInPlugin, hands out a ConfigFile and a log, calls Load.</summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public T Load<T>() where T : BasePlugin, new()
        {
            var about = typeof(T).GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no BepInPlugin attribute");
            var plugin = new T
            {
                Config = new ConfigFile(Path.Combine(Paths.ConfigPath, about.GUID + ".cfg"), true),
                Log = new ManualLogSource(about.Name),
            };
            Plugins[about.GUID] = new PluginInfo(about.GUID, plugin);
            plugin.Load();
            return plugin;
        }

        /// <summary>Counts a plug-in as loaded, as the loader does for one it found beside this.</summary>
        public void AddLoaded(string guid, object instance) => Plugins[guid] = new PluginInfo(guid, instance);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Unlike BepInEx, which throws an ArgumentException, this stub does not check that minValue is
    /// below maxValue.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public Type SettingType { get; } = settingType;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Booleans come out as True and False here, while BepInEx's TOML converter writes them in
        /// lower case.
        /// </summary>
        internal string ValueText() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
            {
                // A value that does not read keeps the default, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description ?? new ConfigDescription(""))
            => _value = Fit(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = Fit(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.Save();
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Fit(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    /// <summary>A .cfg file of [Section] headers and Key = value lines, with ## descriptions.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(entry => entry.Definition.Section == section && entry.Definition.Key == key)
            ?? throw new KeyNotFoundException($"no setting {section}.{key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(entry => entry.Definition.Section == section && entry.Definition.Key == key);
            // A key already bound with another type gets a second entry here, while BepInEx casts
            // the existing entry and so throws.
            if (existing is ConfigEntry<T> same) return same;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound settings are written, so keys read from the file but never bound are
            // lost, while BepInEx writes such orphaned entries back.
            foreach (var section in _entries.GroupBy(entry => entry.Definition.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (var entry in section)
                {
                    foreach (var line in (entry.Description.Description ?? "").Split('\n'))
                        writer.WriteLine("## " + line);
                    // Unlike BepInEx, no default value or acceptable range line is written.
                    writer.WriteLine($"# Setting type: {entry.SettingType.Name}");
                    writer.WriteLine($"{entry.Definition.Key} = {entry.ValueText()}");
                    writer.WriteLine();
                }
            }
        }

        private void Read()
        {
            _read.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('#') || line.Length == 0) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var equals = line.IndexOf('=');
                if (equals > 0) _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
    }
}
