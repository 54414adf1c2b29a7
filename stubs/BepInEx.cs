// Plain stand-in for BepInEx 5, the plug-in loader: its attributes, BaseUnityPlugin with its
// logger and config file, and the loader that creates a plug-in from its DLL and unloads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is kept as a plain string here, while BepInEx 5 parses it into a System.Version.
        /// </summary>
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; internal set; }
        protected internal Logging.ManualLogSource Logger { get; internal set; }
        public Configuration.ConfigFile Config { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // As BepInEx does: finds the BepInPlugin class in the DLL, creates it on a GameObject with its
        // info, logger and config file (<configFolder>/<GUID>.cfg), then calls its Awake.
        public static BaseUnityPlugin Load(string dll, string configFolder)
        {
            Type type = Assembly.LoadFrom(dll).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
            plugin.Info = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(dll) };
            plugin.Logger = new Logging.ManualLogSource(meta.Name);
            plugin.Config = new Configuration.ConfigFile(Path.Combine(configFolder, meta.GUID + ".cfg"), true);
            // BepInEx 5 fills Info, Logger and Config in the BaseUnityPlugin constructor and
            // leaves Awake to Unity; this loader sets them after AddComponent and then calls Awake
            // itself by reflection.
            Call(plugin, "Awake");
            return plugin;
        }

        public static void Unload(BaseUnityPlugin plugin)
        {
            Call(plugin, "OnDestroy");
            UnityEngine.Object.Destroy(plugin.gameObject);
        }

        static void Call(object plugin, string name)
        {
            plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, while BepInEx passes each message to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property in this stub: BepInEx clamps an assigned value to the acceptable values
        /// and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> read = new Dictionary<string, string>();

        // Reads "[Section]" and "Key = Value" lines when the file exists.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // This stub only reads the file and never writes it, whatever saveOnInit says, while
            // BepInEx saves the file when saveOnInit is true.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int at = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (at > 0 && !line.StartsWith("#")) read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value that is absent or doesn't parse gives the default; one out of range is clamped.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (read.TryGetValue(section + "\n" + key, out string text))
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
