// Stand-in for BepInEx (BaseUnityPlugin, PluginInfo, ManualLogSource, BepInPlugin): the members the plug-in uses, plain. Not BepInEx.
// Host knob: set PluginInfo.NextLocation (the plug-in dll's path) before GameObject.AddComponent<Plugin>(); the
// BaseUnityPlugin constructor copies it into Info, so Awake (run inside AddComponent) can read Info.Location.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        // Copied into the next BaseUnityPlugin's Info when it is constructed.
        public static string NextLocation;
        public string Location { get; set; }
    }

    public class ManualLogSource
    {
        public string SourceName;
        // Every line logged, as "Level: text" (kept here, not printed: the host's standard output carries speech).
        public readonly List<string> lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Add(string level, object data) { string s = level + ": " + data; lines.Add(s); }
        public void LogInfo(object data) { Add("Info", data); }
        public void LogError(object data) { Add("Error", data); }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; set; }
        public ManualLogSource Logger { get; set; }
        protected BaseUnityPlugin() { Info = new PluginInfo { Location = PluginInfo.NextLocation }; Logger = new ManualLogSource(GetType().Name); }
    }
}
