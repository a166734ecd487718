// Stand-in for the game's (RoR2) pickup picker (option list of an interactable) and the scrapper.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // An interactable that offers the activator a choice of pickups.
    public partial class PickupPickerController : NetworkBehaviour, IInteractable
    {
        public partial struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public GameObject panelPrefab;
        public string contextString = "";
        public bool canUseTemporaryItems = true, canUseRentalItems = true, shouldProximityHighlight = true;
        public ItemTierDef[] forceAllowedTiers = new ItemTierDef[0];
        public Option[] options = new Option[0];
        public Interactor currentInteractor;
        public GameObject panelInstance;
        public event Action<UniquePickup> onUniquePickupSelected;

        public Interactability GetInteractability(Interactor activator) => enabled ? Interactability.Available : Interactability.Disabled;

        // Server: the activator's choices; the scrapper learns who is using it.
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !activator) return;
            currentInteractor = activator;
            options = GetGeneratedOptionsFromInteractor(activator).ToArray();
            var scrapper = GetComponent<ScrapperController>();
            if (scrapper) scrapper.AssignPotentialInteractor(activator);
            var body = activator.GetComponent<CharacterBody>();
            var controller = body && body.master ? body.master.playerCharacterMasterController : null;
            if (panelPrefab && controller && controller.networkUser && controller.networkUser.localUser != null) OpenPanel();
        }

        // The local player's choice panel for the current options.
        private void OpenPanel()
        {
            if (panelInstance) Destroy(panelInstance);
            panelInstance = Instantiate(panelPrefab);
            var panel = panelInstance.GetComponent<RoR2.UI.PickupPickerPanel>();
            panel.pickerController = this;
            panel.SetPickupOptions(options);
        }

        // One option per held item of an allowed tier (the forced tiers, else every scrappable tier).
        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator)
        {
            var result = new List<Option>();
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var inventory = body ? body.inventory : null;
            if (!inventory) return result;
            foreach (var index in inventory.itemAcquisitionOrder.ToArray())
            {
                var item = ItemCatalog.GetItemDef(index);
                var tier = item ? ItemTierCatalog.GetItemTierDef(item.tier) : null;
                if (!item || item.hidden || !tier || (forceAllowedTiers.Length > 0 ? !forceAllowedTiers.Contains(tier) : !tier.canScrap)) continue;
                int count = canUseTemporaryItems ? inventory.GetItemCountTotal(index) : inventory.GetItemCountPermanent(index);
                if (count > 0) result.Add(new Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(index)), available = true });
            }
            return result;
        }

        // The activator picks option number index.
        public void SubmitChoice(int index)
        {
            if (index < 0 || index >= options.Length || !options[index].available) return;
            if (panelInstance) Destroy(panelInstance);
            onUniquePickupSelected?.Invoke(options[index].pickup);
            var scrapper = GetComponent<ScrapperController>();
            if (scrapper) scrapper.BeginScrapping(options[index].pickup);
        }
    }

    // Turns held items into scrap of the same tier, printed one at a time.
    public partial class ScrapperController : NetworkBehaviour
    {
        public static Action<ItemTier, Interactor> onItemScrapped;
        public int maxItemsToScrapAtATime = 10;
        public readonly List<PickupIndex> pickupPrintQueue = new List<PickupIndex>();
        public EntityStateMachine esm;
        public SerializableEntityStateType entityStateOnScrap;
        private Interactor interactor;
        private float nextPrint;

        private void Awake() => esm = GetComponent<EntityStateMachine>();

        public void AssignPotentialInteractor(Interactor potentialInteractor) => interactor = potentialInteractor;

        // Server: takes up to maxItemsToScrapAtATime copies of the item and queues that many scrap.
        public void BeginScrapping(UniquePickup pickupToTake)
        {
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            var def = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex);
            var item = def != null ? ItemCatalog.GetItemDef(def.itemIndex) : null;
            if (!NetworkServer.active || !body || !body.inventory || !item) return;
            int count = Math.Min(maxItemsToScrapAtATime, body.inventory.GetItemCountPermanent(item.itemIndex));
            var scrap = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(ScrapName(item.tier)));
            if (count <= 0 || scrap == PickupIndex.none) return;
            body.inventory.RemoveItemPermanent(item.itemIndex, count);
            for (int i = 0; i < count; i++)
            {
                pickupPrintQueue.Add(scrap);
                CreateItemTakenOrb(body.corePosition, gameObject, item.itemIndex);
                onItemScrapped?.Invoke(item.tier, interactor);
            }
            nextPrint = Time.time + 0.5f;
        }

        /// <summary>
        /// This stub finds scrap by a fixed item name for each tier, and any other tier gives an
        /// empty name, so BeginScrapping stops; the game instead looks up a tier's scrap in its
        /// pickup catalog.
        /// </summary>
        private static string ScrapName(ItemTier tier) =>
            tier == ItemTier.Tier1 ? "ScrapWhite" : tier == ItemTier.Tier2 ? "ScrapGreen" : tier == ItemTier.Tier3 ? "ScrapRed" : tier == ItemTier.Boss ? "ScrapYellow" : "";

        // The orb that carries an item into the scrapper (a visual effect: nothing visible here).
        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }

        private void FixedUpdate()
        {
            // In this stub, printing runs on a timer in FixedUpdate, and esm and
            // entityStateOnScrap are never used, whereas the game drives scrapping and printing
            // through the scrapper's entity states.
            if (!NetworkServer.active || pickupPrintQueue.Count == 0 || Time.time < nextPrint) return;
            nextPrint = Time.time + 0.25f;
            var pickup = pickupPrintQueue[0];
            pickupPrintQueue.RemoveAt(0);
            PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), transform.position + Vector3.up, transform.forward * 5f);
        }
    }
}
