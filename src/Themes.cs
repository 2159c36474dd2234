/*
 * Defines the data for menu themes, palettes and tag styles, plus a static registry that turns the
 * settings into one resolved Theme. Current picks a preset index, either by hashing AutoKey when
 * auto theming is on or from S.Preset. It rebuilds only when a key made from every setting it
 * reads changes. Resolve copies the chosen preset and then layers on, in order, a palette, a saved
 * custom theme, the single-field overrides, the hologram look and high contrast, so later steps
 * win. Saved custom themes live as one string in S.CustomThemes; CustomThemeList parses it on each
 * read and StoreCustom writes it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TorriFen
{
    /// <summary>All menu colors and traits of a theme.</summary>
    public class Theme
    {
        public string Name = "", Blurb = "";
        /// <summary>
        /// These defaults equal the dark values that Tone sets, so a preset that never calls Tone
        /// is already dark-toned.
        /// </summary>
        public Color BgA, BgB, AccA, AccB, Card = Themes.H("#000000", 0.28f), Btn = Themes.H("#FFFFFF", 0.1f), Text = Color.white, ActiveText = Color.white, Sub = Themes.H("#E9E3F5", 1f), Border = Themes.H("#FFFFFF", 0.15f);
        public float Radius = 22f, BtnRadius = 10f, BorderW = 1f, PatternAlpha = 0.08f;
        public bool Glow, Upper, HorizontalBg, TitleGradient, Light, BorderIsAccent, LiquidGlass, Flat;
        public int BgAnim;
        public MenuLayout Layout = MenuLayout.Sidebar;
        public BtnStyle Style = BtnStyle.Filled;
        public Pattern Pattern = TorriFen.Pattern.None;
        public ButtonShape Shape = ButtonShape.Rounded;
        public string Font = "";
        /// <summary>
        /// MemberwiseClone is shallow, but every field is a value type, an enum or an immutable
        /// string, so a copy can be edited without touching the preset in All.
        /// </summary>
        public Theme Copy() => (Theme)MemberwiseClone();
    }

    /// <summary>Named set of background and accent colors.</summary>
    public class Palette
    {
        public string Name;
        public Color BgA, BgB, AccA, AccB;
        /// <summary>
        /// Every colour is parsed at full alpha; Resolve carries over the preset's background alpha
        /// instead.
        /// </summary>
        public Palette(string n, string a, string b, string c, string d) { Name = n; BgA = Themes.H(a); BgB = Themes.H(b); AccA = Themes.H(c); AccB = Themes.H(d); }
    }

    /// <summary>Tag style (cosmetic only).</summary>
    public class TagTheme
    {
        public string Name = "", Blurb = "", Font = "";
        public TagBg Bg = TagBg.Pill;
        public Color BgA = Themes.H("#0F0618", 0.72f), BgB = Themes.H("#0F0618", 0.72f), Border = Color.clear;
        public Color NameCol = Color.white, InfoCol = Themes.H("#FFFFFF", .82f);
        public float Radius = -1f;
        public float BorderW;
        public float Outline;
        public int NameMode;
        public bool Badges, Upper, Glow, MatchMenu, Shine, AnimBorder;
    }

    /// <summary>Built-in presets, option lists and the resolved active theme.</summary>
    public static class Themes
    {
        /// <summary>Parses "#RRGGBB". Pure: Theme's field initialisers call it while All is built.</summary>
        public static Color H(string hex, float alpha = 1f)
        {
            // Reads the digits after any leading '#' as base 16 and throws FormatException on
            // anything else. For example, "#FF8000" gives r = 1, g = 128/255 ≈ 0.50 and b = 0.
            int v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f, alpha);
        }
        /// <summary>Multiplies the alpha by k.</summary>
        public static Color Fade(Color c, float k) { c.a = Mathf.Clamp01(c.a * k); return c; }
        /// <summary>
        /// Replaces the alpha rather than scaling it.
        /// </summary>
        static Color A(Color c, float a) { c.a = a; return c; }
        /// <summary>
        /// Rec. 601 luma weights, which sum to 1, so a grey's luminance equals its channel value.
        /// </summary>
        static float Lum(Color c) => .299f * c.r + .587f * c.g + .114f * c.b;

        // Text, card, button and border colours for a light or a dark background.
        static void Tone(Theme t, bool light)
        {
            // Also records the new lightness in Light, which Resolve compares before re-toning.
            t.Light = light;
            t.Text = light ? H("#1E1B2E") : Color.white;
            t.Sub = light ? H("#4A4560") : H("#E9E3F5");
            t.Card = light ? H("#FFFFFF", .45f) : H("#000000", .28f);
            t.Btn = light ? H("#000000", .07f) : H("#FFFFFF", .1f);
            t.Border = light ? H("#000000", .12f) : H("#FFFFFF", .15f);
        }
        // Text on the accent gradient: dark over bright accents.
        static void Ink(Theme t) => t.ActiveText = Lum(Color.Lerp(t.AccA, t.AccB, .5f)) > .6f ? H("#111018") : Color.white;

        /// <summary>
        /// Backgrounds get alpha 0.94 and accents stay opaque. Ink runs before f, so ActiveText
        /// follows the preset's own accents; f may still lower the background alpha afterwards.
        /// </summary>
        static Theme P(string n, string blurb, string a, string b, string c, string d, Action<Theme> f)
        {
            var t = new Theme { Name = n, Blurb = blurb, BgA = H(a, .94f), BgB = H(b, .94f), AccA = H(c), AccB = H(d) };
            Ink(t); f(t); return t;
        }

        /// <summary>Indexed by S.Preset; Chassis and MountainArt key their looks by these names.</summary>
        public static readonly Theme[] All =
        {
            P("Noir", "Pure black and white, nothing extra", "#0A0A0C", "#161618", "#F5F5F5", "#A1A1AA", t => { t.Flat = true; t.Radius = 14; t.BtnRadius = 8; t.Font = "Segoe UI"; }),
            P("Nebula", "Violet dust clouds and drifting stars", "#1B0B33", "#3B1366", "#E3A6FF", "#A855F7", t => { t.Glow = t.TitleGradient = true; t.Pattern = Pattern.Stars; t.BgAnim = 2; }),
            P("Frosted Glass", "Pale frosted panes, soft violet", "#F1EEFB", "#C9C2EC", "#8B5CF6", "#6366F1", t => { Tone(t, true); t.Style = BtnStyle.Glass; t.Radius = 26; t.BgA.a = t.BgB.a = .82f; }),
            P("Neon Synth", "Synthwave grid, pink and cyan glow", "#0A0410", "#1A0630", "#FF2FB3", "#00F0FF", t => { t.Glow = t.TitleGradient = t.Upper = t.BorderIsAccent = true; t.Pattern = Pattern.Grid; t.Style = BtnStyle.Outline; t.Layout = MenuLayout.Topbar; t.Font = "Bahnschrift"; }),
            P("Aurora", "Northern lights over a night sky", "#0F1A3A", "#2A1B5C", "#34D399", "#F472B6", t => { t.TitleGradient = t.HorizontalBg = true; t.BgAnim = 3; }),
            P("Midnight Minimal", "Quiet dark panel, one violet accent", "#0B0B12", "#12121C", "#A78BFA", "#8B5CF6", t => { t.Flat = true; t.Layout = MenuLayout.Minimal; t.Radius = 16; t.BtnRadius = 8; }),
            P("Cotton Candy", "Fluffy pink and lilac", "#FBCFE8", "#E9D5FF", "#F472B6", "#A78BFA", t => { Tone(t, true); t.Shape = ButtonShape.Bubble; t.Radius = 30; t.BtnRadius = 16; t.BgAnim = 5; t.Font = "Trebuchet MS"; }),
            P("Void Terminal", "Monospace console in the dark", "#050505", "#0D0D10", "#A78BFA", "#8B5CF6", t => { t.Flat = t.Upper = true; t.Pattern = Pattern.Scanlines; t.Style = BtnStyle.Outline; t.Shape = ButtonShape.Sharp; t.Radius = 4; t.BtnRadius = 2; t.Layout = MenuLayout.Compact; t.Font = "Consolas"; }),
            P("Galaxy", "Deep space blues with stars", "#070B24", "#1A1147", "#60A5FA", "#A78BFA", t => { t.Glow = true; t.Pattern = Pattern.Stars; t.BgAnim = 2; }),
            P("Vaporwave", "Retro pastel grid, 80s dreams", "#1F0B3A", "#5B1E6E", "#FF71CE", "#01CDFE", t => { t.TitleGradient = t.HorizontalBg = true; t.Pattern = Pattern.Grid; t.Layout = MenuLayout.Banner; t.Font = "Arial Black"; }),
            P("Ocean Depths", "Teal waves and rising bubbles", "#061A33", "#10356B", "#2DD4BF", "#0EA5E9", t => { t.Pattern = Pattern.Waves; t.BgAnim = 5; }),
            P("Mint Fresh", "Cool mint on white", "#E8FBF2", "#BFF0DA", "#34D399", "#10B981", t => { Tone(t, true); t.Shape = ButtonShape.Pill; t.Radius = 24; t.Layout = MenuLayout.Dock; }),
            P("Sunset Drive", "Orange to pink highway dusk", "#1E0B33", "#5B1F4A", "#FB923C", "#F43F5E", t => { t.TitleGradient = t.HorizontalBg = true; t.Pattern = Pattern.Stripes; t.BgAnim = 1; }),
            P("Crimson", "Blood red edges on black", "#120405", "#2A0A0D", "#EF4444", "#B91C1C", t => { t.BorderIsAccent = t.Upper = true; t.Shape = ButtonShape.CutCorner; t.Font = "Bahnschrift"; }),
            P("Gold Luxe", "Black and gold, serif type", "#0E0B08", "#1F1810", "#F5D68A", "#C9A24A", t => { t.BorderIsAccent = t.TitleGradient = true; t.Style = BtnStyle.Outline; t.Font = "Georgia"; }),
            P("Arctic", "Ice blue and snow white", "#F0FAFF", "#CFEFFF", "#38BDF8", "#0284C7", t => { Tone(t, true); t.Radius = 24; t.Pattern = Pattern.Hex; t.BgAnim = 4; }),
            P("Matcha", "Warm paper and tea green", "#F3EBDD", "#DCCBA8", "#7FA35B", "#5B7F3A", t => { Tone(t, true); t.Pattern = Pattern.Dots; t.Font = "Candara"; }),
            P("Lava", "Molten orange under dark rock", "#140606", "#2A0C05", "#FF8A1F", "#FF4A0A", t => { t.Glow = true; t.Pattern = Pattern.Hex; t.BgAnim = 4; }),
            P("Bubblegum Pop", "Loud pink, big round buttons", "#FFE4F1", "#FBCFE8", "#EC4899", "#DB2777", t => { Tone(t, true); t.Shape = ButtonShape.Bubble; t.Radius = 32; t.BtnRadius = 18; t.BgAnim = 5; t.Layout = MenuLayout.Pills; t.Font = "Comic Sans MS"; }),
            P("Monochrome", "Greyscale, sharp and flat", "#0E0E0E", "#1C1C1C", "#F5F5F5", "#A3A3A3", t => { t.Flat = t.Upper = true; t.Style = BtnStyle.Outline; t.Shape = ButtonShape.Sharp; t.Radius = 8; t.BtnRadius = 4; }),
            P("Retro Arcade", "Pixel-era cabinet colours", "#0A0A14", "#1A1A2E", "#FACC15", "#E11D48", t => { t.Upper = t.BorderIsAccent = true; t.Shape = ButtonShape.Sharp; t.Radius = t.BtnRadius = 0; t.BorderW = 2; t.Pattern = Pattern.Scanlines; t.Layout = MenuLayout.Grid; t.Font = "Courier New"; }),
            P("Rose Quartz", "Soft rose stone, glassy buttons", "#FFF1F5", "#F4B6C9", "#F472B6", "#DB2777", t => { Tone(t, true); t.Style = BtnStyle.Glass; t.Pattern = Pattern.Waves; t.Radius = 28; }),
            P("Blossom", "Cherry blossoms at dusk", "#2A0F22", "#4A1838", "#FFB7D5", "#F472B6", t => { t.Pattern = Pattern.Dots; t.BgAnim = 4; t.Font = "Segoe Print"; }),
            P("Deep Sea", "Bioluminescent cyan in the deep", "#031418", "#0B2B33", "#22D3EE", "#0891B2", t => { t.Glow = true; t.Pattern = Pattern.Waves; t.BgAnim = 5; t.Layout = MenuLayout.Rail; }),
            P("Cyberpunk", "Hazard yellow and chrome cyan", "#0D0D0D", "#1A1A05", "#FCEE0A", "#00F0FF", t => { t.Upper = t.BorderIsAccent = true; t.Shape = ButtonShape.CutCorner; t.Pattern = Pattern.Stripes; t.Layout = MenuLayout.Tablet; t.Font = "Bahnschrift"; }),
            P("Ember", "Glowing coals and sparks", "#140A06", "#3A2418", "#FFB347", "#FF2A10", t => { t.Glow = true; t.BgAnim = 4; }),
            P("Lilac Dream", "Dreamy lilac, pill buttons", "#F5EFFF", "#DCC8FF", "#A78BFA", "#8B5CF6", t => { Tone(t, true); t.Shape = ButtonShape.Pill; t.Radius = 28; t.BgAnim = 1; t.Layout = MenuLayout.Mirror; }),
            P("Emerald", "Polished jewel green", "#04140C", "#0B3B24", "#34D399", "#0F9D58", t => { t.TitleGradient = true; t.Pattern = Pattern.Hex; t.Font = "Cambria"; }),
            P("Neon Tokyo", "Rainy neon streets at night", "#07070C", "#14081F", "#FF2FB3", "#22D3EE", t => { t.Glow = t.Upper = t.BorderIsAccent = true; t.Pattern = Pattern.Grid; t.BgAnim = 6; t.Layout = MenuLayout.Wheel; }),
            P("Glass Prism", "Clear glass with a rainbow edge", "#F5F8FF", "#E8F0FF", "#60A5FA", "#F472B6", t => { Tone(t, true); t.Style = BtnStyle.Glass; t.TitleGradient = t.HorizontalBg = true; t.Pattern = Pattern.Hex; t.BgA.a = t.BgB.a = .8f; }),
            P("Toxic", "Radioactive lime on black", "#0A0F06", "#121A0A", "#A3FF12", "#4ADE80", t => { t.Glow = t.BorderIsAccent = true; t.Pattern = Pattern.Hex; t.Font = "Consolas"; }),
            P("Royal Velvet", "Deep purple velvet and gold", "#1A0529", "#3B0A57", "#E8C36A", "#B8892E", t => { t.Upper = t.TitleGradient = true; t.Font = "Palatino Linotype"; }),
            P("Liquid Glass", "See-through glass that bends the world", "#1B2233", "#0E1320", "#9CC2FF", "#5B8CFF", t => { t.LiquidGlass = true; t.Style = BtnStyle.Glass; t.Shape = ButtonShape.Pill; t.Radius = 30; t.BgA.a = t.BgB.a = .35f; }),
        };
        /// <summary>
        /// Parallel to All, so a name's index is the value stored in S.Preset.
        /// </summary>
        public static readonly string[] Names = All.Select(t => t.Name).ToArray();

        // S.Palette: 0 keeps the preset's colours, n picks palettes[n - 1].
        static readonly Palette[] palettes =
        {
            new Palette("Violet", "#140A24", "#2A1150", "#C084FC", "#8B5CF6"),
            new Palette("Ocean", "#04192E", "#0B3A5E", "#38BDF8", "#0EA5E9"),
            new Palette("Forest", "#07170E", "#12351F", "#86EFAC", "#22C55E"),
            new Palette("Sunset", "#1F0A1A", "#4A1530", "#FDBA74", "#F43F5E"),
            new Palette("Rose", "#1F0A14", "#3D1028", "#F9A8D4", "#EC4899"),
            new Palette("Gold", "#120E08", "#2A2010", "#FDE68A", "#D4A017"),
            new Palette("Cherry", "#1A0508", "#3A0A10", "#FCA5A5", "#DC2626"),
            new Palette("Teal", "#041A1A", "#0A3535", "#5EEAD4", "#14B8A6"),
            new Palette("Lime", "#0B1205", "#1A2A0A", "#D9F99D", "#84CC16"),
            new Palette("Mono", "#0C0C0C", "#1E1E1E", "#FAFAFA", "#A1A1AA"),
            new Palette("Ice", "#F0F9FF", "#DBEAFE", "#60A5FA", "#2563EB"),
            new Palette("Peach", "#FFF7ED", "#FED7AA", "#FB923C", "#EA580C"),
        };
        /// <summary>
        /// Index 0 is "Preset" because S.Palette 0 keeps the preset colours, and n picks palettes[n
        /// - 1].
        /// </summary>
        public static readonly string[] PaletteNames = new[] { "Preset" }.Concat(palettes.Select(p => p.Name)).ToArray();
        // Offset lists: the setting stores index - 1, so -1 ("Preset") keeps the preset's value.
        public static readonly string[] PatternNames = { "Preset", "None", "Dots", "Grid", "Scanlines", "Stars", "Stripes", "Waves", "Hex" };
        /// <summary>
        /// A stored value v selects the pair at corners[v * 2]; "Sharp" (stored 0) gives Radius 4
        /// and BtnRadius 2, and "Extra round" (stored 3) gives 32 and 18.
        /// </summary>
        public static readonly string[] CornerNames = { "Preset", "Sharp", "Soft", "Round", "Extra round" };
        static readonly float[] corners = { 4, 2, 12, 6, 22, 10, 32, 18 };   // Radius, BtnRadius per corner choice
        /// <summary>
        /// The stored value, offset by one, is cast straight to BtnStyle in Resolve.
        /// </summary>
        public static readonly string[] BtnStyleNames = { "Preset", "Filled", "Outline", "Gradient", "Glass" };
        public static readonly string[] OnOffPreset = { "Preset", "Off", "On" };
        public static readonly string[] ShapeNames = { "Preset", "Rounded", "Sharp", "Pill", "Cut corner", "Bubble" };
        /// <summary>
        /// Current only checks whether S.AutoTheme is above zero; the map or hour choice is carried
        /// by AutoKey itself.
        /// </summary>
        public static readonly string[] AutoThemeNames = { "Off", "By map", "By time of day" };
        public static readonly string[] HoloTintNames = { "Classic blue", "Theme", "Green", "Red", "Purple" };
        /// <summary>
        /// Slot 1 is never read: Tint returns the theme accent for that setting, and the clamp
        /// cannot land on 1 for any other value.
        /// </summary>
        static readonly Color[] holoTints = { H("#4CC9FF"), default, H("#4ADE80"), H("#FF4D5E"), H("#B47CFF") };
        public static readonly string[] NameModes = { "Preset", "Their color", "Theme gradient", "White", "Rainbow", "By platform", "Fixed color" };

        static TagTheme Tag(string n, string blurb, TagBg bg, int mode, Action<TagTheme> f)
        {
            var t = new TagTheme { Name = n, Blurb = blurb, Bg = bg, NameMode = mode };
            // The initialisers set the defaults first, and f then overrides only the fields it
            // names.
            f(t); return t;
        }
        static readonly TagTheme[] tags =
        {
            Tag("Classic", "Dark pill, name in their colour", TagBg.Pill, 0, t => { }),
            Tag("Badges", "Card with coloured info badges", TagBg.Card, 0, t => { t.Radius = 10; t.Badges = true; t.BorderW = 1; t.Border = H("#FFFFFF", .2f); }),
            Tag("Match menu", "Follows your menu theme", TagBg.Card, 1, t => { t.MatchMenu = t.Badges = true; t.Radius = 14; t.BorderW = 1.5f; }),
            Tag("Minimal", "Floating text, no plate", TagBg.None, 0, t => { t.Outline = .25f; t.Glow = true; }),
            Tag("Bubble", "Round candy bubble", TagBg.Bubble, 2, t => { t.BgA = t.BgB = H("#EC4899", .85f); t.Badges = t.Shine = true; }),
            Tag("Banner", "Gradient ribbon, bold caps", TagBg.Banner, 2, t => { t.BgA = H("#7C3AED", .85f); t.BgB = H("#EC4899", .85f); t.Radius = 6; t.Upper = t.Shine = true; t.Font = "Bahnschrift"; }),
            Tag("Glass", "Frosted glass plate", TagBg.Glass, 2, t => { t.BgA = H("#FFFFFF", .18f); t.BgB = H("#FFFFFF", .08f); t.Border = H("#FFFFFF", .45f); t.BorderW = 1.5f; t.Shine = true; }),
            Tag("Underline", "Theme gradient name over a line", TagBg.Underline, 1, t => { t.Outline = .2f; t.Upper = true; t.Border = H("#FFFFFF", .6f); t.BorderW = 2; }),
            Tag("Neon", "Rainbow name in an animated frame", TagBg.Card, 3, t => { t.BgA = t.BgB = H("#05010A", .8f); t.Radius = 12; t.Border = H("#FF2FB3"); t.BorderW = 2; t.Glow = t.AnimBorder = true; t.Font = "Bahnschrift"; }),
            Tag("Terminal", "Green monospace readout", TagBg.Card, 5, t => { t.BgA = t.BgB = H("#000000", .85f); t.Radius = 2; t.NameCol = H("#4ADE80"); t.InfoCol = H("#86EFAC"); t.Upper = true; t.Font = "Consolas"; }),
        };
        public static readonly string[] TagNames = tags.Select(t => t.Name).ToArray();
        /// <summary>
        /// Clamps the setting, so a value out of range shows the first or last tag style instead of
        /// throwing.
        /// </summary>
        public static TagTheme CurrentTag => tags[Mathf.Clamp(S.TagPreset.Value, 0, tags.Length - 1)];

        /// <summary>
        /// Exact, case-sensitive match; any other platform string gets neutral grey.
        /// </summary>
        public static Color PlatformColor(string platform) => platform == "STEAM" ? H("#66C0F4") : platform == "QUEST" ? H("#4ADE80") : platform == "OCULUS PC" ? H("#C084FC") : H("#9CA3AF");
        public static readonly Color ModsColor = H("#FBBF24"), TaggedColor = H("#FF7A1A");

        /// <summary>Set by Tracker: "" (off), the map name or "hour" + H; picks the auto preset.</summary>
        public static string AutoKey { get; set; } = "";
        /// <summary>Set while the watch or holo hologram is shown; Current then gives the hologram look.</summary>
        public static bool Holo { get; set; }
        /// <summary>
        /// Any non-negative S.LayoutOverride value wins; -1 or lower follows the resolved theme.
        /// </summary>
        public static MenuLayout Layout => S.LayoutOverride.Value >= 0 ? (MenuLayout)S.LayoutOverride.Value : Current.Layout;
        /// <summary>Opaque hologram tint by S.HoloTint; 1 is the theme's accent.</summary>
        public static Color HoloColor => Tint(Current.AccB);
        /// <summary>
        /// Setting 1 uses the given accent at full alpha; any other value is clamped into the
        /// table, so too-low values give slot 0 and too-high values give slot 4.
        /// </summary>
        static Color Tint(Color accent) => S.HoloTint.Value == 1 ? A(accent, 1f) : holoTints[Mathf.Clamp(S.HoloTint.Value, 0, holoTints.Length - 1)];

        static string key;
        /// <summary>
        /// The resolved theme and the key it was built for. Both are shared statics, so every
        /// caller gets the same instance.
        /// </summary>
        static Theme cur;
        /// <summary>
        /// The resolved theme, cached on the values of every setting it reads. Callers must not
        /// change it.
        /// </summary>
        public static Theme Current
        {
            get
            {
                // When S.Preset is null, the first preset is returned directly, with no overrides
                // and no caching.
                if (S.Preset == null) return All[0];
                // AutoKey only counts when auto theming is on and the key is non-empty; otherwise
                // S.Preset is clamped into range.
                int p = S.AutoTheme.Value > 0 && !string.IsNullOrEmpty(AutoKey) ? Pick(AutoKey) : Mathf.Clamp(S.Preset.Value, 0, All.Length - 1);
                int ct = S.CustomTheme.Value;
                // The custom theme string is part of the key only while a custom theme is
                // selected, so edits made while none is chosen do not force a rebuild.
                string k = string.Join("|", p, S.Palette.Value, ct, ct >= 0 ? S.CustomThemes.Value : "", S.Pattern.Value, S.Corners.Value, S.BtnStyleOv.Value,
                    S.GlowOv.Value, S.TitleGrad.Value, S.BtnShape.Value, S.BgAnim.Value, S.MenuFont.Value, S.HighContrast.Value, Holo, S.HoloTint.Value);
                // Resolve runs before key is stored, so if Resolve throws, the next read tries
                // again.
                if (k != key) { cur = Resolve(p); key = k; }
                return cur;
            }
        }
        // A stable hash (string.GetHashCode changes between runs), so a map keeps its theme.
        static int Pick(string s) { uint h = 17; foreach (char c in s) h = h * 31 + c; return (int)(h % (uint)All.Length); }

        /// <summary>
        /// Each block below overwrites fields set by the blocks before it, so this order decides
        /// precedence.
        /// </summary>
        static Theme Resolve(int p)
        {
            var t = All[p].Copy();
            int v = S.Palette.Value;
            // A value of 0 or a value past the end of the list keeps the preset colours.
            if (v > 0 && v <= palettes.Length)
            {
                var pl = palettes[v - 1];
                // Background alpha is kept from the preset, so translucent presets such as Frosted
                // Glass stay see-through with any palette.
                t.BgA = A(pl.BgA, t.BgA.a); t.BgB = A(pl.BgB, t.BgB.a); t.AccA = pl.AccA; t.AccB = pl.AccB;
                // Re-tones when the palette's brightness disagrees with the preset. For example,
                // Ice's background has luminance of about 0.97, which is above 0.6, so a dark
                // preset such as Nebula switches to light text and cards.
                if (Lum(pl.BgA) > .6f != t.Light) Tone(t, !t.Light);
                Ink(t);
            }
            v = S.CustomTheme.Value;
            // The list is parsed only when a custom theme is selected; otherwise cl stays null and
            // the short-circuit below never reads cl.Count.
            var cl = v >= 0 ? CustomThemeList : null;
            if (v >= 0 && v < cl.Count)
            {
                var c = cl[v];
                // Unlike a palette, a custom theme also replaces the background alpha.
                t.BgA = c.BgA; t.BgB = c.BgB; t.AccA = c.AccA; t.AccB = c.AccB;
                if (c.Light != t.Light) Tone(t, c.Light);
                Ink(t);
            }
            if (S.Pattern.Value >= 0) t.Pattern = (Pattern)S.Pattern.Value;
            // Values above 3 are clamped to the last pair. For example, a value of 2 gives i = 4,
            // which means Radius 22 and BtnRadius 10.
            if (S.Corners.Value >= 0) { int i = Mathf.Min(S.Corners.Value, 3) * 2; t.Radius = corners[i]; t.BtnRadius = corners[i + 1]; }
            if (S.BtnStyleOv.Value >= 0) t.Style = (BtnStyle)S.BtnStyleOv.Value;
            if (S.GlowOv.Value >= 0) t.Glow = S.GlowOv.Value == 1;
            if (S.TitleGrad.Value >= 0) t.TitleGradient = S.TitleGrad.Value == 1;
            if (S.BtnShape.Value >= 0) t.Shape = (ButtonShape)S.BtnShape.Value;
            if (S.BgAnim.Value >= 0) t.BgAnim = S.BgAnim.Value;
            // "Preset" is the value that keeps the preset's font.
            if (S.MenuFont.Value != "Preset") t.Font = S.MenuFont.Value;
            // Runs after every colour override, so the border uses the final AccB, forced opaque
            // and then faded to 60 % alpha.
            if (t.BorderIsAccent) t.Border = Fade(A(t.AccB, 1f), .6f);
            if (Holo)
            {
                // Translucent panel lit by the tint; "Theme" keeps the accents and tints with AccB.
                Color h = Tint(t.AccB);
                // With a fixed tint, AccB becomes the tint and AccA is 35 % of the way toward
                // white; with "Theme", the accents stay and only the panels take the tint.
                if (S.HoloTint.Value != 1) { t.AccA = Color.Lerp(h, Color.white, .35f); t.AccB = h; }
                // Backgrounds are near-black, 22 % and 10 % of the way toward the tint, at alpha
                // 0.55 and 0.4.
                t.BgA = A(Color.Lerp(Color.black, h, .22f), .55f); t.BgB = A(Color.Lerp(Color.black, h, .1f), .4f);
                t.Card = Fade(h, .1f); t.Btn = Fade(h, .14f); t.Border = Fade(h, .55f);
                t.Text = Color.Lerp(h, Color.white, .8f); t.Sub = Color.Lerp(h, Color.white, .55f);
                // The hologram panels are dark, so Light is cleared; a high-contrast pass that
                // follows therefore picks its dark variant.
                t.Light = t.LiquidGlass = false;
                Ink(t);
            }
            // Runs last, so it overrides palette, custom and hologram colours, but it keeps the
            // accents.
            if (S.HighContrast.Value)
            {
                // Solid background, pure text, accent borders, no pattern or see-through glass.
                bool l = t.Light;
                t.BgA = t.BgB = l ? Color.white : Color.black;
                t.Text = l ? Color.black : Color.white; t.Sub = l ? H("#222222") : H("#F0F0F0");
                t.Card = l ? H("#000000", .08f) : H("#FFFFFF", .1f); t.Btn = l ? H("#000000", .12f) : H("#FFFFFF", .16f);
                t.Border = A(t.AccB, 1f); t.BorderW = Mathf.Max(t.BorderW, 2f);
                t.Pattern = Pattern.None; t.LiquidGlass = false;
            }
            return t;
        }

        /// <summary>A saved user theme (Theme editor).</summary>
        public class Custom
        {
            public string Name;
            public Color BgA, BgB, AccA, AccB;
            public bool Light;
        }

        /// <summary>
        /// A fresh list parsed from S.CustomThemes on each read. Format: entries joined by ";",
        /// each "name|BgA|BgB|AccA|AccB|light" with the name URI-escaped (so ";", "|", spaces and
        /// "!" survive), colours as "r,g,b,a" invariant floats and light as 1/0. Bad entries are skipped.
        /// </summary>
        public static List<Custom> CustomThemeList
        {
            get
            {
                var l = new List<Custom>();
                // A null setting counts as empty, and empty segments such as those from ";;" are
                // dropped.
                foreach (var e in (S.CustomThemes.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = e.Split('|');
                    // Entries with fewer than six fields are skipped; fields beyond the sixth are
                    // ignored.
                    if (f.Length < 6) continue;
                    // Light is true only for the exact text "1".
                    try { l.Add(new Custom { Name = Uri.UnescapeDataString(f[0]), BgA = C(f[1]), BgB = C(f[2]), AccA = C(f[3]), AccB = C(f[4]), Light = f[5] == "1" }); }
                    catch (FormatException) { }
                    catch (IndexOutOfRangeException) { }
                }
                // Editing the returned list changes nothing until it is passed to StoreCustom.
                return l;
            }
        }
        /// <summary>
        /// Replaces the whole setting, and a null name is stored as empty.
        /// </summary>
        public static void StoreCustom(List<Custom> list) => S.CustomThemes.Value = string.Join(";", list.Select(c =>
            string.Join("|", Uri.EscapeDataString(c.Name ?? ""), C(c.BgA), C(c.BgB), C(c.AccA), C(c.AccB), c.Light ? "1" : "0")));
        /// <summary>
        /// The round-trip "R" format and the invariant culture let C(string) read back the same
        /// floats, and they keep decimal commas from colliding with the component separator.
        /// </summary>
        static string C(Color c) => string.Join(",", new[] { c.r, c.g, c.b, c.a }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        static Color C(string s)
        {
            var f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // The alpha is optional and defaults to opaque; components past the fourth are
            // ignored.
            return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
        }
    }
}
