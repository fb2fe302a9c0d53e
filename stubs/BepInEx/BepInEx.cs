// Stand-in for BepInEx: the plug-in attribute and base class, its logger, its paths and the chainloader.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string GUID = GUID, Name = Name, Version = Version; }

    public static class Paths { public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assembly to a new GameObject of its own, so that its Awake runs.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var host = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent(type);
            }
        }
    }
}
