// Stand-in for BepInEx 5: BaseUnityPlugin with Logger and Config from its [BepInPlugin], config files
// under BepInEx/config, log sources and listeners, Paths, and HarmonyX's Harmony.UnpatchSelf().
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is discarded here; BepInEx parses it into the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped and nothing checks dependencies, while BepInEx's chainloader
        /// skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host's part sets it, else BepInEx under the working folder.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin has no BepInPlugin attribute");
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type type) { ValueType = type; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that minValue is below maxValue, which BepInEx enforces by throwing
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        { Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        internal string Text => Format(BoxedValue);
        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal void Parse(string text)
        {
            // Convert.ChangeType cannot convert text to an enum and throws InvalidCastException,
            // which this catch does not take, whereas BepInEx reads enum settings by name.
            try { BoxedValue = Convert.ChangeType(text.Trim(), DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        readonly ConfigFile file;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { this.file = file; value = Clamped(defaultValue); }
        public T Value
        {
            get => value;
            set { this.value = Clamped(value); if (file.SaveOnConfigSet) file.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamped(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>A BepInEx config file: [Section] headers, "Key = value" lines, description comments.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (orphans.TryGetValue((section, key), out var text)) { orphans.Remove((section, key)); SaveOnConfigSet = false; entry.Parse(text); SaveOnConfigSet = true; }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var key = line.Substring(0, split).Trim();
                var text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue((section, key), out var entry)) entry.Parse(text);
                else orphans[(section, key)] = text;
            }
        }

        /// <summary>
        /// Writes no header naming the owning plugin and its GUID, which BepInEx writes when the
        /// file has an owner.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in entries.Values.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section + "]");
                writer.WriteLine();
                foreach (var entry in entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) writer.WriteLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    writer.WriteLine("# Setting type: " + entry.DefaultValue.GetType().Name);
                    writer.WriteLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                    if (entry.Description?.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine(entry.Key + " = " + entry.Text);
                    writer.WriteLine();
                }
                foreach (var orphan in orphans.Where(o => o.Key.Item1 == section)) { writer.WriteLine(orphan.Key.Item2 + " = " + orphan.Value); writer.WriteLine(); }
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable { string SourceName { get; } }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Dispatch(ILogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            foreach (var listener in Listeners.ToList()) listener.LogEvent(source, args);
        }
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Dispatch(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() { }
    }

    /// <summary>Prints every log event to the console, as BepInEx's console does.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Prints every level, Debug included, while BepInEx's console shows only the levels its
        /// configuration allows.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
