// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, VertexHelper): values only, no drawing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        bool verticesDirty = true;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;

        // Like the engine's RequireComponent(RectTransform): a plain Transform is swapped for a RectTransform.
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));

        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public virtual void SetVerticesDirty()
        {
            verticesDirty = true;
        }

        /// <summary>
        /// Unity's base Graphic fills a quad for its rect here, but this stub only clears the
        /// helper, so a subclass that does not override this yields an empty mesh.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        // Builds the mesh into a throw-away helper when marked dirty (nothing is drawn).
        internal void Rebuild()
        {
            if (!verticesDirty || !IsActive())
                return;
            verticesDirty = false;
            OnPopulateMesh(new VertexHelper());
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
    }

    public partial class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> indices = new List<int>();

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            indices.Clear();
        }

        /// <summary>
        /// uv0 is dropped here, whereas Unity's VertexHelper stores it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }
}
