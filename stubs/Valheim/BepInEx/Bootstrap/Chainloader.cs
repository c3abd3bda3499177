// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader: loads the BaseUnityPlugin types of the given
// assemblies in dependency order onto one "BepInEx_Manager" GameObject; a plugin whose hard dependency
// is missing (or too old) is refused with an error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// BepInEx's Chainloader finds plugins itself by scanning the plugins folder once at
        /// startup, and it applies BepInProcess filters and incompatibility checks. This stub loads
        /// only the plugin types in the assemblies it is handed, can be called again to add more,
        /// and makes none of those checks.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                // First start, or everything was destroyed (StubRuntime.Reset): begin afresh.
                PluginInfos.Clear();
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            s_Log.LogMessage("Chainloader started");

            Dictionary<string, (Type Type, PluginInfo Info)> found = new Dictionary<string, (Type, PluginInfo)>();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    BepInPlugin metadata = MetadataHelper.GetMetadata(type);
                    if (metadata == null)
                    {
                        continue;
                    }
                    // Where plugins share a GUID, BepInEx keeps the one with the highest version.
                    // This stub keeps the first one it finds and skips every later one.
                    if (found.ContainsKey(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                    {
                        s_Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with GUID " + metadata.GUID + " is already loaded or listed");
                        continue;
                    }
                    PluginInfo info = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = MetadataHelper.GetDependencies(type).ToList(),
                        Location = assembly.Location
                    };
                    found[metadata.GUID] = (type, info);
                }
            }
            s_Log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            foreach (string guid in SortByDependencies(found))
            {
                (Type type, PluginInfo info) = found[guid];
                List<string> missing = new List<string>();
                foreach (BepInDependency dep in info.Dependencies)
                {
                    if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0)
                    {
                        continue;
                    }
                    PluginInfo loaded;
                    if (!PluginInfos.TryGetValue(dep.DependencyGUID, out loaded)
                        || (loaded.Metadata.Version != null && loaded.Metadata.Version < dep.MinimumVersion))
                    {
                        missing.Add(dep.DependencyGUID + (dep.MinimumVersion > new Version() ? " (v" + dep.MinimumVersion + " or newer)" : ""));
                    }
                }
                if (missing.Count > 0)
                {
                    s_Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }

                s_Log.LogInfo("Loading [" + info + "]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    s_Log.LogError("Error loading [" + info + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            s_Log.LogMessage("Chainloader startup complete");
        }

        // Dependencies (hard and soft, when present) come before their dependents; otherwise GUID order.
        private static List<string> SortByDependencies(Dictionary<string, (Type Type, PluginInfo Info)> plugins)
        {
            List<string> order = new List<string>();
            HashSet<string> done = new HashSet<string>();
            HashSet<string> visiting = new HashSet<string>();

            void Visit(string guid)
            {
                if (done.Contains(guid) || !plugins.ContainsKey(guid))
                {
                    return;
                }
                if (!visiting.Add(guid))
                {
                    s_Log.LogError("Dependency cycle at " + guid);
                    return;
                }
                foreach (BepInDependency dep in plugins[guid].Info.Dependencies)
                {
                    Visit(dep.DependencyGUID);
                }
                visiting.Remove(guid);
                done.Add(guid);
                order.Add(guid);
            }

            foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Visit(guid);
            }
            return order;
        }
    }
}
