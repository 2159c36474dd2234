// Stand-in for TMPro font assets (TMP_FontAsset, TMP_Settings) and ShaderUtilities: a font asset wraps a UnityEngine.Font.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        internal Font source;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public Texture2D atlasTexture { get; internal set; }

        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { source = font, name = font.name };

        // A dynamic asset over an OS font (which the OS substitutes when needed) adds every printable character;
        // control characters and lone surrogates are missing, and an asset without a source font adds nothing.
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new System.Text.StringBuilder();
            foreach (char c in characters) if (source == null || char.IsControl(c) || char.IsSurrogate(c)) missing.Append(c);
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset fallback;
        // The game ships one default SDF font asset; it is made on first use (and again after a reset destroyed it).
        public static TMP_FontAsset defaultFontAsset => fallback != null ? fallback : (fallback = new TMP_FontAsset { name = "LiberationSans SDF" });
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
    }
}
