// Stand-in for the mod loader (BepInEx): plugin attributes, BaseUnityPlugin with its Config and
// Logger, Paths, and the loader's part that adds each [BepInPlugin] class of a plugin assembly to
// one kept GameObject. Not the loader itself.
using System;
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
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the loader's config folder.</summary>
        public static string ConfigPath { get; set; } = string.Empty;

        /// <summary>Set by the host: the loader's plugins folder.</summary>
        public static string PluginPath { get; set; } = string.Empty;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException("A plugin class needs [BepInPlugin].");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        /// <summary>Finds the [BepInPlugin] classes of a plugin assembly and adds each to one kept GameObject.</summary>
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            Type[] types = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToArray();
            return types.Select(t => (BaseUnityPlugin)_manager.AddComponent(t)).ToArray();
        }

        /// <summary>Loads a plugin DLL from disk, resolving its references from the host, and adds its plugins.</summary>
        public static BaseUnityPlugin[] LoadPlugins(string dllPath) =>
            LoadPlugins(new PluginLoadContext().LoadFromAssemblyPath(Path.GetFullPath(dllPath)));

        private sealed class PluginLoadContext : System.Runtime.Loader.AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName assemblyName) => null;
        }
    }
}
