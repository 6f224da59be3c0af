// Stand-in for TextMeshPro (TMPro): text components that keep their text, font, size, colour and layout options, and estimate a size.

using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>An estimate from the text without its tags: half the font size a character, 1.2 a line.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            var lines = (richText ? Engine.StripTags(text ?? "") : text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
