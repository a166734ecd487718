// Stand-in for the game's (RoR2) damage types: damage info and report, damage flags, proc mask and colour index.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        BypassOneShotProtection = 1u << 2,
        FallDamage = 1u << 3,
        VoidDeath = 1u << 4,
        OutOfBounds = 1u << 5,
        DoT = 1u << 6
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;

        public DamageTypeCombo(DamageType damageType) { this.damageType = damageType; }

        public static implicit operator DamageTypeCombo(DamageType damageType) { return new DamageTypeCombo(damageType); }
        public static DamageType operator &(DamageTypeCombo combo, DamageType flags) { return combo.damageType & flags; }
        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType flags) { return new DamageTypeCombo(combo.damageType | flags); }
        public override string ToString() { return damageType.ToString(); }
    }

    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly BodyIndex victimBodyIndex = BodyIndex.None;
        public readonly BodyIndex attackerBodyIndex = BodyIndex.None;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimBodyIndex = victimBody.bodyIndex;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            }
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody)
            {
                attackerMaster = attackerBody.master;
                attackerBodyIndex = attackerBody.bodyIndex;
                attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            }
        }
    }
}
