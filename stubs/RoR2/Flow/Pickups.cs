// Stand-in for the game's (RoR2) pickups: index, definition, catalog, world pickups and pickup chat.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        /// <summary>
        /// Builds a pickup catalog on first use (items, then equipment, then one pickup per item
        /// tier), each def's index being its place in the list. On the server, a spawned world
        /// pickup hands its item or equipment to the body touching it, then sends every client a
        /// message that prints the pickup line in chat.
        /// </summary>
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object other) => other is PickupIndex index && Equals(index);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex(" + value + ")";
    }

    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem, isRental;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            isTempItem = isRental = false;
        }
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName, nameToken, pickupToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public Color baseColor;
        public Sprite iconSprite;
        public AssetReference iconSpriteReference;
    }

    public static partial class PickupCatalog
    {
        private static List<PickupDef> defs;

        // Items, then equipment, then one pickup per item tier (the command essences).
        private static List<PickupDef> Defs
        {
            get
            {
                if (defs != null) return defs;
                defs = new List<PickupDef>();
                for (int i = 0; i < ItemCatalog.itemCount; i++)
                {
                    var item = ItemCatalog.GetItemDef((ItemIndex)i);
                    Add(new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex, itemTier = item.tier,
                        nameToken = item.nameToken, pickupToken = item.pickupToken, baseColor = TierColor(item.tier), iconSprite = item.pickupIconSprite, iconSpriteReference = Icon(item.name) });
                }
                for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
                {
                    var equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                    Add(new PickupDef { internalName = "EquipmentIndex." + equipment.name, equipmentIndex = equipment.equipmentIndex,
                        nameToken = equipment.nameToken, pickupToken = equipment.pickupToken, iconSprite = equipment.pickupIconSprite, iconSpriteReference = Icon(equipment.name),
                        baseColor = equipment.isLunar ? TierColor(ItemTier.Lunar) : new Color(1f, 0.5f, 0f) });
                }
                // No coin pickups follow the tier pickups, unlike the game's catalog, which also
                // holds the lunar coin.
                foreach (ItemTier tier in Enum.GetValues(typeof(ItemTier)))
                {
                    if (tier == ItemTier.NoTier || tier == ItemTier.AssignedAtRuntime) continue;
                    string token = "PICKUP_ESSENCE_" + tier.ToString().ToUpperInvariant();
                    Language.SetString(token, Language.Spaced(tier.ToString()) + " Essence");
                    Add(new PickupDef { internalName = "ItemTier." + tier, itemTier = tier, nameToken = token, pickupToken = token, baseColor = TierColor(tier) });
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        private static AssetReference Icon(string name) => new AssetReferenceSprite("RoR2/Base/" + name + "/tex" + name + "Icon.png");

        private static void Add(PickupDef def)
        {
            def.pickupIndex = new PickupIndex(defs.Count);
            defs.Add(def);
        }

        private static Color TierColor(ItemTier tier)
        {
            var def = ItemTierCatalog.GetItemTierDef(tier);
            return def ? (Color)def.color : Color.white;
        }

        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < Defs.Count ? Defs[index.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex item) =>
            Defs.FirstOrDefault(d => d.itemIndex == item && item != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;

        public static PickupIndex FindPickupIndex(EquipmentIndex equipment) =>
            Defs.FirstOrDefault(d => d.equipmentIndex == equipment && equipment != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;

        public static PickupIndex FindPickupIndex(ItemTier tier) =>
            Defs.FirstOrDefault(d => d.itemTier == tier && d.itemIndex == ItemIndex.None && d.equipmentIndex == EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
    }

    // A pickup lying in the world; a body that touches it takes it.
    public partial class GenericPickupController : MonoBehaviour
    {
        public const short PickupMessageId = 57;
        public UniquePickup pickup;

        public static GenericPickupController CreatePickup(Vector3 position, UniquePickup pickup)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            var controller = go.AddComponent<GenericPickupController>();
            controller.pickup = pickup;
            if (NetworkServer.active) NetworkServer.Spawn(go);
            return controller;
        }

        private void OnTriggerStay(Collider other)
        {
            if (NetworkServer.active && other) AttemptGrant(other.GetComponent<CharacterBody>());
        }

        // Server: gives the pickup to the body's inventory, announces it and removes the pickup.
        public void AttemptGrant(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.inventory || !body.master) return;
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null) return;
            // Equipment simply replaces what the inventory held, unlike the game, which drops the
            // old equipment as a new pickup.
            if (def.itemIndex != ItemIndex.None) body.inventory.GiveItemPermanent(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None) body.inventory.SetEquipmentIndex(def.equipmentIndex);
            else return;
            SendPickupMessage(body.master, pickup);
            NetworkServer.Destroy(gameObject);
        }

        // Server: tells every client who picked up what.
        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup)
        {
            if (!NetworkServer.active || !master) return;
            RoR2Application.EnsureClientHandlers();
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            uint quantity = 1;
            if (def != null && def.itemIndex != ItemIndex.None && master.inventory)
                quantity = (uint)Math.Max(1, master.inventory.GetItemCountTotal(def.itemIndex));
            NetworkServer.SendToAll(PickupMessageId, new PickupMessage
            {
                masterNetId = master.netId, pickupIndex = pickup.pickupIndex.value, pickupQuantity = quantity
            });
        }

        // Client: prints the pickup line for the master's body.
        private static void HandlePickupMessage(NetworkMessage netMsg)
        {
            if (netMsg.conn != ClientScene.readyConnection) return;
            PickupMessage message = netMsg.ReadMessage<PickupMessage>();
            GameObject masterObject = ClientScene.FindLocalObject(message.masterNetId);
            PickupDef pickupDef = PickupCatalog.GetPickupDef(new PickupIndex(message.pickupIndex));
            if (!masterObject || pickupDef == null) return;
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master) return;
            CharacterBody body = master.GetBody();
            Chat.AddPickupMessage(body, pickupDef.nameToken, pickupDef.baseColor, message.pickupQuantity, null);
        }

        internal static void RegisterClientHandler(NetworkClient client) => client.RegisterHandler(PickupMessageId, HandlePickupMessage);

        private sealed class PickupMessage : MessageBase
        {
            public NetworkInstanceId masterNetId;
            public int pickupIndex;
            public uint pickupQuantity;
            public override void Serialize(NetworkWriter writer) { writer.Write(masterNetId.Value); writer.Write(pickupIndex); writer.Write(pickupQuantity); }
            public override void Deserialize(NetworkReader reader) { masterNetId = new NetworkInstanceId(reader.ReadUInt32()); pickupIndex = reader.ReadInt32(); pickupQuantity = reader.ReadUInt32(); }
        }
    }

    public static partial class PickupDropletController
    {
        // Drops a pickup in front of the position (no flight: it lands at once on flat ground).
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            // Only the horizontal position, shifted by a tenth of the velocity, is kept, and the
            // height is set to 0. For example, position (2, 5, 3) with velocity (10, 20, 0) gives
            // a pickup at (3, 0, 3). In the game, a droplet flies along the velocity and makes the
            // pickup where it lands.
            GenericPickupController.CreatePickup(new Vector3(position.x + velocity.x * 0.1f, 0f, position.z + velocity.z * 0.1f), pickup);
        }
    }
}
