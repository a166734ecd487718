// Stand-in for UnityEngine.RectTransform and RectTransformUtility: anchored 2D layout rectangles.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        // Size of a root rect (a screen-space canvas at the reference resolution).
        static readonly Vector2 screenSize = new Vector2(1920, 1080);

        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : screenSize;

        // A screen-space root canvas covers the screen; other rects follow their anchors and sizeDelta.
        public Rect rect
        {
            get
            {
                bool screen = !(parent is RectTransform) && GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;
                var size = screen ? screenSize : Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentSize;
            var s = sizeDelta;
            if (axis == Axis.Horizontal)
                s.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else
                s.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }

        // Where this rect's pivot sits in its parent's local space, from anchors and anchoredPosition.
        internal Vector2 PivotInParent()
        {
            if (!(parent is RectTransform p))
                return anchoredPosition;
            var r = p.rect;
            var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return r.min + Vector2.Scale(r.size, anchor) + anchoredPosition;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
        }

        // Bounds of child's rect in root's local space, walking the anchored layout up the hierarchy.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            // Only the child's own rect is measured here, and each step applies position and scale
            // but no rotation; Unity encloses the corners of the child and all its RectTransform
            // descendants, rotation included.
            if (!(child is RectTransform rt))
                return new Bounds(Vector3.zero, Vector3.zero);
            var r = rt.rect;
            Vector2 min = r.min, max = r.max;
            for (var t = child; t != null && t != root; t = t.parent)
            {
                var offset = t is RectTransform step ? step.PivotInParent() : (Vector2)t.localPosition;
                var scale = (Vector2)t.localScale;
                min = offset + Vector2.Scale(min, scale);
                max = offset + Vector2.Scale(max, scale);
            }
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            bounds.SetMinMax(Vector2.Min(min, max), Vector2.Max(min, max));
            return bounds;
        }
    }
}
