// Stand-in for TextMeshPro text (TMP_Text, TextMeshProUGUI, TextMeshPro) and its font settings: text held, not drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static partial class TMP_Settings
    {
        static TMP_FontAsset font;

        /// <summary>
        /// TMP_Settings reads its default font from its settings asset. This stub instead makes one
        /// empty TMP_FontAsset on first use and returns that same object on every later call.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font ? font : font = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        static readonly Regex tags = new Regex("<[^<>]*>");
        static readonly Regex columns = new Regex("<pos=[^<>]*>");
        string content = "";

        public virtual string text
        {
            get { return content; }
            set { content = value ?? ""; }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;

        // The text as shown: rich-text tags removed when richText is on; a column start (<pos=…>) shows as a gap.
        public string GetParsedText()
        {
            return richText ? tags.Replace(columns.Replace(content, "  "), "") : content;
        }

        // Size estimate: characters half as wide as the font size, lines 1.2 font sizes high, wrapped at width.
        public Vector2 GetPreferredValues(string source, float width, float height)
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize, charWidth = size * .5f;
            int lines = 0;
            float widest = 0;
            foreach (var line in (richText ? tags.Replace(source ?? "", "") : source ?? "").Split('\n'))
            {
                float w = line.Length * charWidth;
                lines += width > 0 && enableWordWrapping ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
                widest = Math.Max(widest, width > 0 ? Math.Min(w, width) : w);
            }
            // Real TMP_Text measures glyphs; this ignores them. For example, with fontSize 36,
            // wrapping on and width 0, a 10-character line gives (180, 43.2), whatever the font.
            return new Vector2(widest, lines * size * 1.2f);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TextMeshPro : TMP_Text
    {
    }
}
