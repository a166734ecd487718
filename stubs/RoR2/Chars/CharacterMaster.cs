// Stand-in for the game's (RoR2) character master: the persistent controller that owns an inventory and spawns bodies.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public bool destroyOnBodyDeath = true;
        public bool preventGameOver;
        public uint money;
        public bool lostBodyToDeath;
        public BodyIndex killerBodyIndex = BodyIndex.None;
        private GameObject bodyInstanceObject;
        private Vector3 deathFootPosition;
        private float reviveAt = -1f;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public bool hasBody => bodyInstanceObject;

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            minionOwnership = GetComponent<MinionOwnership>();
            if (inventory) inventory.onInventoryChanged += OnInventoryChanged;
        }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        private void OnDestroy()
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
        }

        private void FixedUpdate()
        {
            if (reviveAt >= 0f && Time.fixedTime >= reviveAt)
            {
                reviveAt = -1f;
                Respawn(deathFootPosition, Quaternion.identity, true);
            }
        }

        private void OnInventoryChanged()
        {
            CharacterBody body = GetBody();
            if (body) body.RecalculateStats();
        }

        public CharacterBody GetBody() { return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null; }

        public void GiveMoney(uint amount) { money += amount; }

        // A copy of the body prefab, on the master's team and inventory, alive at full health.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!NetworkServer.active || !bodyPrefab) return null;
            if (bodyInstanceObject) return GetBody();
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyObject.name = bodyPrefab.name;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body)
            {
                Destroy(bodyObject);
                return null;
            }
            bodyInstanceObject = bodyObject;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            body.LinkToMaster(this);
            NetworkServer.Spawn(bodyObject);
            return body;
        }

        // Replaces any current body with a new one at the given feet position.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (!NetworkServer.active) return null;
            if (bodyInstanceObject)
            {
                Destroy(bodyInstanceObject);
                bodyInstanceObject = null;
            }
            lostBodyToDeath = false;
            reviveAt = -1f;
            // This stub places the new body's origin at footPosition. The game instead raises the
            // spawn point by the body prefab's foot offset, so that the feet, not the origin, land
            // there.
            return SpawnBody(footPosition, rotation);
        }

        // Spawns (or respawns) this master's body at a safe position.
        public CharacterBody RespawnAtSafePosition() // host control
        {
            return Respawn(CalculateSafeRespawnPosition(), Quaternion.identity);
        }

        // A scene spawn point when there is one, else where the last body stood, else the origin.
        public Vector3 CalculateSafeRespawnPosition()
        {
            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList)
                if (point) return point.transform.position;
            CharacterBody body = GetBody();
            return body ? body.footPosition : deathFootPosition;
        }

        public void OnBodyDeath(CharacterBody body)
        {
            if (!NetworkServer.active || !body || body.gameObject != bodyInstanceObject) return;
            deathFootPosition = body.footPosition;
            GameObject killer = body.healthComponent ? body.healthComponent.lastHitAttacker : null;
            CharacterBody killerBody = killer ? killer.GetComponent<CharacterBody>() : null;
            killerBodyIndex = killerBody ? killerBody.bodyIndex : BodyIndex.None;
            bodyInstanceObject = null;
            if (TryReviveOnBodyDeath(body)) return;
            lostBodyToDeath = true;
            if (destroyOnBodyDeath) Destroy(gameObject);
        }

        // An Extra Life (when the catalog has it) is spent for a new body two seconds later.
        private bool TryReviveOnBodyDeath(CharacterBody body)
        {
            if (!inventory) return false;
            ItemIndex extraLife = ItemCatalog.FindItemIndex("ExtraLife");
            // Only Extra Life is checked here. In the game a Pluripotent Larva (ExtraLifeVoid)
            // also revives the player and corrupts items, so in this stub a body that holds only a
            // Larva stays dead.
            if (extraLife == ItemIndex.None || inventory.GetItemCountEffective(extraLife) <= 0) return false;
            inventory.RemoveItemPermanent(extraLife);
            ItemIndex consumed = ItemCatalog.FindItemIndex("ExtraLifeConsumed");
            if (consumed != ItemIndex.None) inventory.GiveItemPermanent(consumed);
            reviveAt = Time.fixedTime + 2f;
            return true;
        }

        // Prayer Beads: experience earned while the beads are held turns into stored stats, one level's worth at a time.
        public void TrackBeadExperience(ulong amount)
        {
            if (!inventory || amount == 0) return;
            uint before = TeamManager.FindLevelForExperience(inventory.beadExperience);
            inventory.beadExperience += amount;
            uint gained = TeamManager.FindLevelForExperience(inventory.beadExperience) - before;
            if (gained == 0) return;
            inventory.beadAppliedHealth += 10f * gained;
            inventory.beadAppliedShield += 4f * gained;
            inventory.beadAppliedRegen += 0.5f * gained;
            inventory.beadAppliedDamage += 1f * gained;
            OnInventoryChanged();
        }
    }

    public partial class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
        }
    }
}
