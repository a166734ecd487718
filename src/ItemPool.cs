/*
 * Builds the arena's pool of grantable pickups from the item and equipment catalogs and draws
 * offers from it. The constructor filters catalog entries by the match settings, groups items into
 * weighted per-tier buckets plus one equipment bucket, and flattens them into All.
 * RefreshRestrictions turns the ban strings into limits and marks which pickups they can affect.
 * CanGrant then checks a pickup against those limits and the player's inventory, counting
 * corrupted copies together with their sources. The draft, weighted, scrap and single-pick helpers
 * filter through CanGrant or Available before rolling.
 */
namespace ArenaPvP;
using RoR2;
using RoR2.Items;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class ItemPool {
    internal readonly int[] All;
    readonly List<Bucket> buckets = new List<Bucket>();
    readonly Random random;
    readonly Random scrapRandom;
    readonly EssenceWeights weightedEssences;
    BlacklistSelection itemLimits;
    BlacklistSelection equipmentLimits;
    string itemRules;
    string equipmentRules;
    /// <summary>
    /// Maps each corrupted (transformed) item to the distinct items that turn into it.
    /// </summary>
    readonly Dictionary<ItemIndex, ItemIndex[]> corruptionSources;
    readonly HashSet<int> eligiblePickups;
    /// <summary>
    /// Pickups that a current limit could refuse. Anything outside this set is granted without
    /// inventory checks.
    /// </summary>
    readonly HashSet<int> constrainedPickups = new HashSet<int>();

    internal ItemPool(Run run, MatchSettings settings) {
        // The two generators are seeded from the run seed with different constants, so scrap rolls
        // run on their own sequence and do not shift other draws.
        random = new Random((int)run.seed ^ 0x52_41_49_4E);
        scrapRandom = new Random((int)run.seed ^ 0x53_43_52_50);
        weightedEssences = settings.WeightedEssences;
        corruptionSources = ContagiousItemManager.transformationInfos
            .GroupBy(transformation => transformation.transformedItem)
            .ToDictionary(group => group.Key, group => group.Select(transformation => transformation.originalItem).Distinct().ToArray());
        Dictionary<ItemTier, Bucket> byTier = new Dictionary<ItemTier, Bucket>();
        for (int i = 0; i < ItemCatalog.itemCount; i++) {
            ItemDef def = ItemCatalog.GetItemDef((ItemIndex)i);
            // Hidden and tierless items never enter. Unless restricted items are allowed, items
            // unavailable in this run, scrap and shrine-tagged items are dropped too.
            if (!def || def.hidden || def.tier == ItemTier.NoTier) continue;
            if (!settings.IncludeRestricted && (!run.availableItems.Contains(def.itemIndex) || def.ContainsTag(ItemTag.Scrap) || def.ContainsTag(ItemTag.HalcyoniteShrine))) continue;
            if (def.name == "LevelBonus" || def.name == "UseAmbientLevel") continue;
            if (def.requiredExpansion && !run.IsExpansionEnabled(def.requiredExpansion)) continue;

            bool common = def.tier == ItemTier.Tier1 || def.tier == ItemTier.Tier2 || def.tier == ItemTier.Tier3;
            bool lunar = def.tier == ItemTier.Lunar;
            bool boss = def.tier == ItemTier.Boss;
            bool voidItem = def.tier == ItemTier.VoidTier1 || def.tier == ItemTier.VoidTier2 || def.tier == ItemTier.VoidTier3 || def.tier == ItemTier.VoidBoss;
            if (lunar && !settings.IncludeLunar) continue;
            if (boss && !settings.IncludeBoss) continue;
            if (voidItem && !settings.IncludeVoid) continue;
            // A tier outside the white, green, red, lunar, boss and void sets is kept only when
            // special items are included.
            if (!(common || lunar || boss || voidItem || settings.IncludeSpecial)) continue;

            if (!byTier.TryGetValue(def.tier, out Bucket bucket)) {
                // One bucket per tier. White, green and red take their weights from the settings,
                // and every other tier gets 5.
                bucket = new Bucket { Weight = def.tier == ItemTier.Tier1 ? settings.CommonWeight : def.tier == ItemTier.Tier2 ? settings.GreenWeight : def.tier == ItemTier.Tier3 ? settings.RedWeight : 5 };
                byTier.Add(def.tier, bucket); buckets.Add(bucket);
            }
            PickupIndex pickup = PickupCatalog.FindPickupIndex(def.itemIndex);
            // Items without a pickup index are skipped, which can leave a tier bucket empty. Pick
            // ignores buckets with no eligible pickup.
            if (pickup.value >= 0) bucket.Items.Add(pickup.value);
        }
        if (settings.IncludeEquipment) {
            Bucket equipmentBucket = new Bucket { Weight = 5 };
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++) {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                // Equipment must be droppable, or be an elite aspect when restricted entries are
                // allowed.
                if (!def || !(def.canDrop || settings.IncludeRestricted && def.passiveBuffDef && def.passiveBuffDef.isElite)) continue;
                if (!settings.IncludeRestricted && !run.availableEquipment.Contains(def.equipmentIndex)) continue;
                if (def.requiredExpansion && !run.IsExpansionEnabled(def.requiredExpansion)) continue;
                if (def.isLunar && !settings.IncludeLunar) continue;
                PickupIndex pickup = PickupCatalog.FindPickupIndex(def.equipmentIndex);
                if (pickup.value >= 0) equipmentBucket.Items.Add(pickup.value);
            }
            if (equipmentBucket.Items.Count > 0) buckets.Add(equipmentBucket);
        }
        All = buckets.SelectMany(b => b.Items).Distinct().ToArray();
        eligiblePickups = new HashSet<int>(All);
        // Runs here so itemLimits is never null after construction.
        RefreshRestrictions(settings.BannedItems, settings.BannedEquipment);
        Plugin.Log("RiskOfArena catalog scan: " + ItemCatalog.itemCount + " item definitions, " + EquipmentCatalog.equipmentCount + " equipment definitions; " + All.Length + " catalog-eligible pickups before per-player restrictions. Categories: " +
            string.Join(", ", All.GroupBy(Category).Select(g => g.Key + "=" + g.Count()).ToArray()) + ".");
    }

    internal bool RefreshRestrictions(string items, string equipment) {
        // Rebuilds only when either rule string changes, and returns true when it did.
        if (itemLimits != null && itemRules == items && equipmentRules == equipment) return false;
        itemRules = items; equipmentRules = equipment;
        itemLimits = new BlacklistSelection(items); equipmentLimits = new BlacklistSelection(equipment);
        constrainedPickups.Clear();
        foreach (int p in All) {
            PickupDef def = PickupCatalog.GetPickupDef(new PickupIndex(p));
            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            if (item) {
                ItemDef transformed = ItemCatalog.GetItemDef(ContagiousItemManager.GetTransformedItemIndex(item.itemIndex));
                // An item is constrained when it, or the item it corrupts into, has a limit (Limit
                // of 0 or more). So a limit on a corrupted item also constrains its sources.
                if (itemLimits.Limit(item.name) >= 0 || transformed && itemLimits.Limit(transformed.name) >= 0) constrainedPickups.Add(p);
            } else {
                EquipmentDef equipmentDef = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equipmentDef && equipmentLimits.Limit(equipmentDef.name) >= 0) constrainedPickups.Add(p);
            }
        }
        return true;
    }

    internal int[] DraftByEssence(int count, Inventory inventory) {
        // Returns up to count random pickups from each category present, shuffled by ordering on
        // random keys. With count 2 and three categories, at most six come back.
        return Available(All, inventory).GroupBy(Category)
            .SelectMany(group => group.OrderBy(x => random.Next()).Take(count))
            .ToArray();
    }
    internal int[] Weighted(Inventory inventory) {
        int[] available = Available(All, inventory);
        // Rolls one category among those still available, weighted by the settings, and returns
        // every available pickup in it, or none when no category is chosen.
        var kind = EssenceRollRules.Choose(available.Select(Category).Distinct().ToArray(), weightedEssences, total => random.Next(total));
        return kind.HasValue ? available.Where(p => Category(p) == kind.Value).ToArray() : new int[0];
    }
    internal bool CanOffer(ItemSelection mode, bool canLevel, Inventory inventory, int releasing = -1) {
        // Filters every pickup through CanGrant, with releasing naming a pickup whose copy is
        // about to leave the inventory.
        int[] choices = All.Where(p => CanGrant(p, inventory, releasing)).ToArray();
        // Weighted mode needs leveling or a grantable pickup whose category has positive weight.
        // Random mode cannot fall back to leveling.
        return mode == ItemSelection.Weighted
            ? canLevel || choices.Any(p => weightedEssences.Weight(Category(p)) > 0)
            : choices.Length > 0 || mode != ItemSelection.Random && canLevel;
    }
    internal bool CanScrap(ItemSelection mode, int tier, bool canLevel, Inventory inventory, int releasing = -1) {
        // Tier-preserving modes need a grantable pickup of exactly the scrapped tier. Other modes
        // use the normal offer check.
        return ScrapRewardRules.PreservesTier(mode)
            ? All.Any(p => ExactTier(p) == tier && CanGrant(p, inventory, releasing))
            : CanOffer(mode, canLevel, inventory, releasing);
    }
    internal int[] ScrapChoices(ItemSelection mode, int tier, int draftSize, Inventory inventory) {
        // Uses scrapRandom, so scrap drafts do not disturb the main draft sequence.
        return ScrapRewardRules.Choices(mode, Available(All, inventory), tier, draftSize,
            ExactTier, total => scrapRandom.Next(total));
    }
    internal int[] Available(int[] choices, Inventory inventory) {
        // A missing inventory yields nothing. With no constraints, the input array itself is
        // returned unfiltered.
        if (!inventory) return new int[0];
        // Preserve frequency-weighted buckets when no constrained item/equipment can remove a choice.
        return constrainedPickups.Count == 0 ? choices : choices.Where(p => CanGrant(p, inventory)).ToArray();
    }
    /// <summary>
    /// Checks pool membership first, then the limit on this pickup. When releasing is this same
    /// pickup, each count drops by one, so swapping out a copy is judged as if it were already
    /// gone.
    /// </summary>
    internal bool CanGrant(int pickup, Inventory inventory, int releasing = -1) {
        if (!inventory) return false;
        if (!eligiblePickups.Contains(pickup)) return false;
        if (!constrainedPickups.Contains(pickup)) return true;
        PickupDef def = PickupCatalog.GetPickupDef(new PickupIndex(pickup)); if (def == null) return false;
        ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
        int leaving = pickup == releasing ? 1 : 0;
        if (item) {
            if (!itemLimits.CanGrant(item.name, inventory.GetItemCountTotal(item.itemIndex) - leaving)) return false;
            ItemIndex holder = ContagiousItemManager.GetTransformedItemIndex(item.itemIndex);
            // A corrupted copy counts against the item that currently holds it.
            if (holder == ItemIndex.None || inventory.GetItemCountTotal(holder) == 0) holder = item.itemIndex;
            ItemDef holderDef = ItemCatalog.GetItemDef(holder);
            if (!holderDef || itemLimits.Limit(holderDef.name) < 0) return true;
            // The family count adds the holder's copies to those of every item that corrupts into
            // it. Holding 2 of a void item plus 1 of its single source gives 3 against the void
            // item's limit.
            long familyCount = inventory.GetItemCountTotal(holder);
            if (corruptionSources.TryGetValue(holder, out ItemIndex[] sources)) foreach (ItemIndex original in sources) familyCount += inventory.GetItemCountTotal(original);
            return itemLimits.CanGrant(holderDef.name, familyCount - leaving);
        }
        EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex); if (!equipment) return false;
        // Counts each slot and set holding this equipment, so the same equipment in two sets
        // counts as 2.
        int owned = 0;
        for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++)
            for (uint set = 0; set < inventory.equipmentSetCount; set++) {
                var location = new EquipmentLocation { slot = slot, set = set };
                if (inventory.GetEquipment(ref location).equipmentIndex == equipment.equipmentIndex) owned++;
            }
        return equipmentLimits.CanGrant(equipment.name, owned - leaving);
    }
    /// <summary>
    /// Equipment uses tiers above any item tier: int.MaxValue for normal or unknown equipment and
    /// int.MaxValue - 1 for lunar. Missing or tierless items give -1.
    /// </summary>
    internal static int ExactTier(int pickup) {
        PickupDef def = PickupCatalog.GetPickupDef(new PickupIndex(pickup));
        if (def != null && def.equipmentIndex != EquipmentIndex.None) {
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
            return !equipment || !equipment.isLunar ? int.MaxValue : int.MaxValue - 1;
        }
        ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
        return !item || item.tier == ItemTier.NoTier ? -1 : (int)item.tier;
    }
    internal static string TierName(int tier) {
        if (tier == int.MaxValue) return "Equipment";
        if (tier == int.MaxValue - 1) return "Lunar Equipment";
        switch ((ItemTier)tier) {
        case ItemTier.Tier1: return "White";
        case ItemTier.Tier2: return "Green";
        case ItemTier.Tier3: return "Red";
        case ItemTier.Lunar: return "Lunar";
        case ItemTier.Boss: return "Boss";
        case ItemTier.VoidTier1: return "Void (White)";
        case ItemTier.VoidTier2: return "Void (Green)";
        case ItemTier.VoidTier3: return "Void (Red)";
        case ItemTier.VoidBoss: return "Void (Boss)";
        }
        // Other mods may add tiers beyond the vanilla enum.
        ItemTierDef custom = ItemTierCatalog.GetItemTierDef((ItemTier)tier);
        // Angle brackets are removed from custom tier names. Without a tier definition, the number
        // is shown instead.
        return custom ? custom.name.Replace("<", "").Replace(">", "") : "Custom tier " + tier;
    }
    /// <summary>
    /// Unknown pickups, missing items and tiers outside the listed ones all fall into Expansion.
    /// </summary>
    internal static EssenceKind Category(int pickup) {
        PickupDef def = PickupCatalog.GetPickupDef(new PickupIndex(pickup)); if (def == null) return EssenceKind.Expansion;
        if (def.equipmentIndex != EquipmentIndex.None) return EssenceKind.Equipment;
        ItemDef item = ItemCatalog.GetItemDef(def.itemIndex); if (!item) return EssenceKind.Expansion;
        return item.tier == ItemTier.Tier1 ? EssenceKind.White : item.tier == ItemTier.Tier2 ? EssenceKind.Green : item.tier == ItemTier.Tier3 ? EssenceKind.Red : item.tier == ItemTier.Lunar ? EssenceKind.Lunar : item.tier == ItemTier.VoidTier1 || item.tier == ItemTier.VoidTier2 || item.tier == ItemTier.VoidTier3 || item.tier == ItemTier.VoidBoss ? EssenceKind.Void : item.tier == ItemTier.Boss ? EssenceKind.Boss : EssenceKind.Expansion;
    }
    /// <summary>
    /// Returns -1 when no bucket has an eligible pickup, which includes a missing inventory.
    /// </summary>
    internal int Pick(Inventory inventory, HashSet<int> excluded = null) {
        Func<int, bool> eligible = i => (excluded == null || !excluded.Contains(i)) && CanGrant(i, inventory);
        Bucket[] usable = buckets.Where(b => b.Items.Any(eligible)).ToArray();
        if (usable.Length == 0) return -1;
        int weightTotal = usable.Sum(b => b.Weight);
        // A uniform bucket is drawn first and kept when all weights sum to zero; otherwise the
        // roll below replaces it. With weights 10, 5, 5, a roll of 12 drops to 2 after the first
        // bucket and to -3 after the second, selecting the second.
        Bucket selected = usable[random.Next(usable.Length)];
        if (weightTotal > 0) {
            int roll = random.Next(weightTotal);
            foreach (Bucket b in usable) { roll -= b.Weight; if (roll < 0) { selected = b; break; } }
        }
        int[] choices = selected.Items.Where(eligible).ToArray();
        // The pickup within the chosen bucket is uniform among its eligible entries.
        return choices[random.Next(choices.Length)];
    }

    sealed class Bucket {
        internal int Weight;
        internal readonly List<int> Items = new List<int>();
    }
}
