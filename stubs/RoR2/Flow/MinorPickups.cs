// Stand-in for the game's (RoR2) minor world pickups (money, healing, ammo, buffs) that a body of the filter's team collects on touch.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public abstract partial class MinorPickup : MonoBehaviour
    {
        public TeamFilter teamFilter;
        protected bool alive = true;

        protected void Awake()
        {
            if (!teamFilter) teamFilter = GetComponentInParent<TeamFilter>();
        }

        // The touching body, when it may take this pickup.
        protected CharacterBody Collector(Collider other)
        {
            if (!NetworkServer.active || !alive || !other || !teamFilter) return null;
            var body = other.GetComponent<CharacterBody>();
            return body && body.teamComponent && body.teamComponent.teamIndex == teamFilter.teamIndex ? body : null;
        }

        protected void Consume()
        {
            alive = false;
            Destroy(transform.root.gameObject);
        }

        // host control: a pickup of the named kind (MoneyPickup, HealthPickup, ...) dropped at a body for the body's team,
        // as kills and items drop them (antlers are owned by the body); null for an unknown kind.
        public static GameObject Drop(string kind, CharacterBody dropper)
        {
            var type = typeof(MinorPickup).Assembly.GetType("RoR2." + kind, false, true);
            if (type == null || !typeof(MinorPickup).IsAssignableFrom(type) || type.IsAbstract || !dropper) return null;
            var go = new GameObject(type.Name, typeof(NetworkIdentity));
            go.transform.position = dropper.transform.position + Vector3.up;
            var filter = go.AddComponent<TeamFilter>();
            filter.teamIndex = dropper.teamComponent ? dropper.teamComponent.teamIndex : TeamIndex.None;
            go.AddComponent<GravitatePickup>().teamFilter = filter;
            if (go.AddComponent(type) is ElusiveAntlersPickup antlers) antlers.ownerBody = dropper;
            if (NetworkServer.active) NetworkServer.Spawn(go);
            return go;
        }
    }

    public partial class MoneyPickup : MinorPickup
    {
        public uint goldReward = 10;

        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body || !body.master) return;
            body.master.GiveMoney(goldReward);
            Consume();
        }
    }

    public partial class HealthPickup : MinorPickup
    {
        public float flatHealing = 8f, fractionalHealing = 0.08f;

        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body || !body.healthComponent) return;
            body.healthComponent.Heal(flatHealing + fractionalHealing * body.healthComponent.fullHealth, default, true);
            Consume();
        }
    }

    public partial class LowHealthOrbPickup : MinorPickup
    {
        public float healFraction = 0.1f;

        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body || !body.healthComponent) return;
            body.healthComponent.Heal(healFraction * body.healthComponent.fullHealth, default, true);
            Consume();
        }
    }

    public partial class AmmoPickup : MinorPickup
    {
        // Refills every skill's stock.
        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body || !body.skillLocator) return;
            // This stub sets every skill's stock straight to its maximum and plays no pickup
            // effect, unlike RoR2's AmmoPickup, which refills through SkillLocator.ApplyAmmoPack.
            foreach (var skill in body.skillLocator.allSkills) skill.stock = skill.maxStock;
            Consume();
        }
    }

    public partial class BuffPickup : MinorPickup
    {
        public BuffDef buffDef;
        public float buffDuration = 5f;

        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body || !buffDef) return;
            body.AddTimedBuff(buffDef, buffDuration);
            Consume();
        }
    }

    // Antlers dropped for their owner: a short buff for whoever of the owner's team takes them.
    public partial class ElusiveAntlersPickup : MinorPickup
    {
        public CharacterBody ownerBody;
        public BuffDef buffDef;
        public float buffDuration = 12f;

        private void OnTriggerStay(Collider other)
        {
            var body = Collector(other);
            if (!body) return;
            if (buffDef) body.AddTimedBuff(buffDef, buffDuration);
            Consume();
        }
    }

    // Pulls its pickup toward a body of the filter's team that comes near.
    public partial class GravitatePickup : MonoBehaviour
    {
        public TeamFilter teamFilter;
        public Transform gravitateTarget;
        public float acceleration = 20f, maxSpeed = 40f;
        private float speed;

        public void StartGravitate(Collider other)
        {
            if (gravitateTarget || !other || !teamFilter) return;
            var body = other.GetComponent<CharacterBody>();
            if (body && body.teamComponent && body.teamComponent.teamIndex == teamFilter.teamIndex) gravitateTarget = other.transform;
        }

        private void OnTriggerEnter(Collider other) => StartGravitate(other);

        private void FixedUpdate()
        {
            if (!gravitateTarget) return;
            speed = Mathf.Min(maxSpeed, speed + acceleration * Time.fixedDeltaTime);
            var root = transform.root;
            root.position = Vector3.MoveTowards(root.position, gravitateTarget.position, speed * Time.fixedDeltaTime);
        }
    }
}
