// Stand-in for BepInEx 5: the plug-in base class, its attributes, logging, configuration and the
// chainloader's step that loads one plug-in.
using System;
using System.Collections.Generic;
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

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; } = new Version();
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// As BepInEx does, the plug-in's log, settings and info exist before its Awake runs.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info);
            Info = info;
        }

        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        /// <summary>
        /// Kept in memory only: values start from Bind's defaults each run and are never saved,
        /// whereas BepInEx keeps a .cfg file for each plug-in.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property here: setting it raises no SettingChanged event and saves nothing,
        /// unlike BepInEx's ConfigEntry.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!TryGetEntry(section, key, out ConfigEntry<T> entry))
                entries[section + "\n" + key] = entry = new ConfigEntry<T> { Value = defaultValue };
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(section + "\n" + key, out object found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: the chainloader's load step for one plug-in type. Returns null, with the
        /// reason logged, when a hard dependency is missing or older than the version it names.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo found) || found.Metadata.Version < dependency.MinimumVersion)
                {
                    Console.WriteLine("[Error  :   BepInEx] Could not load [" + metadata.Name + "] because it needs " + dependency.DependencyGUID + " v" + dependency.MinimumVersion + " or newer");
                    return null;
                }
            }
            var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            // A second load of the same GUID replaces the first entry, whereas the BepInEx
            // chainloader keeps only one plug-in for each GUID.
            PluginInfos[metadata.GUID] = info;
            // Each plug-in gets a GameObject of its own named after it, whereas BepInEx adds them
            // all to one shared manager object.
            info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            return info.Instance;
        }
    }
}
