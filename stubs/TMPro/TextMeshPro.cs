// Stand-in for TextMeshPro (TMPro): text components and font assets hold their settings, nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, TopFlush, TopGeoAligned,
        Left, Center, Right, Justified, Flush, CenterGeoAligned,
        BottomLeft, Bottom, BottomRight, BottomJustified, BottomFlush, BottomGeoAligned,
        BaselineLeft, Baseline, BaselineRight, BaselineJustified, BaselineFlush, BaselineGeoAligned,
        MidlineLeft, Midline, MidlineRight, MidlineJustified, MidlineFlush, MidlineGeoAligned,
        CaplineLeft, Capline, CaplineRight, CaplineJustified, CaplineFlush, CaplineGeoAligned, Converted
    }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset
    {
    }

    public partial class TMP_Text : MaskableGraphic
    {
        private string value = "";

        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;

        public virtual string text { get => value; set => this.value = value ?? ""; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text.</summary>
    public partial class TextMeshPro : TMP_Text { }
}
