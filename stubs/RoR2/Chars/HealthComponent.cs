// Stand-in for the game's (RoR2) health component: health, shield and barrier, damage, healing and death.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public GameObject lastHitAttacker;
        public float lastHitTime = float.NegativeInfinity;
        private bool filled;

        public CharacterBody body { get; private set; }
        public float Networkhealth { get { return health; } set { health = value; } }
        public float Networkshield { get { return shield; } set { shield = value; } }
        public float Networkbarrier { get { return barrier; } set { barrier = value; } }
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        // The first stats fill the body; later growth of the maxima is added on top of the current values.
        internal void OnStatsChanged(float healthGrowth, float shieldGrowth)
        {
            if (!filled)
            {
                filled = true;
                health = fullHealth;
                shield = fullShield;
                return;
            }
            if (!alive) return;
            if (healthGrowth > 0f) health += healthGrowth;
            if (shieldGrowth > 0f) shield += shieldGrowth;
            health = Mathf.Min(health, fullHealth);
            shield = Mathf.Min(shield, fullShield);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            float dt = Time.fixedDeltaTime;
            if (body.regen > 0f && health < fullHealth) Networkhealth = Mathf.Min(fullHealth, health + body.regen * dt);
            if (barrier > 0f) Networkbarrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
            if (shield < fullShield && Time.fixedTime - lastHitTime >= 7f) Networkshield = fullShield;
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || amount <= 0f) return 0f;
            float before = health;
            Networkhealth = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (!NetworkServer.active || !alive) return;
            Networkbarrier = Mathf.Min(fullBarrier, barrier + value);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            var info = new DamageInfo
            {
                damage = combinedHealth * 10f, attacker = killerOverride, inflictor = inflictorOverride,
                position = transform.position, damageType = damageType | DamageType.BypassArmor | DamageType.BypassOneShotProtection
            };
            TakeDamage(info);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        // Damage goes to barrier, then shield, then health; the health write comes first, then the execute write.
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || godMode || damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // A critical hit doubles damage in this stub, while the game multiplies it by the
            // attacker's crit multiplier, which items can raise above 2.
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if (attackerBody && body && attackerBody != body && attackerBody.teamComponent && body.teamComponent)
            {
                TeamIndex team = body.teamComponent.teamIndex;
                TeamDef def = TeamCatalog.GetTeamDef(team);
                if (attackerBody.teamComponent.teamIndex == team && def != null) amount *= def.friendlyFireScaling;
            }
            // Only positive armor is applied here; negative armor leaves damage unchanged in this
            // stub, whereas the game makes negative armor increase the damage taken.
            if (body && (ulong)(damageInfo.damageType & DamageType.BypassArmor) == 0 && body.armor > 0f)
                amount *= 100f / (100f + body.armor);
            if (amount <= 0f) { damageInfo.rejected = true; return; }
            float before = combinedHealth;
            float remaining = amount;
            if (barrier > 0f)
            {
                float taken = Mathf.Min(barrier, remaining);
                Networkbarrier = barrier - taken;
                remaining -= taken;
            }
            if (shield > 0f && remaining > 0f)
            {
                float taken = Mathf.Min(shield, remaining);
                Networkshield = shield - taken;
                remaining -= taken;
            }
            float next = Mathf.Max(0f, health - remaining);
            if ((ulong)(damageInfo.damageType & DamageType.NonLethal) != 0) next = Mathf.Max(1f, next);
            Networkhealth = next;
            float executeFraction = attackerBody ? attackerBody.executeHealthFraction : 0f;
            if (alive && executeFraction > 0f && combinedHealth <= fullCombinedHealth * executeFraction)
                Networkhealth = 0f;
            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.fixedTime;
            var report = new DamageReport(damageInfo, this, before - combinedHealth, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Die(report);
        }

        private void Die(DamageReport report)
        {
            CharacterMaster master = body ? body.master : null;
            GlobalEventManager.Ensure().OnCharacterDeath(report);
            if (master) master.OnBodyDeath(body);
            // The stub destroys the body's object at once on death, while the game first runs the
            // body's death state and removes the object later.
            if (gameObject) Destroy(gameObject);
        }

        // Deals damage as a hit from an attacker's body.
        public void TakeDamageFrom(CharacterBody attacker, float amount, DamageType damageType = DamageType.Generic) // host control
        {
            TakeDamage(new DamageInfo
            {
                damage = amount, attacker = attacker ? attacker.gameObject : null, inflictor = attacker ? attacker.gameObject : null,
                position = transform.position, procCoefficient = 1f, damageType = damageType
            });
        }

        // Kills the body with one hit from an attacker's body (the damage rules still apply).
        public void KillBy(CharacterBody attacker) // host control
        {
            TakeDamageFrom(attacker, combinedHealth * 10f + 1f, DamageType.BypassArmor);
        }
    }
}
