// Stand-in for UnityEngine's renderer and animator components: they hold their values and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }
    }

    // Layers and states are whatever the model's content lists; animation itself does nothing visible.
    public partial class Animator : Behaviour
    {
        public List<string> layerNames = new List<string> { "Base Layer" };
        public List<int> stateHashes = new List<int>();

        public bool applyRootMotion { get; set; }

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name ?? "")
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public int GetLayerIndex(string layerName)
        {
            return layerNames.IndexOf(layerName);
        }

        public bool HasState(int layerIndex, int stateID)
        {
            // Any listed state matches on every valid layer here, while Unity checks that the
            // state exists in the given layer.
            return layerIndex >= 0 && layerIndex < layerNames.Count && stateHashes.Contains(stateID);
        }

        /// <summary>
        /// Empty here, so no state change or transition ever happens, while Unity's Animator
        /// cross-fades to the given state.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
        }
    }

    // Screen point = the point in the camera's own space (x, y on screen, z depth).
    public partial class Camera : Behaviour
    {
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return transform.InverseTransformPoint(position);
        }
    }
}
