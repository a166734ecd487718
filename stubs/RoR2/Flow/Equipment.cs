// Stand-in for the game's (RoR2) equipment definitions and the built-in equipment catalog.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool canDrop = true, isLunar;
        public BuffDef passiveBuffDef;
        public ExpansionDef requiredExpansion;
        public string nameToken, pickupToken, descriptionToken;
        public Sprite pickupIconSprite;
    }

    public static partial class EquipmentCatalog
    {
        // name[:flag] where flag is Lunar, NoDrop, Elite, or an expansion name.
        private static readonly string[] content =
        {
            "CommandMissile", "Fruit", "GainArmor", "Blackhole", "BFG", "Lightning", "CritOnUse", "Scanner",
            "QuestVolatileBattery:NoDrop", "Meteor:Lunar", "BurnNearby:Lunar", "AffixRed:Elite", "Molotov:DLC1", "VendingMachine:DLC1",
            "HealAndRevive:DLC2",
        };
        private static EquipmentDef[] defs;

        /// <summary>
        /// This stub builds the catalog on first use from the fixed list above, with indices in
        /// list order and placeholder strings, whereas the game fills it from its loaded content
        /// packs.
        /// </summary>
        private static EquipmentDef[] Defs
        {
            get
            {
                if (defs != null) return defs;
                defs = new EquipmentDef[content.Length];
                for (int i = 0; i < content.Length; i++)
                {
                    var parts = content[i].Split(':');
                    var flag = parts.Length > 1 ? parts[1] : "";
                    var def = ScriptableObject.CreateInstance<EquipmentDef>();
                    def.name = parts[0];
                    def.equipmentIndex = (EquipmentIndex)i;
                    def.isLunar = flag == "Lunar";
                    def.canDrop = flag != "NoDrop" && flag != "Elite";
                    if (flag == "Elite") def.passiveBuffDef = EliteBuff();
                    def.requiredExpansion = flag.StartsWith("DLC") ? ExpansionCatalog.Find(flag) : null;
                    string upper = def.name.ToUpperInvariant();
                    def.nameToken = "EQUIPMENT_" + upper + "_NAME";
                    def.pickupToken = "EQUIPMENT_" + upper + "_PICKUP";
                    def.descriptionToken = "EQUIPMENT_" + upper + "_DESC";
                    Language.SetString(def.nameToken, Language.Spaced(def.name));
                    Language.SetString(def.pickupToken, "An equipment.");
                    Language.SetString(def.descriptionToken, Language.Spaced(def.name) + ": " + (def.isLunar ? "a lunar equipment." : "an equipment."));
                    defs[i] = def;
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        // The elite aspect's passive buff, from the buff catalog when it has one.
        private static BuffDef EliteBuff()
        {
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                var buff = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (buff && buff.isElite) return buff;
            }
            return null;
        }

        public static int equipmentCount => Defs.Length;

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < Defs.Length ? Defs[(int)index] : null;

        public static EquipmentIndex FindEquipmentIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }
}
