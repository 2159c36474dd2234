// Stand-in for TMPro text (TMP_Text, TextMeshProUGUI, TextMeshPro) and its enums: holds the text settings and estimates preferred sizes from the text.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        { this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Glyph advance and line height as fractions of the point size; spacings are in em/100, as in TMP.
        const float Advance = 0.55f, LineHeight = 1.2f;
        Material instance;

        /// <summary>
        /// A plain field here, whereas in TMP text is a property whose setter marks the layout and
        /// mesh for rebuild. Nothing here lays out or draws the text.
        /// </summary>
        public string text = "";
        public TMP_FontAsset font;
        public bool richText = true;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public float characterSpacing, lineSpacing, paragraphSpacing;
        public bool enableVertexGradient;
        public VertexGradient colorGradient = new VertexGradient(Color.white, Color.white, Color.white, Color.white);
        public float outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);

        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }

        public Material fontMaterial => instance != null ? instance : (instance = new Material(Shader.Find("TextMeshPro/Distance Field")));

        protected internal override void StandInAwake() { base.StandInAwake(); if (font == null) font = TMP_Settings.defaultFontAsset; }

        /// <summary>
        /// Sizes are estimated from a fixed glyph advance and line height, not from the font
        /// asset's glyph metrics as TMP does, so they only approximate real layout.
        /// </summary>
        public Vector2 GetPreferredValues(string text) => Measure(text, 0f);
        /// <summary>
        /// The height argument is ignored in this stub, and only the width limits wrapping.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        // Lays the text out line by line: rich-text tags take no room (<size> changes the size, <br> breaks),
        // each glyph advances Advance * size plus the character spacing, and wrapping breaks at the last space.
        Vector2 Measure(string s, float maxWidth)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            bool wrap = maxWidth > 0f && textWrappingMode != TextWrappingModes.NoWrap;
            var sizes = new Stack<float>();
            float size = fontSize, width = 0f, height = 0f, lineW = 0f, lineMax = 0f, breakAt = -1f, breakAfter = 0f;
            int lines = 0;
            void NewLine(bool paragraph)
            {
                width = Mathf.Max(width, lineW);
                height += LineHeight * (lineMax > 0f ? lineMax : size) + (lines > 0 ? lineSpacing * 0.01f * fontSize : 0f);
                if (paragraph) height += paragraphSpacing * 0.01f * fontSize;
                lines++; lineW = 0f; lineMax = 0f; breakAt = -1f;
            }
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                int close = richText && c == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i)
                {
                    string tag = s.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                    i = close;
                    if (tag == "br") NewLine(false);
                    else if (tag == "/size") size = sizes.Count > 0 ? sizes.Pop() : fontSize;
                    else if (tag.StartsWith("size="))
                    {
                        string v = tag.Substring(5).Trim('"');
                        bool pct = v.EndsWith("%"), rel = v.StartsWith("+") || v.StartsWith("-");
                        if (float.TryParse(v.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float n))
                        { sizes.Push(size); size = pct ? fontSize * n / 100f : rel ? fontSize + n : n; }
                    }
                    continue;
                }
                if (c == '\n') { NewLine(true); continue; }
                if (c == '\r') continue;
                float adv = size * (Advance + characterSpacing * 0.01f);
                if (wrap && c != ' ' && lineW > 0f && lineW + adv > maxWidth)
                {
                    float carry = breakAt >= 0f ? lineW - breakAfter : 0f;
                    if (breakAt >= 0f) lineW = breakAt;
                    NewLine(false);
                    lineW = carry;
                }
                if (c == ' ') { breakAt = lineW; breakAfter = lineW + adv; }
                lineW += adv;
                lineMax = Mathf.Max(lineMax, size);
            }
            NewLine(false);
            return new Vector2(width, height);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
