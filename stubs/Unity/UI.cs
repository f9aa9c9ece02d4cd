// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems) and the canvas module: graphics and canvases hold their settings, nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public bool overrideSorting;
        public bool pixelPerfect;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
        public float planeDistance = 100f;
        public Camera worldCamera;
        public string sortingLayerName = "Default";
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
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
        public Canvas canvas => GetComponentInParent<Canvas>();

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (sharedDefault == null) sharedDefault = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return sharedDefault;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => custom != null ? custom : defaultMaterial; set => custom = value; }
        public virtual Texture mainTexture => null;

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { color.a = alpha; }
    }

    public partial class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private float fill = 1f;

        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool preserveAspect;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
    }

    public partial class GraphicRaycaster : EventSystems.UIBehaviour
    {
        public bool ignoreReversedGraphics = true;
    }
}
