// Stand-in for the game's (RoR2) position indicator (a marker that follows its target), child locator (named child transforms) and character model.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class PositionIndicator : MonoBehaviour
    {
        public Transform targetTransform;
        public float yOffset;

        // Raises the marker above the target: over a body's head, else one unit up.
        public void ReCalcHeadOffset(Transform target)
        {
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            yOffset = body ? body.corePosition.y - body.footPosition.y + 1.5f : 1f;
        }

        private void LateUpdate()
        {
            if (targetTransform) transform.position = targetTransform.position + Vector3.up * yOffset;
        }
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName)
        {
            int index = FindChildIndex(childName);
            return index >= 0 ? transformPairs[index].transform : null;
        }
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;

        private void Awake() { body = GetComponentInParent<CharacterBody>(); }
    }
}
