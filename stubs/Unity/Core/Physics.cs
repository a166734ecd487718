// Stand-in for UnityEngine physics: colliders and queries that answer for flat ground at y = 0.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [Serializable]
    public partial struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public partial class Collider : Component
    {
    }

    public partial class Rigidbody : Component
    {
    }

    public partial class Collision
    {
        public Collider collider { get; set; }
    }

    public static partial class Physics
    {
        /// <summary>
        /// layerMask and queryTriggerInteraction are ignored by every query here, while Unity
        /// filters hits by them; Unity's RaycastHit also names the collider that was hit, which
        /// this one does not.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (origin.y < 0f || direction.y >= 0f)
                return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance)
                return false;
            hitInfo = new RaycastHit { point = origin + direction * distance, normal = Vector3.up, distance = distance };
            return true;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Math.Min(start.y, end.y) <= 0f && Math.Max(start.y, end.y) >= 0f;
        }

        // host control: the toucher's collider (added if it has none) overlaps target: OnTriggerEnter, then OnTriggerStay,
        // sent to the active behaviours of target and its children that declare them, as the physics step reports it.
        public static void Touch(GameObject target, Component toucher)
        {
            if (!target || !toucher) return;
            var collider = toucher.GetComponent<Collider>();
            if (!collider) collider = toucher.gameObject.AddComponent<Collider>();
            foreach (var message in new[] { "OnTriggerEnter", "OnTriggerStay" })
                foreach (var behaviour in target.GetComponentsInChildren<MonoBehaviour>())
                    for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    {
                        var method = type.GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, new[] { typeof(Collider) }, null);
                        if (method == null) continue;
                        if (behaviour && behaviour.isActiveAndEnabled) method.Invoke(behaviour, new object[] { collider });
                        break;
                    }
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Math.Min(start.y, end.y) - radius <= 0f;
        }
    }
}
