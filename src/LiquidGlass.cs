using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen
{
    /// <summary>The Liquid Glass menu body: the real world seen through the panel (GlassView,
    /// fed by GlassCam), a theme tint whose strength follows the frost level, a milky frost layer,
    /// a top sheen and a bright rim. Used by UiKit.Background in place of the usual glow,
    /// gradient, wallpaper and pattern layers.</summary>
    public static class LiquidGlass
    {
        /// <summary>Names for S.GlassFrost. GlassCam also lowers its texture resolution for the
        /// higher levels, which blurs the view.</summary>
        public static readonly string[] Frosts = { "Clear", "Frosted", "Heavy frost" };

        public static void Build(Transform parent, int w, int h)
        {
            Theme th = Themes.Current;
            float op = S.Opacity.Value;
            int frost = Mathf.Clamp(S.GlassFrost.Value, 0, 2);

            // The world view, clipped to the rounded panel.
            Image mask = UiKit.Img(parent, "glassMask", 0f, 0f, w, h, Gfx.Box(w, h, th.Radius, Color.white, Color.white, 0f, Color.clear), Color.white);
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var go = new GameObject("glassView", typeof(RectTransform));
            go.transform.SetParent(mask.transform, false);
            UiKit.Place((RectTransform)go.transform, 0f, 0f, w, h);
            GlassView view = go.AddComponent<GlassView>();
            view.raycastTarget = false;
            view.Opacity = op;

            // Theme tint: light at Clear, stronger as the frost thickens.
            float tint = new[] { 0.16f, 0.32f, 0.5f }[frost] * op;
            Color a = new Color(th.BgA.r, th.BgA.g, th.BgA.b, tint), b = new Color(th.BgB.r, th.BgB.g, th.BgB.b, tint);
            UiKit.Img(parent, "glassTint", 0f, 0f, w, h, Gfx.Box(w, h, th.Radius, a, b, 0f, Color.clear, th.HorizontalBg), Color.white);
            if (frost > 0)
            {
                Color milk = th.Light ? new Color(1f, 1f, 1f, 0.1f * frost * op) : new Color(0.85f, 0.88f, 0.95f, 0.06f * frost * op);
                UiKit.Img(parent, "glassFrost", 0f, 0f, w, h, Gfx.Box(w, h, th.Radius, milk, milk, 0f, Color.clear), Color.white);
            }

            // Sheen over the upper part, fading out downwards.
            int sheenH = Mathf.Max(1, (int)(h * 0.45f));
            UiKit.Img(parent, "glassSheen", 0f, 0f, w, sheenH, Gfx.Box(w, sheenH, th.Radius, new Color(1f, 1f, 1f, 0.2f * op), new Color(1f, 1f, 1f, 0f), 0f, Color.clear), Color.white);

            // Bright rim, with a faint accent line just inside it.
            UiKit.Img(parent, "glassRim", 0f, 0f, w, h, Gfx.Box(w, h, th.Radius, Color.clear, Color.clear, 1.5f, new Color(1f, 1f, 1f, 0.5f * op)), Color.white);
            UiKit.Img(parent, "glassRimAcc", 1.5f, 1.5f, w - 3, h - 3, Gfx.Box(w - 3, h - 3, Mathf.Max(0f, th.Radius - 1.5f), Color.clear, Color.clear, 1f, Themes.Fade(th.AccB, 0.35f * op)), Color.white);
        }
    }

    /// <summary>The see-through part of a Liquid Glass panel. It registers in Live, where GlassCam
    /// finds the newest active one and renders the world behind it, and shows GlassCam.Texture
    /// (flipped as GlassCam reports). Without the live view (S.GlassLive off, or no texture yet)
    /// it shows the background's average colour instead.</summary>
    public class GlassView : RawImage
    {
        public static readonly List<GlassView> Live = new List<GlassView>();

        public float Opacity = 1f;
        bool registered;

        // LateUpdate, not OnEnable/Awake: those are the UI base classes' own virtual methods.
        void LateUpdate()
        {
            if (!registered)
            {
                // Panels are rebuilt often, so entries of destroyed views are dropped here.
                Live.RemoveAll(v => v == null);
                Live.Add(this);
                registered = true;
            }
            GlassCam.Ensure();

            bool live = S.GlassLive.Value && GlassCam.Texture != null;
            Texture want = live ? GlassCam.Texture : null;
            if (texture != want) texture = want;
            var uv = new Rect(GlassCam.FlipX ? 1f : 0f, GlassCam.FlipY ? 1f : 0f, GlassCam.FlipX ? -1f : 1f, GlassCam.FlipY ? -1f : 1f);
            if (uvRect != uv) uvRect = uv;
            Color avg = GlassCam.Avg;
            Color c = live ? new Color(1f, 1f, 1f, Opacity) : new Color(avg.r, avg.g, avg.b, 0.55f * Opacity);
            if (color != c) color = c;
        }
    }
}
