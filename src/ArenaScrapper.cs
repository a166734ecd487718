/*
 * Runs an arena-specific scrapper. A per-scene component keeps a shared set of live scrappers and
 * gives each one a highlight and a position marker. It removes the scrappers when the match rules
 * turn scrapping off, and on the server it places one through the director when none exists. While
 * the plugin is active, a Harmony prefix sends scrapping through Recycle, which turns items or
 * equipment into arena scrap rewards and puts back anything that was not credited. A postfix adds
 * equipment choices to the scrapper's picker, and the last two classes draw an options-menu
 * heading that navigation passes over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using static RoR2.Chat;

namespace ArenaPvP
{
    internal sealed class ArenaScrapper : MonoBehaviour
    {
        /// <summary>
        /// Shared across instances: Awake starts the load and OnDestroy releases it. SpawnCard
        /// returns a result only after a successful load, so callers see null while the card is
        /// loading or after it has failed.
        /// </summary>
        private static AsyncOperationHandle<InteractableSpawnCard> card;
        /// <summary>
        /// Static, so Track can add to it from anywhere. Update prunes destroyed or inactive
        /// entries before each use, and OnDestroy empties it so nothing carries into a later
        /// instance.
        /// </summary>
        private static readonly HashSet<ScrapperController> known = new HashSet<ScrapperController>();
        /// <summary>
        /// Limits the body of Update to once per second of unscaled time, so a paused or slowed
        /// clock does not stop the checks.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Keeps warnings to one per scene. It is reset whenever SceneInfo.instance changes.
        /// </summary>
        private bool warned;
        private SceneInfo previousScene;

        /// <summary>
        /// Ignores null or inactive scrappers. Adding the same scrapper twice is harmless, because
        /// the set skips duplicates and Decorate adds its visual only once.
        /// </summary>
        internal static void Track(ScrapperController scrapper)
        {
            if (!Plugin.Active || scrapper == null || !scrapper.gameObject.activeInHierarchy) return;
            known.Add(scrapper);
            Decorate(scrapper);
        }

        /// <summary>
        /// True only for the length of the placement attempt in Update; the finally block there
        /// clears it even when the spawn throws.
        /// </summary>
        internal static bool Spawning { get; private set; }
        internal static InteractableSpawnCard SpawnCard
            => card.IsValid() && card.IsDone && card.Status == AsyncOperationStatus.Succeeded ? card.Result : null;

        /// <summary>
        /// The server reads the live match rules and returns false when there is no match or no
        /// rules. A client reads the UI's match view and treats a missing view as enabled, so
        /// visuals stay on until a view says otherwise.
        /// </summary>
        internal static bool IsEnabled
        {
            get
            {
                if (!Plugin.Active) return false;
                if (NetworkServer.active)
                    return ArenaMatch.Instance && ArenaMatch.Instance.Rules != null && ArenaMatch.Instance.Rules.EnableScrapper;
                var view = ArenaUI.Instance ? ArenaUI.Instance.CurrentMatch : null;
                return view == null || view.ScrapperEnabled;
            }
        }

        private void Awake()
            => card = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Scrapper/iscScrapper.asset");

        private void OnDestroy()
        {
            // Spawning and the set are static, so they are reset here rather than left for the
            // next instance.
            if (card.IsValid()) Addressables.Release(card);
            Spawning = false;
            known.Clear();
        }

        private void Update()
        {
            if (!Plugin.Active || !SceneInfo.instance || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            // A new SceneInfo instance means a new stage, so the once-per-scene warning is allowed
            // again.
            if (previousScene != SceneInfo.instance)
            {
                previousScene = SceneInfo.instance;
                warned = false;
            }
            // Prunes first so the snapshot only holds live, active scrappers. The disable,
            // decorate and count steps below all work from this snapshot.
            known.RemoveWhere(s => !s || !s.gameObject.activeInHierarchy);
            var existing = known.ToArray();

            // When scrapping is off, the server removes every scrapper. Networked ones go through
            // NetworkServer.Destroy so clients drop them too, and anything without a valid net id
            // is destroyed locally. Clients skip this and rely on their visuals switching off.
            if (!IsEnabled)
            {
                if (NetworkServer.active)
                    foreach (var scrapper in existing)
                    {
                        var id = scrapper.GetComponent<NetworkIdentity>();
                        if (id && id.netId != NetworkInstanceId.Invalid) NetworkServer.Destroy(scrapper.gameObject);
                        else Destroy(scrapper.gameObject);
                    }
                return;
            }
            foreach (var scrapper in existing) Decorate(scrapper);

            // Only the server places a scrapper. It does so only when none is alive, and only
            // after the map's initial sweep has finished.
            if (!NetworkServer.active || existing.Length != 0 || !ArenaMap.InitialSweepComplete) return;
            // If the card is still loading, this returns quietly and tries again next second. If
            // loading has finished without a result, it warns once for the scene.
            if (!SpawnCard)
            {
                if (card.IsDone && !warned) { warned = true; Plugin.Warn("Arena reward scrapper asset failed to load."); }
                return;
            }

            try
            {
                // The origin falls back in order: the first spawn point, then the foot position of
                // the first body owned by a player, then the world origin.
                var spawn = SpawnPoint.readOnlyInstancesList.FirstOrDefault(p => p);
                var anchor = CharacterBody.readOnlyInstancesList.FirstOrDefault(
                    b => b && b.master && b.master.playerCharacterMasterController);
                var origin = spawn ? spawn.transform.position : anchor ? anchor.footPosition : Vector3.zero;
                Spawning = true;
                // The first attempt asks the director for a spot between 8 and 45 units from the
                // origin.
                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = origin, minDistance = 8f, maxDistance = 45f,
                };
                var request = new DirectorSpawnRequest(SpawnCard, placement, Run.instance.stageRng);
                GameObject spawned = null;
                // Director placement needs the scene's ground nodes. If the approximate placement
                // finds nothing, the rule's mode is switched to Random and the same request is
                // tried again.
                if (DirectorCore.instance && SceneInfo.instance.groundNodes)
                {
                    spawned = DirectorCore.instance.TrySpawnObject(request);
                    if (!spawned)
                    {
                        placement.placementMode = DirectorPlacementRule.PlacementMode.Random;
                        spawned = DirectorCore.instance.TrySpawnObject(request);
                    }
                }
                if (!spawned)
                {
                    // Last resort without the director: cast a ray from 6 units right of and 15
                    // units above the origin, straight down for up to 60 units against world
                    // geometry, ignoring triggers. A hit is accepted only if the normal's y
                    // exceeds 0.5, which means the surface slopes less than 60 degrees.
                    var probe = origin + Vector3.right * 6f + Vector3.up * 15f;
                    if (Physics.Raycast(probe, Vector3.down, out var hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && hit.normal.y > 0.5f)
                        spawned = SpawnCard.DoSpawn(hit.point, Quaternion.identity, request).spawnedInstance;
                }
                // Tracking the new scrapper at once makes the next tick's snapshot non-empty, so
                // no second one is placed. If nothing spawned, the next second retries, with one
                // warning per scene.
                if (spawned)
                {
                    Track(spawned.GetComponent<ScrapperController>());
                    Plugin.Log("Arena reward scrapper placed on " + SceneInfo.instance.sceneDef.cachedName + ".");
                }
                else if (!warned)
                {
                    warned = true; Plugin.Warn("No free reward-scrapper position found yet; retrying placement.");
                }
            }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Warn("Arena reward scrapper placement will retry: " + e); } }
            finally { Spawning = false; }
        }

        /// <summary>
        /// Safe to call every tick, because it adds the visual only when the scrapper lacks one.
        /// </summary>
        private static void Decorate(ScrapperController scrapper)
        {
            if (scrapper && !scrapper.GetComponent<ArenaScrapperVisual>()) scrapper.gameObject.AddComponent<ArenaScrapperVisual>();
        }

        /// <summary>
        /// Runs only on the server, and never for temporary or rental pickups. The interacting
        /// body's master must map to an arena player whose body is alive. Equipment goes to
        /// RecycleEquipment. Items must have a tier, must not be hidden, and must not be either of
        /// the two level-bonus items.
        /// </summary>
        internal static void Recycle(ScrapperController scrapper, Interactor interactor, UniquePickup pickup)
        {
            var match = ArenaMatch.Instance;
            if (!NetworkServer.active || !IsEnabled || !match || !interactor || pickup.isTempItem || pickup.isRental) return;
            var body = interactor.GetComponent<CharacterBody>();
            var player = body && body.master ? match.Find(body.master) : null;
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (player == null || !body.healthComponent || !body.healthComponent.alive || def == null) return;
            if (def.equipmentIndex != EquipmentIndex.None) { RecycleEquipment(scrapper, player, body.inventory, def.equipmentIndex, pickup.pickupIndex.value); return; }
            var item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
            if (player == null || !body.healthComponent.alive || !item || item.hidden
                || item.tier == ItemTier.NoTier || item == RoR2Content.Items.LevelBonus || item == RoR2Content.Items.UseAmbientLevel) return;
            var inventory = body.inventory;
            if (!inventory || inventory.inventoryDisabled || inventory.IsItemDisabled(item.itemIndex)) return;

            // The most the scrapper may take is its own per-use limit, with a floor of 1, further
            // capped by what the match will accept for this tier. Zero means no reward can be
            // queued, so a blocked message naming the player goes to everyone and nothing is
            // removed.
            var batch = match.ScrapCapacity(player, (int)item.tier, Math.Max(1, scrapper.maxItemsToScrapAtATime), pickup.pickupIndex.value);
            if (batch == 0)
            {
                var message = new SimpleChatMessage { baseToken = "ARENA_PVP_SCRAPPER_BLOCKED", paramTokens = new[] { ArenaMatch.SafeName(player.Name) } };
                SendBroadcastChat(message);
                return;
            }
            // Removes between 1 and batch copies of the item and creates nothing in return.
            // Temporary and rental stacks are excluded, so only permanent copies are consumed.
            var transformation = new Inventory.ItemTransformation
            {
                allowWhenDisabled = false, forbidPermanentItems = false, forbidTempItems = true, forbidRentItems = true,
                minToTransform = 1, maxToTransform = batch,
                originalItemIndex = item.itemIndex, newItemIndex = ItemIndex.None,
                transformationType = ItemTransformationTypeIndex.Invalid,
            };
            body.RecalculateStats();
            if (!transformation.TryTransform(inventory, out var result)) return;
            // Recalculated again so the body's stats reflect the items just removed.
            if (body) body.RecalculateStats();

            // credited counts rewards the match actually accepted, and the loop stops at the first
            // refusal. The finally block returns the uncredited copies as permanent items even if
            // GiveScrapReward throws. For example, with 3 removed and 2 credited, 1 item is given
            // back.
            var credited = 0;
            try
            {
                for (; credited < result.totalTransformed && match.GiveScrapReward(player, (int)item.tier); credited++) { }
            }
            finally
            {
                var stranded = result.totalTransformed - credited;
                if (stranded > 0) inventory.GiveItemPermanent(item.itemIndex, stranded);
                scrapper.pickupPrintQueue.Clear();
            }
            // Effects and the onItemScrapped event fire once per credited item, not once per
            // removed item.
            for (var i = 0; i < credited; i++)
            {
                ScrapperController.CreateItemTakenOrb(body.corePosition, scrapper.gameObject, item.itemIndex);
                ScrapperController.onItemScrapped?.Invoke(item.tier, interactor);
            }
            // The scrap animation state runs only when at least one reward went through. Snapshots
            // are sent afterward so clients see the changed inventory and rewards.
            if (credited > 0 && scrapper.esm) scrapper.esm.SetNextState(EntityStateCatalog.InstantiateState(ref scrapper.entityStateOnScrap));
            ArenaNetwork.SendSnapshots();
        }

        /// <summary>
        /// Scraps exactly one equipment. Its tier comes from the pickup value through
        /// ItemPool.ExactTier, not from an item tier. The slot is cleared and checked empty before
        /// the reward is requested. If the slot was cleared but the reward was refused or threw,
        /// the old equipment is written back.
        /// </summary>
        private static void RecycleEquipment(ScrapperController scrapper, ArenaPlayer player, Inventory inventory, EquipmentIndex equipment, int pickup)
        {
            var match = ArenaMatch.Instance;
            if (!inventory || inventory.inventoryDisabled || inventory.GetEquipmentDisabled()
                || !ArenaEquipment.TryFind(inventory, equipment, out var location)) return;
            var tier = ItemPool.ExactTier(pickup);
            if (match.ScrapCapacity(player, tier, 1, pickup) == 0)
            {
                var message = new SimpleChatMessage { baseToken = "ARENA_PVP_SCRAPPER_BLOCKED", paramTokens = new[] { ArenaMatch.SafeName(player.Name) } };
                SendBroadcastChat(message);
                return;
            }
            var old = inventory.GetEquipment(ref location);
            var none = EquipmentState.empty;
            var cleared = false; var credited = false;
            try
            {
                inventory.SetEquipment(ref none, ref location);
                cleared = inventory.GetEquipment(ref location).equipmentIndex == EquipmentIndex.None;
                if (!cleared) return;
                credited = match.GiveScrapReward(player, tier);
            }
            finally
            {
                if (cleared && !credited) inventory.SetEquipment(ref old, ref location);
                scrapper.pickupPrintQueue.Clear();
            }
            if (!credited) return;
            if (scrapper.esm) scrapper.esm.SetNextState(EntityStateCatalog.InstantiateState(ref scrapper.entityStateOnScrap));
            ArenaNetwork.SendSnapshots();
        }
    }

    /// <summary>
    /// Adds one picker option for each distinct equipment the player holds across all slots, so two
    /// slots holding the same equipment give one option. An option is marked unavailable when the
    /// match would not accept a single scrap of its tier. Equipment without a pickup index is
    /// skipped.
    /// </summary>
    [HarmonyPatch(typeof(PickupPickerController), "GetGeneratedOptionsFromInteractor")]
    internal static class ArenaScrapperEquipmentOptions
    {
        private static void Postfix(PickupPickerController __instance, Interactor activator, ref List<PickupPickerController.Option> __result)
        {
            if (!Plugin.Active || !NetworkServer.active || !ArenaScrapper.IsEnabled || !activator
                || !__instance.GetComponentInParent<ScrapperController>() || __result == null) return;
            var body = activator.GetComponent<CharacterBody>();
            var match = ArenaMatch.Instance;
            var player = body && body.master && match ? match.Find(body.master) : null;
            if (player == null || !body.inventory || body.inventory.inventoryDisabled || body.inventory.GetEquipmentDisabled()) return;
            // Called before the slots are enumerated, so the locations list matches the master's
            // current equipment capacity.
            ArenaEquipment.EnsureCapacity(body.master);
            var seen = new HashSet<EquipmentIndex>();
            foreach (var location in ArenaEquipment.Locations(body.inventory))
            {
                var mutable = location;
                var equipment = body.inventory.GetEquipment(ref mutable).equipmentIndex;
                if (equipment == EquipmentIndex.None || !seen.Add(equipment)) continue;
                var pickup = PickupCatalog.FindPickupIndex(equipment);
                if (pickup == PickupIndex.none) continue;
                __result.Add(new PickupPickerController.Option
                {
                    pickup = new UniquePickup(pickup),
                    available = match.ScrapCapacity(player, ItemPool.ExactTier(pickup.value), 1, pickup.value) > 0,
                });
            }
        }
    }

    /// <summary>
    /// Turns a scrapper into the arena version on the object it is attached to. It relabels the
    /// scrapper, limits its picker, highlights it, and shows a position marker. LateUpdate keeps
    /// the highlight and marker in step with IsEnabled every frame.
    /// </summary>
    internal sealed class ArenaScrapperVisual : MonoBehaviour
    {
        private Highlight highlight;
        private GameObject marker;
        private AsyncOperationHandle<GameObject> markerPrefab;
        private bool markerCreated;

        private void Awake()
        {
            void Markup()
            {
                var nameProvider = GetComponent<GenericDisplayNameProvider>();
                if (nameProvider) nameProvider.displayToken = "ARENA_PVP_SCRAPPER_NAME";
                var picker = GetComponent<PickupPickerController>();
                if (picker)
                {
                    picker.contextString = "ARENA_PVP_SCRAPPER_CONTEXT";
                    // Temporary and rental items are hidden from the picker, matching Recycle's
                    // refusal of them.
                    picker.canUseTemporaryItems = picker.canUseRentalItems = false;
                    picker.shouldProximityHighlight = false;
                    // Allows every tier that has at least one visible item, without repeats. The
                    // set is computed from the item catalog when the component wakes.
                    picker.forceAllowedTiers = Enumerable.Range(0, ItemCatalog.itemCount)
                        .Select(i => ItemCatalog.GetItemDef((ItemIndex)i))
                        .Where(i => i && !i.hidden && i.tier != ItemTier.NoTier)
                        .Select(i => ItemTierCatalog.GetItemTierDef(i.tier))
                        .Where(t => t).Distinct().ToArray();
                }
                // Particle renderers are left out, so only the scrapper's meshes are outlined, in
                // a custom green.
                highlight = gameObject.AddComponent<Highlight>();
                highlight.highlightColor = Highlight.HighlightColor.custom;
                highlight.CustomColor = new Color(0.65f, 1f, 0.25f);
                var renderers = GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer)).ToList();
                highlight.SetTargetRendererList(renderers);
                highlight.isOn = true;
            }
            Markup();
            // The marker prefab loads asynchronously, and LateUpdate instantiates it once loading
            // is done.
            markerPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/PoiPositionIndicator.prefab");
        }

        private void LateUpdate()
        {
            var enabled = ArenaScrapper.IsEnabled;
            if (highlight) highlight.isOn = enabled;
            if (marker && marker.activeSelf != enabled) marker.SetActive(enabled);
            if (!enabled) return;
            // markerCreated is set even when the load fails, so a failed load is never retried.
            // The marker is parented to the scrapper and aimed at it.
            if (!markerCreated && markerPrefab.IsDone)
            {
                markerCreated = true;
                if (markerPrefab.Status != AsyncOperationStatus.Succeeded) return;
                marker = Instantiate(markerPrefab.Result, transform);
                var indicator = marker.GetComponent<PositionIndicator>();
                if (indicator) { indicator.targetTransform = transform; indicator.ReCalcHeadOffset(transform); }
            }
        }

        private void OnDestroy()
        {
            if (marker) Destroy(marker);
            if (highlight) Destroy(highlight);
            // Releases this component's own load handle; each visual holds a separate one.
            if (markerPrefab.IsValid()) Addressables.Release(markerPrefab);
        }
    }

    [HarmonyPatch(typeof(ScrapperController), "BeginScrapping", typeof(UniquePickup))]
    internal static class ArenaScrapRewards
    {
        /// <summary>
        /// While the plugin is active, this returns false, so the original scrapping never runs on
        /// the server or on clients. Only the server calls Recycle. Harmony fills ___interactor
        /// from the controller's private field.
        /// </summary>
        private static bool Prefix(ScrapperController __instance, UniquePickup pickupToTake, Interactor ___interactor)
        {
            if (!Plugin.Active) return true;
            if (NetworkServer.active) ArenaScrapper.Recycle(__instance, ___interactor, pickupToTake);
            return false;
        }
    }

    /// <summary>
    /// A button option whose button is replaced by a plain title bar. It has an empty description
    /// and a do-nothing action.
    /// </summary>
    internal sealed class ArenaSettingsHeading : RiskOfOptions.Options.GenericButtonOption
    {
        private readonly string title;
        internal ArenaSettingsHeading(string category, string title)
            : base(title, category, "", "", () => { })
        { this.title = title; }
        public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
        {
            var bar = new GameObject(title, typeof(RectTransform), typeof(LayoutElement), typeof(UnityEngine.UI.Image));
            bar.transform.SetParent(parent, false);
            var layout = bar.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = 42f; layout.flexibleHeight = 0f;
            bar.GetComponent<UnityEngine.UI.Image>().color = new Color(0.10f, 0.21f, 0.26f, 0.45f);
            // Raycast targets are off on the bar and the label, so the heading never takes clicks.
            bar.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
            var text = new GameObject("Section title", typeof(RectTransform), typeof(HGTextMeshProUGUI));
            text.transform.SetParent(bar.transform, false);
            var label = text.GetComponent<HGTextMeshProUGUI>();
            label.text = title; label.fontSize = 21; label.fontStyle = TMPro.FontStyles.Bold;
            label.color = new Color(0.75f, 0.95f, 0.85f);
            label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            label.raycastTarget = false;
            ArenaStyle.Fill(label.rectTransform, 12f, 3f, 8f, 3f);
            // The setting component is given the option's name token and identifier, like the
            // options it sits among.
            var setting = bar.AddComponent<ArenaHeadingSetting>();
            setting.nameToken = GetNameToken(); setting.settingToken = Identifier;
            return bar;
        }
    }

    /// <summary>
    /// A do-nothing setting: it never reports a change and has nothing to revert, enable or
    /// disable.
    /// </summary>
    internal sealed class ArenaHeadingSetting : RiskOfOptions.Components.Options.ModSetting
    {
        public override bool HasChanged() => false;
        public override void Revert() { }
        public override void CheckIfDisabled() { }
        protected override void Disable() { }
        protected override void Enable() { }
        protected override void Start()
        {
            base.Start();
            // A heading contributes no cell, but keyboard/gamepad movement must pass through it.
            UnityEngine.UI.Selectable above = null, below = null;
            var parent = transform.parent;
            // Searches outward past siblings with no Selectable until one is found on each side.
            // The two are then linked to each other in both directions; if either side has none,
            // navigation is left unchanged.
            for (var i = transform.GetSiblingIndex() - 1; i >= 0 && !above; i--)
                above = parent.GetChild(i).GetComponentInChildren<UnityEngine.UI.Selectable>();
            for (var i = transform.GetSiblingIndex() + 1; i < parent.childCount && !below; i++)
                below = parent.GetChild(i).GetComponentInChildren<UnityEngine.UI.Selectable>();
            if (above && below)
            {
                var upward = above.navigation; upward.selectOnDown = below; above.navigation = upward;
                var downward = below.navigation; downward.selectOnUp = above; below.navigation = downward;
            }
        }
    }
}
