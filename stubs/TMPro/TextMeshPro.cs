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

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public Material material;
    }

    public partial class TMP_Text : MaskableGraphic
    {
        private string value = "";

        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public float characterSpacing, lineSpacing, wordSpacing;
        public Vector4 margin;
        public int maxVisibleCharacters = 99999;
        public Color faceColor = Color.white;
        public Color outlineColor = Color.black;
        public float outlineWidth;

        public virtual string text { get => value; set => this.value = value ?? ""; }
        public float alpha { get => color.a; set => color.a = value; }

        public void SetText(string sourceText) => text = sourceText;
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text.</summary>
    public partial class TextMeshPro : TMP_Text { }
}
