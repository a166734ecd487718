// Stand-in for the game's (RoR2) combat helpers: buffs and their catalog, damage over time, overlap attacks and projectiles.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1
    }

    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        public bool isElite;
    }

    public static partial class BuffCatalog
    {
        private static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static int buffCount => buffDefs.Count;

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int index = (int)buffIndex;
            return index >= 0 && index < buffDefs.Count ? buffDefs[index] : null;
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            for (int i = 0; i < buffDefs.Count; i++)
                if (buffDefs[i] && buffDefs[i].name == buffName) return (BuffIndex)i;
            return BuffIndex.None;
        }

        // Gives the buff the next index (for content stand-ins that define buffs).
        internal static BuffDef Register(BuffDef buffDef)
        {
            if (buffDef.buffIndex == BuffIndex.None)
            {
                buffDef.buffIndex = (BuffIndex)buffDefs.Count;
                buffDefs.Add(buffDef);
            }
            return buffDef;
        }
    }

    // Damage over time: each effect on a victim ticks a share of its damage every 0.2 s until it runs out.
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Poison
        }

        private class Dot
        {
            public DotIndex index;
            public GameObject attacker;
            public float damagePerTick;
            public float remaining;
        }

        private List<Dot> dots;
        private float tickTimer;

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration, float damagePerSecond)
        {
            if (!NetworkServer.active || !victimObject || dotIndex == DotIndex.None) return;
            DotController controller = victimObject.GetComponent<DotController>();
            if (!controller) controller = victimObject.AddComponent<DotController>();
            controller.dots ??= new List<Dot>();
            controller.dots.Add(new Dot { index = dotIndex, attacker = attackerObject, damagePerTick = damagePerSecond * 0.2f, remaining = duration });
        }

        public static void RemoveAllDots(GameObject victimObject)
        {
            DotController controller = victimObject ? victimObject.GetComponent<DotController>() : null;
            if (controller && controller.dots != null) controller.dots.Clear();
        }

        public bool HasDotActive(DotIndex dotIndex) { return dots != null && dots.Exists(d => d.index == dotIndex); }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || dots == null || dots.Count == 0) return;
            tickTimer += Time.fixedDeltaTime;
            if (tickTimer < 0.2f) return;
            tickTimer -= 0.2f;
            HealthComponent health = GetComponent<HealthComponent>();
            foreach (Dot dot in dots.ToArray())
            {
                dot.remaining -= 0.2f;
                if (dot.remaining <= 0f) dots.Remove(dot);
                if (health && health.alive)
                    health.TakeDamage(new DamageInfo
                    {
                        damage = dot.damagePerTick, attacker = dot.attacker, position = transform.position,
                        procCoefficient = 0f, damageType = DamageType.DoT, dotIndex = dot.index
                    });
            }
        }
    }

    // One melee sweep: every enemy body within the radius of the centre is hit once per attack.
    public partial class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damage;
        public GameObject lastHitObject;
        private readonly HashSet<HealthComponent> ignored = new HashSet<HealthComponent>();

        public bool Fire(Vector3 center, float radius)
        {
            bool hit = false;
            foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || ignored.Contains(body.healthComponent)) continue;
                if (body.gameObject == attacker || body.teamComponent && body.teamComponent.teamIndex == teamIndex) continue;
                if ((body.corePosition - center).magnitude > radius) continue;
                ignored.Add(body.healthComponent);
                lastHitObject = body.gameObject;
                body.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker, inflictor = inflictor, position = center });
                hit = true;
            }
            return hit;
        }

        public void ResetIgnoredHealthComponents() { ignored.Clear(); }
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter;
        public ProcChainMask procChainMask;

        private void Awake() { teamFilter = GetComponent<TeamFilter>(); }
    }
}
