// Stand-in for UnityEngine.UI layout components: values kept; groups place their children on Arrange.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    [Serializable]
    public partial class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform Rect => transform as RectTransform;

        // The children that take part in layout: active and not marked ignoreLayout.
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform child in transform)
            {
                var element = child.GetComponent<LayoutElement>();
                if (child is RectTransform rt && child.gameObject.activeSelf && !(element && element.ignoreLayout))
                    list.Add(rt);
            }
            return list;
        }

        // Places the children (the engine's layout pass; runs once a frame and on Canvas.ForceUpdateCanvases).
        internal abstract void Arrange();

        protected virtual void LateUpdate()
        {
            Arrange();
        }

        protected static void Place(RectTransform child, float x, float y, Vector2 size)
        {
            child.anchorMin = child.anchorMax = new Vector2(0, 1);
            child.sizeDelta = size;
            child.anchoredPosition = new Vector2(x + size.x * child.pivot.x, -y - size.y * (1 - child.pivot.y));
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        /// <summary>
        /// Unlike Unity's VerticalLayoutGroup, this ignores childAlignment,
        /// childForceExpandWidth/Height and childControlHeight: each child is stacked from the top
        /// with its preferred height, else its minimum height, else its current height.
        /// </summary>
        internal override void Arrange()
        {
            if (!Rect)
                return;
            float width = Rect.rect.width - padding.left - padding.right, y = padding.top;
            foreach (var child in Children())
            {
                var element = child.GetComponent<LayoutElement>();
                float height = element && element.preferredHeight >= 0 ? element.preferredHeight
                    : element && element.minHeight >= 0 ? element.minHeight : child.rect.height;
                Place(child, padding.left, y, new Vector2(childControlWidth ? width : child.rect.width, height));
                y += height + spacing;
            }
        }
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        internal override void Arrange()
        {
            if (!Rect)
                return;
            var children = Children();
            // FixedRowCount falls back to the width-based count here, unlike Unity, which derives
            // the column count from the row count.
            int columns = constraint == Constraint.FixedColumnCount ? Math.Max(1, constraintCount)
                : Math.Max(1, (int)((Rect.rect.width - padding.left - padding.right + spacing.x) / (cellSize.x + spacing.x)));
            // Centre alignments share the spare width equally on both sides.
            float used = Math.Min(columns, children.Count) * (cellSize.x + spacing.x) - spacing.x;
            float spare = Rect.rect.width - padding.left - padding.right - used;
            int column = (int)childAlignment % 3;
            float left = padding.left + (column == 1 ? spare / 2 : column == 2 ? spare : 0);
            // Only the horizontal part of childAlignment is applied here, while Unity's grid also
            // shifts the whole block vertically.
            for (int i = 0; i < children.Count; i++)
                Place(children[i], left + i % columns * (cellSize.x + spacing.x), padding.top + i / columns * (cellSize.y + spacing.y), cellSize);
        }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// Arranges at once, and only for a group on this very rect, whereas Unity just marks the
        /// layout and rebuilds it in the next canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect && rect.GetComponent<LayoutGroup>() is LayoutGroup group)
                group.Arrange();
        }
    }
}
