// Stand-in for BepInEx's plug-in base class and its attributes (BaseUnityPlugin, BepInPlugin,
// BepInDependency).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As in BepInEx, both are ready before Awake: the engine calls Awake only after construction.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Logger = new ManualLogSource(meta.Name);
            // The folder here comes from the current working directory (BepInEx/config under it),
            // whereas BepInEx takes it from Paths.ConfigPath under its own root folder.
            Config = new ConfigFile(Path.Combine(ConfigFile.ConfigDir, meta.GUID + ".cfg"), false, meta);
        }
    }
}
