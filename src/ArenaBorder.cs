/*
 * Draws a rectangular outline Width local units thick just inside the rect, with a fade about one
 * screen pixel wide at each edge. LateUpdate measures how many screen pixels one local unit spans
 * and marks the mesh dirty when that changes enough. OnPopulateMesh then builds four nested rings
 * of vertices and joins them into three bands.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ArenaPvP {
    internal sealed class ArenaBorder : MaskableGraphic {
        internal float Width = 1f;
        /// <summary>
        /// Local units per screen pixel on each axis, which sets the width of the fade at each
        /// edge.
        /// </summary>
        private Vector2 feather = Vector2.one;
        /// <summary>
        /// Alpha scale for lines thinner than a pixel: Width 0.5 at 1 pixel per unit gives 0.5.
        /// </summary>
        private float coverage = 1f;

        private void LateUpdate() {
            Canvas canvas = this.canvas;
            Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector3 center = rectTransform.TransformPoint(rectTransform.rect.center);
            Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, center);
            float xScale = (RectTransformUtility.WorldToScreenPoint(camera, center + rectTransform.TransformVector(Vector3.right)) - point).magnitude;
            float yScale = (RectTransformUtility.WorldToScreenPoint(camera, center + rectTransform.TransformVector(Vector3.up)) - point).magnitude;
            Vector2 measuredFeather = new Vector2(1f / Mathf.Max(.1f, xScale), 1f / Mathf.Max(.1f, yScale));
            float measuredCoverage = Mathf.Clamp01(Width * Mathf.Min(xScale, yScale));
            // Small changes skip the rebuild; a squared change of 0.0004 is a feather change of
            // about 0.02 units.
            if ((measuredFeather - feather).sqrMagnitude > .0004f || Mathf.Abs(coverage - measuredCoverage) > .01f) {
                feather = measuredFeather;
                coverage = measuredCoverage;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper helper) {
            helper.Clear();
            Rect r = rectTransform.rect;
            if (r.width <= 0f || r.height <= 0f) return;
            Color clear = color; clear.a = 0f;
            Color covered = color; covered.a *= coverage;
            // Rings are insets from the rect edge: a clear ring half a pixel outside, two covered
            // rings, and a clear ring half a pixel past Width. With Width 1 and feather 1 they sit
            // at -0.5, 0.5, 0.5 and 1.5, so the solid middle band has no width.
            Ring(helper, r, -feather.x * .5f, -feather.y * .5f, clear);
            Ring(helper, r, Mathf.Min(Width * .5f, feather.x * .5f), Mathf.Min(Width * .5f, feather.y * .5f), covered);
            Ring(helper, r, Mathf.Max(Width * .5f, Width - feather.x * .5f), Mathf.Max(Width * .5f, Width - feather.y * .5f), covered);
            Ring(helper, r, Width + feather.x * .5f, Width + feather.y * .5f, clear);
            for (int band = 0; band < 3; band++) for (int side = 0; side < 4; side++) {
                int outer = band * 4 + side;
                int inner = band * 4 + (side + 1) % 4;
                helper.AddTriangle(outer, inner, inner + 4);
                helper.AddTriangle(outer, inner + 4, outer + 4);
            }
        }

        private static void Ring(VertexHelper helper, Rect r, float x, float y, Color color) {
            // Insets are capped at half the rect size, so inner rings meet at the centre instead
            // of crossing.
            x = Mathf.Min(x, r.width * .5f); y = Mathf.Min(y, r.height * .5f);
            helper.AddVert(new Vector3(r.xMin + x, r.yMin + y), color, Vector2.zero);
            helper.AddVert(new Vector3(r.xMin + x, r.yMax - y), color, Vector2.zero);
            helper.AddVert(new Vector3(r.xMax - x, r.yMax - y), color, Vector2.zero);
            helper.AddVert(new Vector3(r.xMax - x, r.yMin + y), color, Vector2.zero);
        }
    }
}
