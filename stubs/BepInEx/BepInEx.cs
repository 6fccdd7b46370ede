// Stand-in for BepInEx 5: plug-in base class, attributes, log sources and the chainloader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the type name when BepInPlugin is missing; BepInEx 5 throws instead and
        /// creates the source through Logger.CreateLogSource.
        /// </summary>
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Writes one formatted line to Engine.Log, where BepInEx raises the source's LogEvent for
        /// registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Engine.Log?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly HashSet<string> Loaded = new();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = new("BepInEx");

        // host: loads every [BepInPlugin] class of the assemblies onto one kept object, dependencies first.
        public static void Load(params Assembly[] assemblies)
        {
            var byGuid = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var visiting = new HashSet<string>();
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, byGuid, visiting);
        }

        private static bool Load(string guid, Dictionary<string, Type> byGuid, HashSet<string> visiting)
        {
            if (Loaded.Contains(guid)) return true;
            if (!byGuid.TryGetValue(guid, out var type) || !visiting.Add(guid)) return false;
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                if (!Load(dependency.DependencyGUID, byGuid, visiting))
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {dependency.DependencyGUID}");
                    return false;
                }
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            ManagerObject.AddComponent(type);
            Loaded.Add(guid);
            return true;
        }
    }
}
