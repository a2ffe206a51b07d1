// Stand-in for BepInEx's chain loader (BepInEx.Bootstrap.Chainloader).
// Called by the host as Chainloader.Start(assemblies): it starts the log, makes the
// "BepInEx_Manager" GameObject (DontDestroyOnLoad), and adds to it every non-abstract
// BaseUnityPlugin type with [BepInPlugin] found in the given assemblies, so the engine calls
// its Awake at once and Start, Update, LateUpdate and OnGUI from its frames.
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
        public static GameObject ManagerObject { get; private set; }

        public static void Start(IEnumerable<Assembly> assemblies)
        {
            LogOutput.Start();
            var log = LogOutput.Core;
            log.LogMessage("Chainloader started");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            log.LogInfo(plugins.Count + " plugin" + (plugins.Count == 1 ? "" : "s") + " to load");
            foreach (Type type in plugins)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try { ManagerObject.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{meta.Name} {meta.Version}] : {e.InnerException ?? e}"); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
