using UnityEngine;

namespace TorriFen
{
    /// <summary>All menu colors and traits of a theme.</summary>
    public class Theme
    {
        public string Name = "", Blurb = "";
        /// <summary>
        /// Card, button, sub and border colours have defaults; a theme only needs to set its
        /// background and accent colours.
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
        /// Shallow copy: value fields are independent, but the copy shares the same string
        /// instances.
        /// </summary>
        public Theme Copy() => (Theme)MemberwiseClone();
    }

    /// <summary>Named set of background and accent colors.</summary>
    public class Palette
    {
        public string Name;
        public Color BgA, BgB, AccA, AccB;
        /// <summary>
        /// Arguments go in order: background A, background B, accent A, accent B. All are hex
        /// strings read by Themes.H.
        /// </summary>
        public Palette(string n, string a, string b, string c, string d) { Name = n; BgA = Themes.H(a); BgB = Themes.H(b); AccA = Themes.H(c); AccB = Themes.H(d); }
    }

    /// <summary>Tag style (cosmetic only).</summary>
    public class TagTheme
    {
        public string Name = "", Blurb = "", Font = "";
        public TagBg Bg = TagBg.Pill;
        /// <summary>
        /// Both background colours start the same, so a tag has a flat fill unless BgB is set.
        /// </summary>
        public Color BgA = Themes.H("#0F0618", 0.72f), BgB = Themes.H("#0F0618", 0.72f), Border = Color.clear;
        public Color NameCol = Color.white, InfoCol = Themes.H("#FFFFFF", .82f);
        /// <summary>
        /// -1 acts as an unset marker, unlike the menu themes, which default to 22.
        /// </summary>
        public float Radius = -1f;
        public float BorderW;
        public float Outline;
        public int NameMode;
        public bool Badges, Upper, Glow, MatchMenu, Shine, AnimBorder;
    }
}
