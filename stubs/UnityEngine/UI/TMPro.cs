// Stand-in for TextMesh Pro's TMP_Text (a plain holder of the text and its settings, nothing drawn); not the real thing.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow, Truncate
    }

    public enum TextWrappingModes
    {
        NoWrap, Normal
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }

        public bool enableAutoSizing { get; set; }

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public float lineSpacing { get; set; }

        public TextOverflowModes overflowMode { get; set; }

        public TextWrappingModes textWrappingMode { get; set; }
    }

    /// <summary>The TMP_Text of a uGUI canvas, the kind the game's objects carry.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
