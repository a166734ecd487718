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
    }

    // Damage over time: nothing in the stand-in inflicts it, so no victim has dots to remove.
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Poison
        }

        public static void RemoveAllDots(GameObject victimObject)
        {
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
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter;

        private void Awake() { teamFilter = GetComponent<TeamFilter>(); }
    }
}
