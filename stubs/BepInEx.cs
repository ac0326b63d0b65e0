// Stand-in for the BepInEx mod loader: the plug-in's attribute, its base class and its log, which
// writes to the console as the loader's console does.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
