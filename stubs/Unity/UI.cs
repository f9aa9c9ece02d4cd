// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems) and the canvas module: graphics and canvases hold their settings, nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>Something drawn on a canvas: colour, material, raycast flag and its RectTransform.</summary>
    public partial class Graphic : EventSystems.UIBehaviour
    {
        private static Material sharedDefault;
        private Material custom;

        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (sharedDefault == null) sharedDefault = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return sharedDefault;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        /// <summary>
        /// Setting a material here only stores it; Unity's Graphic also marks its material dirty so
        /// the canvas rebuilds it.
        /// </summary>
        public virtual Material material { get => custom != null ? custom : defaultMaterial; set => custom = value; }
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public partial class Image : MaskableGraphic
    {
        private float fill = 1f;

        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}
