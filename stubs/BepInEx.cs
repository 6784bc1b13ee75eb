// Stand-in for BepInEx 5 (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration, BepInEx.Logging).
// A plain stand-in: only the members the plug-in and the host's part call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Each [BepInPlugin] type of the assembly goes onto its own object, kept across loads.
        public static void LoadPlugins(Assembly asm)
        {
            foreach (Type type in asm.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                var go = new UnityEngine.GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value where it has one, else the default; the file is then written anew.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = (ConfigEntry<T>)entries.Find(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out string text)) entry.SetFromFile(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only the description line and "key = value" are written here. BepInEx also writes the
        /// setting type, default value and acceptable values as comment lines, and writes back file
        /// values for keys never bound, which this stub drops.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var e in entries.OrderBy(e => e.Section))
            {
                if (e.Section != section) sb.AppendLine((section == null ? "" : "\n") + "[" + (section = e.Section) + "]");
                sb.AppendLine("\n## " + e.Description.Description + "\n" + e.Key + " = " + e.Serialized());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile File;
        internal readonly string Section, Key;
        public ConfigDescription Description { get; }

        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file; Section = section; Key = key; Description = description;
        }

        internal abstract string Serialized();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; }
        /// <summary>
        /// Every set rewrites the file here, even when the value is unchanged. BepInEx returns
        /// early on an unchanged value and otherwise raises SettingChanged, an event this entry
        /// does not have.
        /// </summary>
        public T Value { get => value; set { this.value = Clamp(value); File.Save(); } }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) { DefaultValue = value = defaultValue; }

        // A value that does not parse gives the default.
        internal void SetFromFile(string text)
        {
            try { value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }

        internal override string Serialized() => Convert.ToString(value, CultureInfo.InvariantCulture);
        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }

    // An unlisted value turns into the first listed one.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        /// <summary>
        /// An empty list is accepted here, and Clamp then throws on any unlisted value. BepInEx
        /// rejects a null or empty list in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        internal override object Clamp(object value) => Array.IndexOf(values, (T)value) >= 0 ? value : values[0];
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
        All = 63
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }

        public LogEventArgs(object data, LogLevel level, object source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString()
        {
            return "[" + Level + ":" + (Source as ManualLogSource)?.SourceName + "] " + Data;
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // A copy, so a listener may add or remove listeners while being told.
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners))
                listener.LogEvent(this, args);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}
