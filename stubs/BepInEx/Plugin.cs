// Stand-in for BepInEx's plugin model: the [BepInPlugin] and [BepInProcess] attributes, the
// config folder, BaseUnityPlugin, and the chainloader that turns plugin types into components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>The folder holding every plugin's .cfg file. The host or a test may point it
        /// elsewhere before any plugin is made.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The configuration and logger exist before Awake, because the engine builds the
            // component first and only then sends it Awake.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static UnityEngine.GameObject _manager;

        /// <summary>Adds every plugin type in the assembly to the shared manager object, which
        /// constructs it and sends it Awake, and returns the plugins made.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (!_manager)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (type.IsAbstract || info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                try
                {
                    plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
                }
                catch (Exception error)
                {
                    // One plugin that fails to construct does not stop the others from loading.
                    Log.LogError("Error loading [" + info.Name + " " + info.Version + "]: " + (error.InnerException ?? error));
                }
            }
            return plugins;
        }
    }
}
