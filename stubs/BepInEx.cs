// Stand-in for BepInEx 5 (no loader here): plug-in attributes, a chainloader for a DLL folder, logging and real .cfg config files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the given string; the real BepInPlugin parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here; the real attribute keeps them for the chainloader's
        /// dependency checks.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType()} has no [BepInPlugin]");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// The real Chainloader.Start takes no arguments and returns nothing; this one points Paths
        /// at the given folders and returns the plug-ins it created.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string pluginsFolder, string configFolder)
        {
            Paths.PluginPath = pluginsFolder;
            Paths.ConfigPath = configFolder;
            var log = new ManualLogSource("BepInEx");
            var result = new List<BaseUnityPlugin>();
            // Plug-ins are created in file and type order, with no sorting by dependencies and no
            // refusal of a plug-in whose hard dependency is missing, both of which the real
            // chainloader does.
            foreach (var dll in Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = dll };
                    log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try
                    {
                        result.Add(info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type));
                    }
                    catch (Exception e)
                    {
                        PluginInfos.Remove(meta.GUID);
                        log.LogError($"Error loading [{meta.Name}] : {(e as TargetInvocationException)?.InnerException ?? e}");
                    }
                }
            }
            return result;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static List<string> Lines { get; } = new List<string>();
        public static bool ToConsole;
        public static event Action<string> LineLogged;

        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level,-7}: {source}] {data}";
            lock (Lines) Lines.Add(line);
            if (ToConsole) Console.WriteLine(line);
            LineLogged?.Invoke(line);
        }
    }

    /// <summary>
    /// Offers no LogFatal or LogDebug, which the real ManualLogSource has.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description ?? "";
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) => value = defaultValue;
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Read();
            if (saveOnInit) Save();
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Reads the file again: a value saved there replaces the value of its bound entry.
        public void Reload()
        {
            Read();
            foreach (var pair in entries.ToList()) Apply(pair.Value, pair.Key);
        }

        void Apply(ConfigEntryBase entry, (string, string) key)
        {
            if (orphans.TryGetValue(key, out var text) && orphans.Remove(key))
                try { entry.BoxedValue = Toml.FromText(text, entry.SettingType); } catch (Exception) { }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            entries[(section, key)] = entry;
            Apply(entry, (section, key));
            Save();
            return entry;
        }

        public void Save()
        {
            var w = new StringWriter { NewLine = "\n" };
            if (owner != null) w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}");
            var all = entries.Keys.Concat(orphans.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            foreach (var group in all.GroupBy(k => k.Item1))
            {
                w.WriteLine($"\n[{group.Key}]");
                foreach (var k in group)
                {
                    w.WriteLine();
                    if (!entries.TryGetValue(k, out var e)) { w.WriteLine($"{k.Item2} = {orphans[k]}"); continue; }
                    if (e.Description.Description.Length > 0)
                        foreach (var d in e.Description.Description.Split('\n')) w.WriteLine("## " + d.TrimEnd('\r'));
                    w.WriteLine($"# Setting type: {e.SettingType.Name}\n# Default value: {Toml.ToText(e.DefaultValue, e.SettingType)}\n{k.Item2} = {Toml.ToText(e.BoxedValue, e.SettingType)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }

    static class Toml
    {
        public static string ToText(object value, Type type) =>
            value is bool b ? (b ? "true" : "false") :
            value is IFormattable f && !type.IsEnum ? f.ToString(null, CultureInfo.InvariantCulture) :
            value?.ToString() ?? "";

        /// <summary>
        /// Only strings, bools, ints, floats, enums and KeyboardShortcut are read; the real
        /// TomlTypeConverter also converts types such as double, long and Unity colors and vectors,
        /// which throw here.
        /// </summary>
        public static object FromText(string text, Type type) =>
            type == typeof(string) ? text :
            type == typeof(bool) ? bool.Parse(text) :
            type == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture) :
            type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture) :
            type.IsEnum ? Enum.Parse(type, text, true) :
            type == typeof(KeyboardShortcut) ? (object)KeyboardShortcut.Deserialize(text) :
            throw new NotSupportedException("No config converter for " + type);
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) =>
            keys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(m => m != mainKey && m != KeyCode.None).Distinct()).ToArray();

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            var parsed = new List<KeyCode>();
            foreach (var part in (text ?? "").Split('+'))
            {
                var name = part.Trim();
                if (!Enum.IsDefined(typeof(KeyCode), name)) return Empty;
                parsed.Add((KeyCode)Enum.Parse(typeof(KeyCode), name));
            }
            return parsed.Count == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
