/*
 * Working replacement for BepInEx 5, the plugin loader: [BepInPlugin], BaseUnityPlugin (its Logger
 * and Config), Paths, and the chainloader that loads each plugin DLL of the plugins folder and adds
 * every [BepInPlugin] class to one hidden manager object, as the game's start does with BepInEx.
 */
using System;
using System.Collections.Generic;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // The game's folder is the working directory unless the host points it elsewhere.
    public static class Paths
    {
        /// <summary>
        /// Taken from the working directory here; BepInEx sets the game root from the folder of the
        /// running game executable.
        /// </summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static void Start()
        {
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(manager);
            PluginInfos.Clear();
            string folder = Paths.PluginPath ?? Path.Combine(Paths.BepInExRootPath, "plugins");
            foreach (var dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    // Plugins are added in file and type order here; BepInEx first sorts them by
                    // their declared dependencies.
                    PluginInfos[meta.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(type) };
                }
            log.LogInfo($"Chainloader startup complete: {PluginInfos.Count} plugin(s)");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Writes straight to standard output; BepInEx passes each entry to its registered log
        /// listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}
