/*
 * Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the plug-in base class with
 * its log and settings, and settings that raise SettingChanged when their value changes. Settings
 * live in memory only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // The entry bound under that section and key, or null.
        public ConfigEntryBase this[string section, string key] =>
            entries.TryGetValue((section, key), out ConfigEntryBase entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry))
            {
                entry = new ConfigEntry<T>(this, defaultValue, configDescription);
                entries.Add((section, key), entry);
            }
            return (ConfigEntry<T>)entry;
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile file;
        private object value;

        protected ConfigEntryBase(ConfigFile file, Type settingType, object value, ConfigDescription description)
        {
            this.file = file;
            this.value = value;
            SettingType = settingType;
            Description = description;
        }

        public Type SettingType { get; }
        public ConfigDescription Description { get; }

        // Setting a different value raises the file's SettingChanged.
        public object BoxedValue
        {
            get => value;
            set
            {
                if (Assign(value))
                {
                    file.OnSettingChanged();
                }
            }
        }

        // Reads the value from text, such as "0.5" or "false"; throws when it does not fit the type.
        public void SetSerializedValue(string text)
        {
            // Lets a failed conversion propagate as an exception. BepInEx's SetSerializedValue
            // instead logs a warning and keeps the old value.
            BoxedValue = Parse(text);
        }

        internal object Parse(string text) => Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);

        // Sets the value without raising SettingChanged; true when it changed.
        internal bool Assign(object newValue)
        {
            if (Equals(value, newValue))
            {
                return false;
            }
            value = newValue;
            return true;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, T value, ConfigDescription description)
            : base(file, typeof(T), value, description)
        {
        }

        /// <summary>
        /// Read-only in this stub; in BepInEx, Value can also be set.
        /// </summary>
        public T Value => (T)BoxedValue;
    }

    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Drops the acceptable values, so nothing is ever clamped. BepInEx keeps them on the
        /// description and clamps values set on the entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    /// <summary>
    /// Carries no data here, whereas BepInEx's arguments name the entry that changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }
}
