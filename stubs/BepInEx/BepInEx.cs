// Stand-in for BepInEx 5, the plug-in loader: plug-in attributes, BaseUnityPlugin with its logger
// and config, the config entries (ranges clamp, SettingChanged fires on a change), log sources,
// and the chainloader that loads the plug-in classes it is given.
using System;
using System.Collections.Generic;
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
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Unlike BepInEx, a plug-in class without the BepInPlugin attribute fails here with a
        /// NullReferenceException rather than an InvalidOperationException. Config only lives in
        /// memory, and is not loaded from a .cfg file named after the GUID.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: loads the given plug-in classes, each after the plug-ins it
        /// depends on; one whose hard dependency is missing is skipped.</summary>
        public static void Load(params Type[] plugins)
        {
            var manager = new GameObject("BepInEx_Manager");
            var byGuid = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            void LoadOne(Type type)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) return;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var first)) LoadOne(first);
                    else if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    {
                        Console.WriteLine($"[Error  :   BepInEx] {meta.Name} needs {dep.DependencyGUID}, skipped");
                        return;
                    }
                }
                var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            foreach (var type in plugins) LoadOne(type);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level)
        {
            Data = data;
            Level = level;
        }

        public object Data { get; }
        public LogLevel Level { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            // Unlike BepInEx, where a log source only raises LogEvent and its listeners write the
            // console and the log file, this stub writes the console itself.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// No check is made for characters that a .cfg file cannot hold; BepInEx throws on those.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws unless minValue is lower than maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description) => m_value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(value, m_value)) return;
                m_value = value;
                // Unlike BepInEx, the new value is not saved, and the owning ConfigFile raises no
                // SettingChanged event of its own.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>The entries of one plug-in, kept in memory.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ICollection<ConfigDefinition> Keys => m_entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            return entry;
        }
    }
}
