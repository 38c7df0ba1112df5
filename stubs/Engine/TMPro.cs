// Stand-in for TextMeshPro (TMPro): text components that keep their text and settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow }

    public sealed class TMP_FontAsset : Object
    {
        public Material material;
    }

    /// <summary>
    /// Concrete and on Graphic; TextMeshPro's TMP_Text is abstract, on MaskableGraphic.
    /// </summary>
    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool richText;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
