// Stand-in for UnityEngine.Bounds: an axis-aligned box.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        /// <summary>
        /// Unlike Unity's Bounds, this stub has no size property and no Contains or Encapsulate
        /// methods.
        /// </summary>
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }
    }
}
