// Stand-in for the game's (RoR2) character body: the spawned character with its stats, buffs and parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseMaxShield, baseRegen = 1f, levelRegen = 0.2f;
        public float baseDamage = 12f, levelDamage = 2.4f, baseMoveSpeed = 7f, baseArmor, baseAttackSpeed = 1f, baseCrit = 1f;
        public float executeHealthFraction;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float maxBarrier { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float moveSpeed { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }

        public GameObject masterObject;
        public VehicleSeat currentVehicle;
        public Inventory inventory { get; private set; }
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
        public CharacterMotor characterMotor;
        public InputBankTest inputBank;
        public SkillLocator skillLocator;
        public EquipmentSlot equipmentSlot;
        private Dictionary<BuffIndex, int> buffs;
        private List<(BuffIndex buff, float until)> timedBuffs;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 footPosition => transform.position;
        /// <summary>
        /// Core position is one unit above the feet in this stub, while the game takes it from the
        /// body's core transform.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake()
        {
            buffs = new Dictionary<BuffIndex, int>();
            timedBuffs = new List<(BuffIndex, float)>();
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            equipmentSlot = GetComponent<EquipmentSlot>();
        }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].until <= Time.fixedTime)
                {
                    BuffIndex expired = timedBuffs[i].buff;
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(expired);
                }
        }

        // Links the body to the master that spawned it, with the master's inventory.
        public void LinkToMaster(CharacterMaster newMaster)
        {
            masterObject = newMaster ? newMaster.gameObject : null;
            inventory = newMaster ? newMaster.inventory : null;
            RecalculateStats();
        }

        public string GetDisplayName() { return Language.GetString(baseNameToken); }

        public string GetUserName()
        {
            var controller = master ? master.playerCharacterMasterController : null;
            return controller && controller.networkUser ? controller.networkUser.userName : GetDisplayName();
        }

        public bool HasBuff(BuffIndex buffIndex) { return GetBuffCount(buffIndex) > 0; }
        public int GetBuffCount(BuffIndex buffIndex) { return buffs != null && buffs.TryGetValue(buffIndex, out int count) ? count : 0; }

        public void AddBuff(BuffIndex buffIndex)
        {
            if (buffIndex == BuffIndex.None || buffs == null) return;
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            buffs[buffIndex] = def && !def.canStack && HasBuff(buffIndex) ? 1 : GetBuffCount(buffIndex) + 1;
            RecalculateStats();
        }

        public void RemoveBuff(BuffIndex buffIndex)
        {
            int count = GetBuffCount(buffIndex);
            if (count == 0) return;
            if (count == 1) buffs.Remove(buffIndex); else buffs[buffIndex] = count - 1;
            RecalculateStats();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || timedBuffs == null) return;
            AddBuff(buffDef.buffIndex);
            timedBuffs.Add((buffDef.buffIndex, Time.fixedTime + duration));
        }

        /// <summary>
        /// Only level, Infusion-free base growth and the Prayer Bead values feed this stub's stats.
        /// Buffs and most items, which change the game's stats, are ignored here, so move speed,
        /// armor, attack speed and crit always stay at their base values.
        /// </summary>
        public void RecalculateStats()
        {
            uint teamLevel = teamComponent && TeamManager.instance ? TeamManager.instance.GetTeamLevel(teamComponent.teamIndex) : 1u;
            int levelBonus = inventory && RoR2Content.Items.LevelBonus ? inventory.GetItemCountEffective(RoR2Content.Items.LevelBonus) : 0;
            level = teamLevel + levelBonus;
            float levels = level - 1f;
            float health = baseMaxHealth + levelMaxHealth * levels;
            float shield = baseMaxShield;
            float regenValue = baseRegen + levelRegen * levels;
            float damageValue = baseDamage + levelDamage * levels;
            if (inventory && teamComponent)
            {
                // Prayer Beads: the stats stored when the beads were held apply to the player team only.
                if (teamComponent.teamIndex == TeamIndex.Player && inventory.beadAppliedHealth > 0f)
                    health += inventory.beadAppliedHealth;
                if (teamComponent.teamIndex == TeamIndex.Player && inventory.beadAppliedShield > 0f)
                    shield += inventory.beadAppliedShield;
                if (teamComponent.teamIndex == TeamIndex.Player && inventory.beadAppliedRegen > 0f)
                    regenValue += inventory.beadAppliedRegen;
                if (teamComponent.teamIndex == TeamIndex.Player && inventory.beadAppliedDamage > 0f)
                    damageValue += inventory.beadAppliedDamage;
            }
            float previousHealth = maxHealth, previousShield = maxShield;
            maxHealth = health;
            maxShield = shield;
            maxBarrier = health + shield;
            regen = regenValue;
            damage = damageValue;
            moveSpeed = baseMoveSpeed;
            armor = baseArmor;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            if (healthComponent) healthComponent.OnStatsChanged(maxHealth - previousHealth, maxShield - previousShield);
        }
    }
}
