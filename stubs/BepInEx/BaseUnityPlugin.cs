// Stand-in for the mod loader's (BepInEx) plug-in base class, its attributes and plug-in info.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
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

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Does what the loader does when it creates a plug-in: reads [BepInPlugin], opens <GUID>.cfg in the
        // working folder, names the log source and lists the plug-in in Chainloader.PluginInfos.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            // The config sits in the working folder; BepInEx puts <GUID>.cfg under its own config
            // folder instead.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), metadata.GUID + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Bootstrap.Chainloader.Register(this);
        }
    }
}
