// Stand-in for BepInEx's plug-in loader (no BepInEx on this machine): the plug-in attribute and
// base class, the folder paths, and a loader that puts plug-ins on a manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// Marks a plug-in class with its id, display name and version.
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// Parsed from the version string; null when it does not parse.
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : null;
        }
    }

    /// What the loader knows about one plug-in.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// Path of the plug-in's assembly file.
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    /// Base of every plug-in. The engine creates it with the parameterless constructor, which
    /// sets up Info, Config and Logger before the plug-in's Awake runs.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        /// GUID.cfg in Paths.ConfigPath.
        public ConfigFile Config { get; }
        /// Named after the plug-in's Name.
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            if (Paths.ConfigPath == null)
                throw new InvalidOperationException("BepInEx paths are not set: call Chainloader.Initialize first.");
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    /// BepInEx's folders; set by Chainloader.Initialize.
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// Finds plug-in classes and starts them as components of one manager object.
    public static class Chainloader
    {
        /// Loaded plug-ins by GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static UnityEngine.GameObject s_manager;
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        /// Sets Paths under the given root and creates the config and plugins folders. A second
        /// call starts over: plug-ins loaded before are forgotten (their components stay).
        public static void Initialize(string bepInExRoot)
        {
            if (string.IsNullOrEmpty(bepInExRoot)) throw new ArgumentException("empty BepInEx root", nameof(bepInExRoot));
            string root = Path.GetFullPath(bepInExRoot);
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Path.Combine(root, "config");
            Paths.PluginPath = Path.Combine(root, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            PluginInfos.Clear();
        }

        /// Adds every concrete [BepInPlugin] class of the assembly to the manager object (its Awake
        /// runs there) and returns the plug-ins started. GUIDs already loaded are skipped; a plug-in
        /// that throws while starting is logged and left out.
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (Paths.ConfigPath == null) throw new InvalidOperationException("call Chainloader.Initialize first.");
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }

            var loaded = new List<BaseUnityPlugin>();
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null) continue;
                string label = "[" + meta.Name + " " + meta.Version + "]";
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    s_log.LogWarning("Skipping " + label + ": GUID " + meta.GUID + " is already loaded");
                    continue;
                }
                if (s_manager == null)
                {
                    s_manager = new UnityEngine.GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(s_manager);
                }
                s_log.LogInfo("Loading " + label);
                try
                {
                    var plugin = (BaseUnityPlugin)s_manager.AddComponent(t);
                    PluginInfos[meta.GUID] = plugin.Info;
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    s_log.LogError("Error loading " + label + ": " + inner);
                }
            }
            return loaded;
        }
    }
}
