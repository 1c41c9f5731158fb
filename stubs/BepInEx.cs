// Plain stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), written from what
// PlsCollapse calls; no copy of the real one. The log goes to standard output, and the config file
// is BepInEx/config/<GUID>.cfg under the working directory, read once and never written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this line throws NullReferenceException; BepInEx
            // refuses such a plug-in type with its own error.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to standard output; BepInEx sends log entries to its registered
        /// listeners instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads <c>[Section]</c> headers and <c>Key = value</c> lines; <c>#</c> starts a comment.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Split('#')[0].Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>The value in the file when it holds the key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call makes a new entry, where BepInEx returns the entry already bound to the
            // same section and key.
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (values.TryGetValue(section + "\n" + key, out var text))
            {
                // A value that cannot be converted throws here; BepInEx logs a warning and keeps
                // the default.
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(ConfigDescription description) => Description = description;

        public ConfigDescription Description { get; }

        /// <summary>A value outside the description's range is clamped into it.</summary>
        public T Value
        {
            get => value;
            // Unlike BepInEx, setting a value raises no SettingChanged event.
            set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
    }
}
