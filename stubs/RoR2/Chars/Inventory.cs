// Stand-in for the game's (RoR2) inventory (item stacks, equipment slots and sets, item transformations, bead stats) and the body's equipment slot.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }

    public partial struct EquipmentState
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, 0f, 0);
        public EquipmentIndex equipmentIndex;
        public float chargeFinishTime;
        public byte charges;

        public EquipmentState(EquipmentIndex equipmentIndex, float chargeFinishTime, byte charges)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
        }
    }

    public enum ItemTransformationTypeIndex
    {
        Invalid = -1,
        Scrap,
        Corruption
    }

    public partial class Inventory : NetworkBehaviour
    {
        public event Action onInventoryChanged;
        public bool inventoryDisabled;
        public bool equipmentDisabled;
        // Prayer Beads: stats stored for the body while the beads were held.
        public float beadAppliedHealth, beadAppliedShield, beadAppliedRegen, beadAppliedDamage;
        public ulong beadExperience;
        public byte activeEquipmentSlot;
        private List<ItemIndex> order;
        private Dictionary<ItemIndex, int> permanent, temporary;
        private List<EquipmentState[]> slots;

        public List<ItemIndex> itemAcquisitionOrder => order ??= new List<ItemIndex>();
        public uint equipmentSlotCount => (uint)Slots.Count;
        public uint equipmentSetCount => 1u;
        public uint accessibleEquipmentSetCount => 1u;
        public EquipmentLocation activeEquipmentLocation => new EquipmentLocation { slot = activeEquipmentSlot, set = 0 };
        public EquipmentIndex currentEquipmentIndex => GetEquipment(activeEquipmentLocation).equipmentIndex;
        private List<EquipmentState[]> Slots => slots ??= new List<EquipmentState[]> { new[] { EquipmentState.empty } };
        private Dictionary<ItemIndex, int> Permanent => permanent ??= new Dictionary<ItemIndex, int>();
        private Dictionary<ItemIndex, int> Temporary => temporary ??= new Dictionary<ItemIndex, int>();

        private void Changed()
        {
            onInventoryChanged?.Invoke();
        }

        private static int Count(Dictionary<ItemIndex, int> store, ItemIndex itemIndex)
        {
            return store.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        private void Add(Dictionary<ItemIndex, int> store, ItemIndex itemIndex, int count)
        {
            if (itemIndex == ItemIndex.None || count == 0) return;
            int next = Math.Max(0, Count(store, itemIndex) + count);
            if (next == 0) store.Remove(itemIndex); else store[itemIndex] = next;
            bool held = GetItemCountTotal(itemIndex) > 0;
            if (held && !itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            if (!held) itemAcquisitionOrder.Remove(itemIndex);
            Changed();
        }

        /// <summary>
        /// No server check here, so items can be given or removed on a client too; in the game
        /// these inventory calls take effect only on the server.
        /// </summary>
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) { if (count > 0) Add(Permanent, itemIndex, count); }
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) GiveItemPermanent(itemDef.itemIndex, count); }
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) { if (count > 0) Add(Permanent, itemIndex, -count); }
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count); }
        public void RemoveItemTemp(ItemIndex itemIndex, int count = 1) { if (count > 0) Add(Temporary, itemIndex, -count); }
        public void GiveItem(ItemIndex itemIndex, int count = 1) { GiveItemPermanent(itemIndex, count); }

        public int GetItemCountPermanent(ItemIndex itemIndex) { return Count(Permanent, itemIndex); }
        public int GetItemCountPermanent(ItemDef itemDef) { return itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0; }
        public int GetItemCountTemp(ItemIndex itemIndex) { return Count(Temporary, itemIndex); }
        public int GetItemCountTotal(ItemIndex itemIndex) { return Count(Permanent, itemIndex) + Count(Temporary, itemIndex); }
        // Disabled items hold their stacks but have no effect.
        public int GetItemCountEffective(ItemIndex itemIndex) { return IsItemDisabled(itemIndex) ? 0 : GetItemCountTotal(itemIndex); }
        public int GetItemCountEffective(ItemDef itemDef) { return itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0; }
        public bool IsItemDisabled(ItemIndex itemIndex) { return inventoryDisabled; }
        public bool GetEquipmentDisabled() { return inventoryDisabled || equipmentDisabled; }

        public EquipmentState GetEquipment(EquipmentLocation location)
        {
            return location.slot < Slots.Count && location.set < Slots[(int)location.slot].Length
                ? Slots[(int)location.slot][location.set] : EquipmentState.empty;
        }

        public EquipmentState GetEquipment(ref EquipmentLocation location) { return GetEquipment(location); }

        // Writing past the last slot adds slots up to it.
        public void SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location)
        {
            if (location.set >= equipmentSetCount) return;
            while (Slots.Count <= location.slot) Slots.Add(new[] { EquipmentState.empty });
            Slots[(int)location.slot][location.set] = equipmentState;
            Changed();
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            var state = new EquipmentState(equipmentIndex, 0f, 1);
            SetEquipment(ref state, ref location);
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            var location = activeEquipmentLocation;
            SetEquipmentIndex(equipmentIndex, ref location);
        }

        public void SetActiveEquipmentSlot(byte slot)
        {
            activeEquipmentSlot = slot;
            Changed();
        }

        public partial struct EquipmentLocationQueryArgs
        {
            public bool searchAllSlots;
            public bool allowEmpty;
            public bool allowOccupied;
            public bool allowInaccessible;
        }

        // The active slot first, then (with searchAllSlots) every slot and set in slot-major order.
        public bool TryFindBestEquipmentLocation(ref EquipmentLocationQueryArgs args, out EquipmentLocation location)
        {
            var candidates = new List<EquipmentLocation> { activeEquipmentLocation };
            if (args.searchAllSlots)
                for (uint slot = 0; slot < equipmentSlotCount; slot++)
                    for (uint set = 0; set < equipmentSetCount; set++)
                        candidates.Add(new EquipmentLocation { slot = slot, set = set });
            foreach (var candidate in candidates)
            {
                if (!args.allowInaccessible && candidate.set >= accessibleEquipmentSetCount) continue;
                bool empty = GetEquipment(candidate).equipmentIndex == EquipmentIndex.None;
                if (empty ? args.allowEmpty : args.allowOccupied) { location = candidate; return true; }
            }
            location = default;
            return false;
        }

        public partial struct ItemTransformation
        {
            public bool allowWhenDisabled, forbidPermanentItems, forbidTempItems, forbidRentItems;
            public int minToTransform, maxToTransform;
            public ItemIndex originalItemIndex, newItemIndex;
            public ItemTransformationTypeIndex transformationType;

            public partial struct TryTransformResult
            {
                public int totalTransformed;
            }

            // Takes up to maxToTransform stacks of the original (permanent first) and gives as many of the new item.
            public bool TryTransform(Inventory inventory, out TryTransformResult result)
            {
                result = default;
                if (!inventory || inventory.inventoryDisabled && !allowWhenDisabled || originalItemIndex == ItemIndex.None) return false;
                int fromPermanent = forbidPermanentItems ? 0 : inventory.GetItemCountPermanent(originalItemIndex);
                int fromTemp = forbidTempItems ? 0 : inventory.GetItemCountTemp(originalItemIndex);
                int total = Math.Min(fromPermanent + fromTemp, maxToTransform);
                if (total <= 0 || total < minToTransform) return false;
                int permanentTaken = Math.Min(fromPermanent, total);
                inventory.RemoveItemPermanent(originalItemIndex, permanentTaken);
                inventory.RemoveItemTemp(originalItemIndex, total - permanentTaken);
                if (newItemIndex != ItemIndex.None) inventory.GiveItemPermanent(newItemIndex, total);
                result.totalTransformed = total;
                return true;
            }
        }
    }

    public partial class EquipmentSlot : NetworkBehaviour
    {
        public float cooldownTimer;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;

        private void FixedUpdate()
        {
            if (cooldownTimer > 0f) cooldownTimer -= Time.fixedDeltaTime;
            InputBankTest bank = characterBody ? characterBody.inputBank : null;
            if (bank && bank.activateEquipment.justPressed) ExecuteIfReady();
        }

        // Using held equipment starts a 30 s cooldown; the effect itself is not shown.
        public bool ExecuteIfReady()
        {
            if (!NetworkServer.active || cooldownTimer > 0f || equipmentIndex == EquipmentIndex.None) return false;
            if (inventory.GetEquipmentDisabled()) return false;
            // The cooldown is a fixed 30 s and no charge is spent in this stub, whereas the game
            // takes the cooldown from the equipment's definition and spends one of the slot's
            // charges per use.
            cooldownTimer = 30f;
            return true;
        }
    }
}
