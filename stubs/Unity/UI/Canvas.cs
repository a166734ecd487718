// Stand-in for UnityEngine.Canvas and the canvas helpers of UnityEngine.UI (CanvasScaler, GraphicRaycaster).
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        // Runs pending layout and rebuilds the meshes of graphics marked dirty.
        public static void ForceUpdateCanvases()
        {
            foreach (var group in FindObjectsOfType<LayoutGroup>())
                group.Arrange();
            foreach (var graphic in FindObjectsOfType<Graphic>())
                graphic.Rebuild();
        }
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        /// <summary>
        /// These values are only stored, so nothing here scales the canvas, while Unity's
        /// CanvasScaler sets the canvas scale factor from them.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public partial class GraphicRaycaster : UIBehaviour
    {
    }
}
