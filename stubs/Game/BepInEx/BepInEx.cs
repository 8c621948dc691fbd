// Stand-in for the BepInEx plug-in loader: plug-in attributes, the chainloader that finds and
// starts plug-ins, config files and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type type;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>
        /// Plug-ins are looked for beside the program here, while BepInEx uses its BepInEx/plugins
        /// folder.
        /// </summary>
        public static string PluginPath { get; set; } = AppContext.BaseDirectory;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a NullReferenceException, while BepInEx
            // throws an InvalidOperationException naming the class.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Finds the plug-in classes in the assemblies of the plug-in folder, orders them so that
        /// every plug-in comes after those it depends on, and starts each on the manager object,
        /// skipping one whose hard dependency is missing.
        /// </summary>
        public static void Start()
        {
            var found = new Dictionary<string, PluginInfo>();
            // Only the top folder is searched here, while BepInEx also searches subfolders for
            // plug-in assemblies.
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly).LoadFromAssemblyPath(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException) { continue; }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null)
                        found[metadata.GUID] = new PluginInfo
                        {
                            Metadata = metadata,
                            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                            type = type,
                        };
                }
            }
            log.LogInfo($"{found.Count} plugins to load");

            ManagerObject = new GameObject("BepInEx_Manager");
            var visited = new HashSet<string>();
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Load(guid, found, visited);
        }

        private static void Load(string guid, Dictionary<string, PluginInfo> found, HashSet<string> visited)
        {
            if (!visited.Add(guid))
                return;
            var info = found[guid];
            foreach (var dependency in info.Dependencies)
                if (found.ContainsKey(dependency.DependencyGUID))
                    Load(dependency.DependencyGUID, found, visited);
            var missing = info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
            {
                log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return;
            }
            log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            PluginInfos[guid] = info;
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(guid);
                log.LogError($"Error loading [{info.Metadata.Name}]: {e}");
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;

        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
        internal abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        public T Value
        {
            get => value;
            // Every set saves, even of an unchanged value, and no SettingChanged event is raised,
            // unlike BepInEx, which returns early on an equal value.
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet)
                    file.Save();
            }
        }

        public override object BoxedValue => value;

        internal override void SetSerializedValue(string text)
        {
            // Text is read with Convert.ChangeType in the invariant culture, not with BepInEx's
            // TOML converters, and a FormatException keeps the current value.
            try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    /// <summary>A plug-in's settings, read from and written to its .cfg file.</summary>
    public sealed class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, kept until their setting is bound.
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key already bound with another type gets a second entry here, while BepInEx
            // returns the existing entry cast to the new type, which throws.
            var bound = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (bound != null)
                return bound;
            var entry = new ConfigEntry<T>
            {
                file = this,
                Definition = new ConfigDefinition(section, key),
                Description = description,
                DefaultValue = defaultValue,
                value = defaultValue,
            };
            if (stored.TryGetValue((section, key), out var text))
                entry.SetSerializedValue(text);
            entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>
        /// Only the stored values change here and entries already bound keep theirs, while
        /// BepInEx's Reload also updates bound entries.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            if (owner != null)
                writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Only bound entries are written, so values read from the file but never bound are
            // dropped, unlike BepInEx, which keeps such orphaned entries in the file.
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                writer.WriteLine($"[{group.Key}]\n");
                foreach (var entry in group)
                {
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"# Setting type: {entry.BoxedValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(entry.DefaultValue)}");
                    writer.WriteLine($"{entry.Definition.Key} = {Format(entry.BoxedValue)}\n");
                }
            }
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            foreach (var listener in Logger.Listeners.ToArray())
                listener.LogEvent(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
