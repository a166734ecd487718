// Stand-in for the game's (RoR2) items: tiers, tags, definitions and the built-in item catalog.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
        AssignedAtRuntime
    }

    public enum ItemTag
    {
        Any,
        Damage,
        Healing,
        Utility,
        Scrap,
        WorldUnique,
        AIBlacklist,
        HalcyoniteShrine
    }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = new ItemTag[0];
        public ExpansionDef requiredExpansion;
        public string nameToken, pickupToken, descriptionToken;
        public Sprite pickupIconSprite;

        /// <summary>
        /// In this stub ItemTag.Any matches only an item that lists it, whereas the game's
        /// ContainsTag returns true for Any on every item.
        /// </summary>
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public partial class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public Color32 color;
        public bool canScrap;
    }

    public static partial class ItemTierCatalog
    {
        private static ItemTierDef[] defs;

        private static void Clear() => defs = null;

        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            if (defs == null)
            {
                var colors = new[] { new Color32(255, 255, 255, 255), new Color32(119, 255, 23, 255), new Color32(228, 47, 45, 255),
                    new Color32(48, 127, 255, 255), new Color32(255, 235, 0, 255), new Color32(150, 150, 150, 255),
                    new Color32(237, 127, 205, 255), new Color32(237, 127, 205, 255), new Color32(237, 127, 205, 255), new Color32(237, 127, 205, 255) };
                defs = new ItemTierDef[colors.Length];
                for (int i = 0; i < defs.Length; i++)
                {
                    defs[i] = ScriptableObject.CreateInstance<ItemTierDef>();
                    defs[i].tier = (ItemTier)i;
                    defs[i].name = ((ItemTier)i).ToString() + "Def";
                    defs[i].color = colors[i];
                    defs[i].canScrap = i <= (int)ItemTier.Boss && i != (int)ItemTier.Lunar;
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
            }
            return tier >= 0 && (int)tier < defs.Length ? defs[(int)tier] : null;
        }
    }

    public static partial class ItemCatalog
    {
        // name:tier[:expansion][:tag|tag] — the items the plug-in names plus a few more per tier.
        private static readonly string[] content =
        {
            "Hoof:Tier1", "Bear:Tier1", "Medkit:Tier1", "SprintBonus:Tier1::AIBlacklist", "ArmorPlate:Tier1", "Syringe:Tier1",
            "BleedOnHit:Tier1", "Crowbar:Tier1", "CritGlasses:Tier1", "PersonalShield:Tier1", "StickyBomb:Tier1",
            "SecondarySkillMagazine:Tier1", "Mushroom:Tier1", "OutOfCombatArmor:Tier1:DLC1",
            "Tooth:Tier1", "Firework:Tier1", "FlatHealth:Tier1", "IgniteOnKill:Tier1", "Squid:Tier1",
            "ScrapWhite:Tier1::Scrap",
            "Missile:Tier2", "ChainLightning:Tier2", "Seed:Tier2", "AttackSpeedOnCrit:Tier2", "HealOnCrit:Tier2",
            "SlowOnHit:Tier2", "Feather:Tier2::AIBlacklist", "FireRing:Tier2", "IceRing:Tier2", "Infusion:Tier2", "Thorns:Tier2",
            "ExtraStatsOnLevelUp:Tier2:DLC2", "Bandolier:Tier2", "WardOnLevel:Tier2", "Phasing:Tier2", "JumpBoost:Tier2",
            "SprintOutOfCombat:Tier2", "ScrapGreen:Tier2::Scrap",
            "Clover:Tier3", "Behemoth:Tier3", "ArmorReductionOnHit:Tier3", "AlienHead:Tier3", "UtilitySkillMagazine:Tier3",
            "IncreaseHealing:Tier3", "BarrierOnOverHeal:Tier3", "ShockNearby:Tier3", "ExtraLife:Tier3", "Icicle:Tier3",
            "GhostOnKill:Tier3", "FallBoots:Tier3",
            "CritDamage:Tier3:DLC1", "ExtraLifeShrine:Tier3:DLC2:HalcyoniteShrine", "ScrapRed:Tier3::Scrap",
            "Knurl:Boss", "Pearl:Boss", "ShinyPearl:Boss", "BleedOnHitAndExplode:Boss", "FireballsOnHit:Boss",
            "LightningStrikeOnHit:Boss", "ArtifactKey:Boss::WorldUnique|AIBlacklist", "ScrapYellow:Boss::Scrap",
            "LunarDagger:Lunar", "LunarBadLuck:Lunar", "ScrapLunar:Lunar::Scrap",
            "BearVoid:VoidTier1:DLC1", "BleedOnHitVoid:VoidTier1:DLC1", "MushroomVoid:VoidTier1:DLC1",
            "MissileVoid:VoidTier2:DLC1", "ChainLightningVoid:VoidTier2:DLC1", "ElementalRingVoid:VoidTier2:DLC1",
            "EquipmentMagazineVoid:VoidTier2:DLC1", "ExtraLifeVoid:VoidTier3:DLC1", "VoidMegaCrabItem:VoidBoss:DLC1",
            "LevelBonus:NoTier", "UseAmbientLevel:NoTier", "InvadingDoppelganger:NoTier",
        };
        private static ItemDef[] defs;

        /// <summary>
        /// As with equipment, this stub builds items on first use from the fixed list above, with
        /// indices in list order and placeholder strings, whereas the game fills the catalog from
        /// its content packs.
        /// </summary>
        private static ItemDef[] Defs
        {
            get
            {
                if (defs != null) return defs;
                defs = new ItemDef[content.Length];
                for (int i = 0; i < content.Length; i++)
                {
                    var parts = content[i].Split(':');
                    var def = ScriptableObject.CreateInstance<ItemDef>();
                    def.name = parts[0];
                    def.itemIndex = (ItemIndex)i;
                    def.tier = (ItemTier)Enum.Parse(typeof(ItemTier), parts[1]);
                    def.hidden = def.tier == ItemTier.NoTier;
                    def.requiredExpansion = parts.Length > 2 && parts[2] != "" ? ExpansionCatalog.Find(parts[2]) : null;
                    if (parts.Length > 3) def.tags = parts[3].Split('|').Select(t => (ItemTag)Enum.Parse(typeof(ItemTag), t)).ToArray();
                    string upper = def.name.ToUpperInvariant();
                    def.nameToken = "ITEM_" + upper + "_NAME";
                    def.pickupToken = "ITEM_" + upper + "_PICKUP";
                    def.descriptionToken = "ITEM_" + upper + "_DESC";
                    Language.SetString(def.nameToken, Language.Spaced(def.name));
                    Language.SetString(def.pickupToken, "A " + ItemPoolName(def.tier) + " item.");
                    Language.SetString(def.descriptionToken, Language.Spaced(def.name) + ": a " + ItemPoolName(def.tier) + " item.");
                    defs[i] = def;
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        private static string ItemPoolName(ItemTier tier) => tier.ToString().Replace("Tier1", "common").Replace("Tier2", "uncommon").Replace("Tier3", "legendary").ToLowerInvariant();

        public static int itemCount => Defs.Length;

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < Defs.Length ? Defs[(int)index] : null;

        public static ItemIndex FindItemIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }
}

namespace RoR2.Items
{
    // Void items and the ordinary items they corrupt.
    public static partial class ContagiousItemManager
    {
        public partial struct TransformationInfo
        {
            public ItemIndex originalItem;
            public ItemIndex transformedItem;
        }

        private static TransformationInfo[] infos;

        public static IReadOnlyList<TransformationInfo> transformationInfos
        {
            get
            {
                if (infos != null) return infos;
                // These pairs are fixed here, whereas the game derives them from its
                // contagious-item relationship data when the catalogs load.
                var pairs = new[] { "Bear>BearVoid", "BleedOnHit>BleedOnHitVoid", "Mushroom>MushroomVoid", "Missile>MissileVoid",
                    "ChainLightning>ChainLightningVoid", "FireRing>ElementalRingVoid", "IceRing>ElementalRingVoid",
                    "SecondarySkillMagazine>EquipmentMagazineVoid", "ExtraLife>ExtraLifeVoid" };
                infos = pairs.Select(p => p.Split('>')).Select(p => new TransformationInfo
                {
                    originalItem = ItemCatalog.FindItemIndex(p[0]), transformedItem = ItemCatalog.FindItemIndex(p[1])
                }).ToArray();
                return infos;
            }
        }

        public static ItemIndex GetTransformedItemIndex(ItemIndex original)
        {
            foreach (var info in transformationInfos)
                if (info.originalItem == original) return info.transformedItem;
            return ItemIndex.None;
        }
    }
}
