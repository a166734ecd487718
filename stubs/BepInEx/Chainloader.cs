// Stand-in for the mod loader's (BepInEx) chainloader: loads plug-ins and lists them.
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // A reset engine has destroyed every plug-in.
        static Chainloader()
        {
            EngineLoop.onReset += PluginInfos.Clear;
        }

        // host control: lists a loaded plug-in under its GUID (every BaseUnityPlugin registers itself when created).
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin.Info;
        }
    }
}
