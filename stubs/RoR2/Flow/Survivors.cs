// Stand-in for the game's (RoR2) survivor catalog: the playable bodies, from the body catalog.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum SurvivorIndex
    {
        None = -1
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public string cachedName, displayNameToken;
        public GameObject bodyPrefab;
    }

    public static partial class SurvivorCatalog
    {
        private static readonly string[] names =
        {
            "Commando", "Huntress", "Bandit2", "Toolbot", "Engi", "Mage", "Merc", "Treebot", "Loader", "Croco",
            "Captain", "Railgunner", "Seeker", "FalseSon", "Chef"
        };
        private static List<SurvivorDef> defs;

        // Survivors whose body the body catalog holds; each body gets an interactor.
        private static List<SurvivorDef> Defs
        {
            get
            {
                // This stub matches a fixed list of names against the body catalog, while the game
                // fills the survivor catalog from SurvivorDef assets.
                if (defs != null) return defs;
                defs = new List<SurvivorDef>();
                foreach (var name in names)
                {
                    var body = BodyCatalog.FindBodyPrefab(name + "Body");
                    if (!body) continue;
                    if (!body.GetComponent<Interactor>()) body.AddComponent<Interactor>();
                    var def = ScriptableObject.CreateInstance<SurvivorDef>();
                    def.name = def.cachedName = name;
                    def.survivorIndex = (SurvivorIndex)defs.Count;
                    def.bodyPrefab = body;
                    def.displayNameToken = name.ToUpperInvariant() + "_BODY_NAME";
                    if (!Language.HasString(def.displayNameToken)) Language.SetString(def.displayNameToken, name);
                    defs.Add(def);
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        public static int survivorCount => Defs.Count;

        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => index >= 0 && (int)index < Defs.Count ? Defs[(int)index] : null;
    }
}
