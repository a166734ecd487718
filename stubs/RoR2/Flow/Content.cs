// Stand-in for the game's (RoR2) content holders, expansions, artifacts and the Command artifact.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef LevelBonus => Item("LevelBonus");
            public static ItemDef UseAmbientLevel => Item("UseAmbientLevel");
            public static ItemDef InvadingDoppelganger => Item("InvadingDoppelganger");
        }

        internal static ItemDef Item(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
    }

    public static partial class DLC2Content
    {
        public static partial class Items
        {
            public static ItemDef ExtraStatsOnLevelUp => RoR2Content.Item("ExtraStatsOnLevelUp");
        }
    }

    public partial class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public RuleChoiceDef enabledChoice;
    }

    public static partial class ExpansionCatalog
    {
        private static ExpansionDef[] defs;

        public static IReadOnlyList<ExpansionDef> expansionDefs
        {
            get
            {
                if (defs != null) return defs;
                defs = new[] { "DLC1", "DLC2" }.Select(name =>
                {
                    var def = ScriptableObject.CreateInstance<ExpansionDef>();
                    def.name = name;
                    def.nameToken = name + "_NAME";
                    Language.SetString(def.nameToken, name == "DLC1" ? "Void expansion" : "Storm expansion");
                    return def;
                }).ToArray();
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        public static ExpansionDef Find(string name) => expansionDefs.FirstOrDefault(e => e.name == name);
    }

    public partial class ArtifactDef : ScriptableObject
    {
        public string cachedName, nameToken;
    }

    public static partial class ArtifactCatalog
    {
        private static ArtifactDef[] defs;

        public static IReadOnlyList<ArtifactDef> artifactDefs
        {
            get
            {
                if (defs != null) return defs;
                // Only three artifacts are built here, while the game's catalog holds all of its
                // artifacts, so a search by name for any other artifact finds nothing.
                defs = new[] { "Command", "Sacrifice", "Swarms" }.Select(name =>
                {
                    var def = ScriptableObject.CreateInstance<ArtifactDef>();
                    def.name = def.cachedName = name;
                    def.nameToken = "ARTIFACT_" + name.ToUpperInvariant() + "_NAME";
                    Language.SetString(def.nameToken, "Artifact of " + name);
                    return def;
                }).ToArray();
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;
    }
}

namespace RoR2.Artifacts
{
    public static partial class CommandArtifactManager
    {
        // The command cube: a pickup picker whose panel prefab the game's UI uses for choices.
        public static GameObject commandCubePrefab;

        // Builds the cube prefab (an asset) with the UI's picker panel prefab.
        internal static void Init()
        {
            if (commandCubePrefab) return;
            commandCubePrefab = new GameObject("CommandCube");
            commandCubePrefab.isAssetRoot = true;
            commandCubePrefab.AddComponent<NetworkIdentity>();
            commandCubePrefab.AddComponent<PickupPickerController>().panelPrefab = RoR2.UI.PickupPickerPanel.CreatePrefab();
        }
    }
}
