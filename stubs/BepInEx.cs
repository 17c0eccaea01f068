// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin, logging and Paths.
using System;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { Name = name; }
        public string Name { get; }
    }

    public static class Paths
    {
        // Where the plug-in writes its files; the host sets it.
        public static string BepInExRootPath { get; set; } = "BepInEx";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public Logging.ManualLogSource Log { get; }

        protected BasePlugin() { Log = Logging.Logger.CreateLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }

        public abstract void Load();

        // As the real loader, it fails for a type that was not registered with IL2CPP.
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            if (!ClassInjector.Registered.Contains(typeof(T))) { throw new InvalidOperationException(typeof(T) + " is not registered in IL2CPP"); }
            return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        }
    }
}
