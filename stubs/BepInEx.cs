// Stand-in for the BepInEx mod loader: BaseUnityPlugin, the BepInPlugin attribute, ConfigFile
// reading a BepInEx-style .cfg file ([Section] headers and "Key = Value" lines), ConfigEntry with
// SettingChanged, ManualLogSource, and a Chainloader that loads a plug-in the way BepInEx does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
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
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Bootstrap.Chainloader.ConfigPathFor(info?.GUID ?? GetType().Name));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads a plug-in as BepInEx does: on one persistent manager object, with its settings file.
    /// </summary>
    public static class Chainloader
    {
        private static readonly Dictionary<string, string> ConfigPaths = new Dictionary<string, string>();

        public static GameObject ManagerObject { get; private set; }

        public static string ConfigDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");

        public static BaseUnityPlugin LoadPlugin(Type pluginType, string configPath = null)
        {
            var info = pluginType.GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new ArgumentException(pluginType + " has no BepInPlugin attribute.");
            }

            if (configPath != null)
            {
                ConfigPaths[info.GUID] = configPath;
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }

        /// <summary>
        /// Destroys the manager object, which unloads every plug-in on it.
        /// </summary>
        public static void UnloadAll()
        {
            if (ManagerObject != null)
            {
                UnityEngine.Object.DestroyImmediate(ManagerObject);
                ManagerObject = null;
            }
        }

        internal static string ConfigPathFor(string guid)
        {
            return ConfigPaths.TryGetValue(guid, out string path) ? path : Path.Combine(ConfigDirectory, guid + ".cfg");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are stored unchecked here. BepInEx throws an ArgumentException when
        /// either one holds characters such as '=', '[' or a line break.
        /// </summary>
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
        protected ConfigEntryBase(ConfigDefinition definition, string description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Parses a value as it is written in the .cfg file; an unreadable one keeps the current
        /// value.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            Type type = BoxedValue.GetType();
            try
            {
                BoxedValue = type.IsEnum
                    ? Enum.Parse(type, text.Trim(), true)
                    : TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text.Trim());
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is NotSupportedException)
            {
                Logging.Logger.Write("Warning", "BepInEx", $"Could not read {Definition.Key} = {text}: {ex.Message}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// Reads the file when it is made; Bind takes the file's value for a key it holds, else the
    /// default.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key a second time makes a new entry here and replaces
            // the stored one, whereas BepInEx returns the entry already bound. This ConfigFile
            // also never writes the file, while BepInEx saves it with each bound setting.
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }

            _entries[(section, key)] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            bool found = _entries.TryGetValue((section, key), out ConfigEntryBase e);
            entry = e as ConfigEntry<T>;
            return found && entry != null;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data?.ToString());

        public void LogDebug(object data) => Logger.Write("Debug", SourceName, data?.ToString());

        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data?.ToString());

        public void LogError(object data) => Logger.Write("Error", SourceName, data?.ToString());
    }

    /// <summary>
    /// Every log line, in order, as BepInEx's console shows it.
    /// </summary>
    public static class Logger
    {
        public static readonly List<string> History = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Write(string level, string source, string message)
        {
            // Every line is also kept in History here, which BepInEx's Logger does not have.
            // BepInEx only passes lines to its log listeners.
            History.Add($"[{level,-7}:{source,10}] {message}");
        }
    }
}
