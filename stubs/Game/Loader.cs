// Stand-in for BepInEx (IL2CPP), Il2CppInterop and HarmonyX's extras: what the plugin calls, and the
// plugin base class that reads the plugin's settings file and logs to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        // Dependencies are not checked here: the host loads the plugins in order.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        public T Value { get; set; }
    }

    /// <summary>Reads "[Section]" headers and "Key = Value" lines; a key that is missing or unreadable keeps its default.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string[] pair = line.Split('=', 2);
                    _values[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_values.TryGetValue(section + "." + key, out string text)) return new ConfigEntry<T>(defaultValue);
            try
            {
                object value = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return new ConfigEntry<T>((T)value);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException)
            {
                return new ConfigEntry<T>(defaultValue);
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // As the loader does: the log and settings file are named after the plugin's own attribute.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public Logging.ManualLogSource Log { get; }
        public Configuration.ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour, new() =>
            new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    // The namespace exists in BepInEx; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // The namespace exists in BepInEx; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP side of a type; here it only carries the managed type.</summary>
    public class Type
    {
        internal Type(System.Type managedType) => ManagedType = managedType;
        public System.Type ManagedType { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no injection in this process.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's PatchAll(Type): applies the patches of one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
