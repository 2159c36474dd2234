/*
 * Builds layered mountain backdrops as textures. Resolve picks a scene index and a Mood from the
 * equipped Theme and the intro settings. Build then either returns the user's PNG as a single
 * full-depth layer, or asks Scene for a far-to-near list of Layer height profiles and turns each
 * one into a texture with Render. Height profiles come from one-dimensional slices of 2D gradient
 * noise (Fbm, Ridged) plus shaped features, trees and buildings, and every generator is seeded
 * with fixed values, so the same inputs always give the same art. Built results are cached by
 * scene, style and mood colors, and the custom image is cached separately by its file write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TorriFen
{
    /// <summary>Procedural mountain-range backdrops for the intro card. 360x230 RGBA textures built
    /// in code from summed fractal ridge noise, with hand-shaped hero features on some ranges
    /// (a Fuji cone, snowcaps, the Matterhorn, city windows) and depth fog behind them. Every
    /// mountain column is one ridge height. Scene 6 is the user's own
    /// BepInEx/config/ElvomexIntro.png, loaded untouched and reloaded when the file changes.</summary>
    public static class MountainArt
    {
        /// <summary>
        /// Index 0 means the equipped theme chooses the scene through PresetLook. Any other index n
        /// maps to case n-1 of Scene, so "Custom image" (7) becomes scene 6, which Build treats as
        /// the user's file.
        /// </summary>
        public static readonly string[] Scenes = { "Match preset", "Mt. Fuji", "Alpine range", "Matterhorn",
            "Desert mesas", "Pine forest", "City skyline", "Custom image" };
        /// <summary>
        /// Indices map straight onto MoodFor's cases. Index 0 defers to PresetLook, and index 1
        /// ("Theme colors") falls through to MoodFor's default case, which derives its colors from
        /// the theme.
        /// </summary>
        public static readonly string[] Moods = { "Match preset", "Theme colors", "Night", "Dusk", "Dawn",
            "Golden hour", "Daylight", "Neon", "Aurora", "Blood moon", "Ocean", "Toxic", "Monochrome", "Sakura" };
        /// <summary>
        /// Render reads these indices directly: 0 allows snow with flat fog color, 1 adds slope
        /// lighting but suppresses snow, and 2 adds both slope lighting and noise-faceted rock
        /// shading.
        /// </summary>
        public static readonly string[] Styles = { "Snowcap", "Silhouette", "Shaded" };
        public static readonly string[] Speeds = { "Slow", "Normal", "Fast" };

        /// <summary>User's own mountain photo/illustration, dropped in BepInEx/config/ElvomexIntro.png.
        /// Used when the Custom image scene is chosen.</summary>
        public static string CustomPath
        {
            // Paths.ConfigPath is BepInEx's config folder, so the image sits next to the plugin's
            // config files.
            get { return Path.Combine(Paths.ConfigPath, "ElvomexIntro.png"); }
        }

        /// <summary>
        /// Texture width and height in pixels. Every ridge array has SW entries, and each entry is
        /// a height in pixels measured up from the texture's bottom row.
        /// </summary>
        public const int SW = 360, SH = 230;

        /// <summary>
        /// Layers and Depth are parallel arrays ordered far to near. Depth runs from small values
        /// for distant ranges up to 1 for the nearest one.
        /// </summary>
        public class Result { public Texture2D[] Layers; public float[] Depth; }

        // Sky look per built-in theme - scene + mood (keyed off the built-in theme names).
        private static readonly Dictionary<string, int[]> PresetLook = new Dictionary<string, int[]>
        {
            { "Noir", new[] { 0, 12 } },            { "Nebula", new[] { 1, 1 } },
            { "Frosted Glass", new[] { 2, 4 } },    { "Neon Synth", new[] { 5, 7 } },
            { "Aurora", new[] { 1, 8 } },           { "Midnight Minimal", new[] { 0, 2 } },
            { "Cotton Candy", new[] { 0, 13 } },    { "Void Terminal", new[] { 5, 11 } },
            { "Galaxy", new[] { 1, 2 } },           { "Vaporwave", new[] { 3, 3 } },
            { "Ocean Depths", new[] { 0, 10 } },    { "Mint Fresh", new[] { 4, 4 } },
            { "Sunset Drive", new[] { 3, 5 } },     { "Crimson", new[] { 2, 9 } },
            { "Gold Luxe", new[] { 3, 5 } },        { "Arctic", new[] { 2, 6 } },
            { "Matcha", new[] { 4, 6 } },           { "Lava", new[] { 0, 9 } },
            { "Bubblegum Pop", new[] { 0, 13 } },   { "Monochrome", new[] { 1, 12 } },
            { "Retro Arcade", new[] { 5, 7 } },     { "Rose Quartz", new[] { 0, 4 } },
            { "Blossom", new[] { 0, 13 } },         { "Deep Sea", new[] { 4, 10 } },
            { "Cyberpunk", new[] { 5, 7 } },        { "Ember", new[] { 3, 9 } },
            { "Lilac Dream", new[] { 0, 3 } },      { "Emerald", new[] { 4, 8 } },
            { "Neon Tokyo", new[] { 5, 7 } },       { "Glass Prism", new[] { 2, 8 } },
            { "Liquid Glass", new[] { 0, 6 } },     { "Toxic", new[] { 4, 11 } },
            { "Royal Velvet", new[] { 1, 3 } },
        };

        /// <summary>
        /// Keyed by the string that Build assembles. An entry whose first texture has been
        /// destroyed counts as missing and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Result> cache = new Dictionary<string, Result>();

        /// <summary>
        /// Last successfully decoded custom image, together with the UTC write time of the file it
        /// came from.
        /// </summary>
        private static Texture2D customTex;
        private static DateTime customStamp;
        private static Texture2D LoadCustom()
        {
            // Any I/O or decode exception is swallowed and reported as null, which callers treat
            // as "no custom image".
            try
            {
                if (!File.Exists(CustomPath)) return null;
                var stamp = File.GetLastWriteTimeUtc(CustomPath);
                // An unchanged write time reuses the existing texture, so polling this every frame
                // does not re-read the file.
                if (customTex != null && stamp == customStamp) return customTex;
                var bytes = File.ReadAllBytes(CustomPath);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // real dimensions.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = "ElvomexIntroCustom";
                // If decoding fails, the new texture is destroyed but customStamp is left
                // unchanged, so a bad file is read and decoded again on every call until it
                // changes or becomes valid.
                if (!ImageConversion.LoadImage(t, bytes)) { UnityEngine.Object.Destroy(t); return null; }
                // The texture of the file's earlier version is superseded.
                if (customTex != null) UnityEngine.Object.Destroy(customTex);
                customTex = t; customStamp = stamp;
                return t;
            }
            catch { return null; }
        }

        /// <summary>Status line for the pipe card: whether the custom file is detected.</summary>
        public static string CustomStatus
        {
            get
            {
                // Calling LoadCustom here also loads or refreshes the texture as a side effect of
                // reading the status text.
                if (!File.Exists(CustomPath)) return "Put ElvomexIntro.png in BepInEx\\config";
                return LoadCustom() != null ? "ElvomexIntro.png loaded" : "ElvomexIntro.png isn't a real PNG";
            }
        }

        /// <summary>Base scene + ink mood for the current intro settings and equipped theme.</summary>
        public static void Resolve(Theme th, out int scene, out Mood mood)
        {
            // An unknown or null theme name falls back to {0, 1}: Mt. Fuji with colors derived
            // from the theme.
            if (!PresetLook.TryGetValue(th.Name ?? "", out var look)) look = new[] { 0, 1 };
            // Setting value 0 takes the preset scene. Otherwise the index is shifted down by one,
            // so setting 2 ("Alpine range") yields scene 1.
            int s = Mathf.Clamp(S.IntroScene.Value, 0, Scenes.Length - 1);
            scene = s == 0 ? look[0] : s - 1;
            int m = Mathf.Clamp(S.IntroMood.Value, 0, Moods.Length - 1);
            // Mood settings are not shifted, because MoodFor's case numbers match the Moods
            // indices.
            int moodIdx = m == 0 ? look[1] : m;
            mood = MoodFor(moodIdx, th);
        }

        /// <summary>Renders (and caches) a scene's layer textures. Scene 6 is the user's own
        /// ElvomexIntro.png, loaded and shown untouched.</summary>
        public static Result Build(Theme th, Mood mood, int scene)
        {
            // The custom image bypasses rendering and the layer cache. If it is missing or not
            // decodable, the Mt. Fuji scene is drawn instead.
            if (scene == 6)
            {
                var file = LoadCustom();
                if (file != null)
                    return new Result { Layers = new[] { file }, Depth = new[] { 1f } };
                scene = 0;
            }
            // Clamped to the three entries of Styles, which Render interprets.
            int style = Mathf.Clamp(S.IntroStyle.Value, 0, 2);
            // The key combines scene, style and four of the mood's colors. Vector3 values appear
            // in the key through their string form.
            string key = scene + "|" + style + "|" + mood.Top + "|" + mood.Hor + "|" + mood.Near + "|" + mood.Win;
            // Unity's overloaded null check reports destroyed textures as null, which forces a
            // rebuild here.
            if (cache.TryGetValue(key, out var cached) && cached.Layers[0] != null) return cached;
            // Scene returns layers in far-to-near order, and the loop preserves that order in
            // Result.
            var defs = Scene(scene);
            var r = new Result { Layers = new Texture2D[defs.Count], Depth = new float[defs.Count] };
            for (int i = 0; i < defs.Count; i++)
            {
                r.Layers[i] = Render(defs[i], style, mood);
                r.Depth[i] = defs[i].D;
            }
            cache[key] = r;
            return r;
        }

        /// <summary>
        /// Colors are 0–255 RGB stored in Vector3. Stars is a 0–1 amount. Win appears only in some
        /// moods, and the default case builds every field from the theme's colors.
        /// </summary>
        private static Mood MoodFor(int idx, Theme th)
        {
            switch (idx)
            {
                case 2: // Night
                    return new Mood
                    {
                        Top = V(6, 8, 20), Hor = V(28, 34, 70), Glow = V(120, 140, 220), Near = V(6, 7, 14),
                        Moon = V(190, 200, 235), SnowLit = V(225, 230, 245), SnowShade = V(110, 120, 165), Stars = 1,
                    };
                case 3: // Dusk
                    return new Mood
                    {
                        Top = V(20, 14, 48), Hor = V(190, 90, 120), Glow = V(255, 150, 120), Near = V(22, 12, 30),
                        Moon = V(255, 190, 170), SnowLit = V(255, 215, 215), SnowShade = V(140, 110, 160), Stars = .6f,
                    };
                case 4: // Dawn
                    return new Mood
                    {
                        Top = V(40, 50, 100), Hor = V(250, 175, 150), Glow = V(255, 210, 170), Near = V(40, 35, 60),
                        Moon = V(255, 220, 200), SnowLit = V(255, 240, 235), SnowShade = V(160, 150, 190), Stars = .25f,
                    };
                case 5: // Golden hour
                    return new Mood
                    {
                        Top = V(60, 70, 130), Hor = V(255, 170, 80), Glow = V(255, 200, 110), Near = V(45, 28, 30),
                        Moon = V(255, 200, 140), SnowLit = V(255, 235, 200), SnowShade = V(170, 130, 140), Stars = 0,
                    };
                case 6: // Daylight
                    return new Mood
                    {
                        Top = V(70, 130, 210), Hor = V(185, 215, 240), Glow = V(255, 250, 235), Near = V(40, 60, 85),
                        Moon = V(255, 255, 250), SnowLit = V(250, 252, 255), SnowShade = V(160, 180, 210), Stars = 0,
                    };
                case 7: // Neon
                    return new Mood
                    {
                        Top = V(12, 4, 30), Hor = V(120, 20, 110), Glow = V(255, 60, 200), Near = V(10, 4, 22),
                        Moon = V(120, 220, 255), SnowLit = V(200, 240, 255), SnowShade = V(120, 80, 200),
                        Win = V(80, 230, 255), Stars = .5f,
                    };
                case 8: // Aurora
                    return new Mood
                    {
                        Top = V(4, 14, 26), Hor = V(20, 70, 80), Glow = V(80, 255, 180), Near = V(4, 10, 16),
                        Moon = V(160, 255, 220), SnowLit = V(210, 255, 240), SnowShade = V(90, 140, 150), Stars = 1,
                    };
                case 9: // Blood moon
                    return new Mood
                    {
                        Top = V(18, 4, 6), Hor = V(110, 20, 20), Glow = V(255, 80, 50), Near = V(14, 4, 6),
                        Moon = V(255, 120, 90), SnowLit = V(255, 200, 190), SnowShade = V(140, 70, 80), Stars = .6f,
                    };
                case 10: // Ocean
                    return new Mood
                    {
                        Top = V(2, 16, 34), Hor = V(20, 90, 130), Glow = V(90, 210, 255), Near = V(3, 14, 26),
                        Moon = V(170, 230, 255), SnowLit = V(220, 245, 255), SnowShade = V(90, 140, 180), Stars = .7f,
                    };
                case 11: // Toxic
                    return new Mood
                    {
                        Top = V(4, 14, 6), Hor = V(50, 90, 20), Glow = V(170, 255, 60), Near = V(4, 12, 6),
                        Moon = V(200, 255, 140), SnowLit = V(230, 255, 210), SnowShade = V(100, 140, 90),
                        Win = V(190, 255, 90), Stars = .6f,
                    };
                case 12: // Monochrome
                    return new Mood
                    {
                        Top = V(10, 10, 12), Hor = V(70, 70, 76), Glow = V(220, 220, 230), Near = V(8, 8, 10),
                        Moon = V(230, 230, 235), SnowLit = V(240, 240, 240), SnowShade = V(130, 130, 135), Stars = .8f,
                    };
                case 13: // Sakura
                    return new Mood
                    {
                        Top = V(60, 30, 70), Hor = V(250, 170, 200), Glow = V(255, 200, 225), Near = V(60, 30, 55),
                        Moon = V(255, 220, 235), SnowLit = V(255, 245, 250), SnowShade = V(190, 150, 185), Stars = .3f,
                    };
                // Mixing with zero darkens a color. For example, a bgA of (100, 80, 200) mixed
                // 0.55 toward black gives Top = (45, 36, 90).
                default: // Match preset: built from the equipped theme's own colors
                {
                    // Themes.Fade(..., 1) is applied to the background colors before they are
                    // converted to the 0–255 scale.
                    var bgA = V(Themes.Fade(th.BgA, 1)); var bgB = V(Themes.Fade(th.BgB, 1));
                    var acA = V(th.AccA); var acB = V(th.AccB);
                    return new Mood
                    {
                        Top = Mix(bgA, Vector3.zero, .55f),
                        Hor = Mix(bgB, acA, .18f),
                        Glow = Mix(acB, new Vector3(255, 255, 255), .25f),
                        Near = Mix(Mix(bgA, Vector3.zero, .62f), acA, .06f),
                        Moon = V(205, 210, 232), SnowLit = V(236, 236, 246),
                        SnowShade = Mix(V(140, 150, 190), acA, .12f),
                        Win = Mix(V(255, 205, 130), acB, .18f), Stars = 1,
                    };
                }
            }
        }

        private static Vector3 V(float r, float g, float b) { return new Vector3(r, g, b); }
        /// <summary>
        /// Converts Unity's 0–1 color channels to the 0–255 scale that the moods use.
        /// </summary>
        private static Vector3 V(Color c) { return new Vector3(c.r * 255f, c.g * 255f, c.b * 255f); }
        /// <summary>
        /// LerpUnclamped would extrapolate for t outside 0–1; every call in this code passes t
        /// within that range.
        /// </summary>
        private static Vector3 Mix(Vector3 a, Vector3 b, float t) { return Vector3.LerpUnclamped(a, b, t); }

        // ---------------- noise ----------------

        private static readonly int[] P = MakePerm();

        /// <summary>
        /// Builds the gradient-noise permutation table with a Fisher–Yates shuffle. The table is
        /// driven by a multiplicative congruential step seeded with 7, so the permutation is
        /// identical on every run.
        /// </summary>
        private static int[] MakePerm()
        {
            var p = new int[256];
            for (int i = 0; i < 256; i++) p[i] = i;
            long s = 7;
            for (int i = 255; i > 0; i--)
            {
                s = s * 16807 % 2147483647;
                int j = (int)(s % (i + 1));
                int t = p[i]; p[i] = p[j]; p[j] = t;
            }
            var r = new int[512];
            // Doubling to 512 entries keeps lookups such as P[P[xi] + yi + 1] in range, since the
            // largest index is 255 + 255 + 1 = 511.
            for (int i = 0; i < 512; i++) r[i] = p[i & 255];
            return r;
        }

        /// <summary>
        /// Clamps a value to the 0–1 range.
        /// </summary>
        private static float Cl(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// The low two bits of the hash pick one of four diagonal gradients, (±1, ±1), dotted with
        /// the offset (a, b).
        /// </summary>
        private static float G(int h, float a, float b) { return ((h & 1) != 0 ? a : -a) + ((h & 2) != 0 ? b : -b); }
        /// <summary>
        /// Quintic easing 6t⁵ − 15t⁴ + 10t³. Its first and second derivatives are zero at t = 0 and
        /// t = 1, so the noise has no creases at lattice lines.
        /// </summary>
        private static float Fade(float t) { return t * t * t * (t * (t * 6 - 15) + 10); }

        /// <summary>
        /// 2D gradient noise mapped to 0–1. At any integer point the offsets are zero, every
        /// gradient term vanishes, and the result is exactly 0.5. The lattice repeats every 256
        /// units because of the &amp; 255 mask.
        /// </summary>
        private static float Noise(float x, float y)
        {
            float fx = Mathf.Floor(x), fy = Mathf.Floor(y);
            int xi = (int)fx & 255, yi = (int)fy & 255;
            float xf = x - fx, yf = y - fy;
            float u = Fade(xf), v = Fade(yf);
            // aa and ab are the corners at row yi (columns xi and xi+1); ba and bb are the same
            // columns at row yi+1.
            int aa = P[P[xi] + yi], ba = P[P[xi] + yi + 1];
            int ab = P[P[xi + 1] + yi], bb = P[P[xi + 1] + yi + 1];
            // Blends along x at each row using u, then blends the two rows along y using v.
            float x1 = G(aa, xf, yf) + (G(ab, xf - 1, yf) - G(aa, xf, yf)) * u;
            float x2 = G(ba, xf, yf - 1) + (G(bb, xf - 1, yf - 1) - G(ba, xf, yf - 1)) * u;
            // The raw value is scaled by 0.5 and shifted by 0.5, then clamped, so the result stays
            // within 0–1 even where the gradient sum exceeds ±1.
            return Cl((x1 + (x2 - x1) * v) * .5f + .5f);
        }

        /// <summary>
        /// Fractal sum of o octaves along x. The seed offsets x and picks the sample row, and each
        /// octave reads its own row (i * 3.3) so octaves do not line up. Dividing by the total
        /// amplitude (0.96875 for five octaves) keeps the result in 0–1.
        /// </summary>
        private static float Fbm(float x, float seed, int o = 5)
        {
            float sum = 0, amp = .5f, freq = 1, norm = 0;
            for (int i = 0; i < o; i++)
            {
                sum += Noise(x * freq + seed * 13.1f, seed * 7.7f + i * 3.3f) * amp;
                norm += amp; amp *= .5f; freq *= 2.03f;
            }
            return sum / norm;
        }

        /// <summary>
        /// Like Fbm, but each octave becomes 1 − |2n − 1|, which peaks at 1 where the noise crosses
        /// 0.5. Squaring that sharpens the peaks into narrow crests. The result is normalized to
        /// 0–1.
        /// </summary>
        private static float Ridged(float x, float seed, int o = 6)
        {
            float sum = 0, amp = .5f, freq = 1, norm = 0;
            for (int i = 0; i < o; i++)
            {
                float n = 1f - Mathf.Abs(Noise(x * freq + seed * 13.1f, seed * 5.3f + i * 1.7f) * 2f - 1f);
                sum += n * n * amp; norm += amp; amp *= .5f; freq *= 2.07f;
            }
            return sum / norm;
        }

        /// <summary>
        /// Scrambles an integer into a float in [0, 1) using xor-shift and multiply steps, then
        /// divides by 2^32. Render uses it to decide deterministically which window cells are lit.
        /// </summary>
        private static float Hash(int n)
        {
            uint x = (uint)(n ^ unchecked((int)0x9E3779B9));
            x = (x ^ (x >> 16)) * 0x85EBCA6B;
            x = (x ^ (x >> 13)) * 0xC2B2AE35;
            x ^= x >> 16;
            return x / 4294967296f;
        }

        /// <summary>
        /// Smoothstep: returns 0 below a, 1 above b, and an S-curve in between. Every caller passes
        /// a &lt; b.
        /// </summary>
        private static float SS(float a, float b, float t)
        {
            float v = Cl((t - a) / (b - a));
            return v * v * (3 - 2 * v);
        }

        /// <summary>
        /// Box blur of radius r with edge samples repeated, averaging 2r + 1 values per entry; r =
        /// 2 averages 5. The input array is left unchanged.
        /// </summary>
        private static float[] Blur(float[] arr, int r)
        {
            int n = arr.Length;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                float s = 0; int c = 0;
                for (int k = -r; k <= r; k++) { s += arr[Mathf.Min(n - 1, Mathf.Max(0, i + k))]; c++; }
                o[i] = s / c;
            }
            return o;
        }

        // ---------- ridge (column -> height px) ----------

        private class Rng
        {
            /// <summary>
            /// Multiplicative congruential generator. A seed of zero or less is replaced with 1,
            /// because a zero state would stay zero and return 0 forever.
            /// </summary>
            private long s;
            public Rng(long seed) { s = seed <= 0 ? 1 : seed; }
            /// <summary>
            /// Returns values in (0, 1). Each call advances the shared state, so the order of calls
            /// fixes every later result.
            /// </summary>
            public float Next() { s = s * 16807 % 2147483647; return s / (float)2147483647; }
        }

        /// <summary>
        /// An empty array returns float.MinValue here and float.MaxValue from Min.
        /// </summary>
        private static float Max(float[] a) { float m = float.MinValue; foreach (float v in a) m = Mathf.Max(m, v); return m; }
        private static float Min(float[] a) { float m = float.MaxValue; foreach (float v in a) m = Mathf.Min(m, v); return m; }

        // Trees: top edge of nearby terrain with staggered triangular spruces on it.
        private static void AddTrees(float[] h, Rng rng, float min, float max, float gap)
        {
            // Trees are placed on a copy of the original terrain, so a later tree stands on the
            // ground and not on top of an earlier tree's outline. Spacing varies between 0.55 and
            // 1.45 times gap, and placement starts 10 columns before the array and ends 10 after
            // it so edge trees are partly visible.
            int n = h.Length;
            float[] top = (float[])h.Clone();
            for (float cx = -10; cx < n + 10; cx += gap * (.55f + rng.Next() * .9f))
            {
                float th = min + rng.Next() * (max - min);
                // The half-width is 20–28% of the tree's height, giving narrow spruce shapes.
                float tw = th * (.2f + rng.Next() * .08f);
                float cc = cx + rng.Next() * 2f;
                // The base is sunk 1.5 px below the terrain so no gap shows under the trunk.
                float baseY = top[Mathf.Min(n - 1, Mathf.Max(0, (int)Mathf.Floor(cc + .5f)))] - 1.5f;
                // Tier count grows with height; a 15 px tree gets 3 + 2 = 5 tiers.
                int steps = 3 + (int)Mathf.Floor(th / 7f);
                for (int col = (int)Mathf.Floor(cc - tw - 1); col <= Mathf.Ceil(cc + tw + 1); col++)
                {
                    if (col < 0 || col >= n) continue;
                    float wd = Mathf.Abs(col + .5f - cc) / tw;
                    if (wd > 1) continue;
                    // tier is the fractional position within the current branch tier. The notch is
                    // deepest at the start of each tier and shrinks toward its end, and it is
                    // disabled in the central 15% so the tip stays pointed.
                    float tier = (1f - wd) * steps % 1f;
                    float step = .12f * (1f - tier) * (wd > .15f ? 1 : 0);
                    // Example: th = 10 and steps = 4 at wd = 0.5 give tier 0 and step 0.12, so the
                    // column rises 10 × 0.38 = 3.8 px above baseY. Max means trees only ever raise
                    // the terrain.
                    h[col] = Mathf.Max(h[col], baseY + th * Cl(1f - wd - step));
                }
            }
        }

        /// <summary>
        /// A building's column span (X1 exclusive), roof height, setback depth and window seed, as
        /// Render needs them to place lit windows.
        /// </summary>
        private class Bld { public float X0, X1, Top, Setback, Seed; }

        // City skyline: dense stepped rooftops with setbacks, antennas and small spires,
        // taller toward the middle.
        private static void Buildings(float[] h, Rng rng, float hmin, float hmax, int wmin, int wmax,
                                      List<Bld> win)
        {
            // Starting at −4 lets the first building run partly off the left edge. Widths range
            // from wmin to wmax − 1.
            int n = h.Length;
            for (int x = -4; x < n;)
            {
                int w = wmin + (int)Mathf.Floor(rng.Next() * (wmax - wmin));
                // centered is 1 at the middle column and 0 at either edge. It scales the random
                // part of the height from 55% to 100%, so the skyline peaks in the middle.
                float centered = 1f - Mathf.Abs((x + w / 2f) / n - .5f) * 2f;
                float H = hmin + rng.Next() * (hmax - hmin) * (.55f + .45f * centered);
                // 35% of buildings get a setback that lowers their outer 20% on each side by
                // 12–24% of their height.
                float set = rng.Next() < .35f ? H * (.12f + rng.Next() * .12f) : 0f;
                bool antenna = rng.Next() < .12f;                 // broadcast mast pad
                bool spire = !antenna && rng.Next() < .18f;       // roofline spire
                int x1 = x + w;
                for (int c = Mathf.Max(0, x); c < Mathf.Min(n, x1); c++)
                {
                    float level = H;
                    if (set > 0 && (c < x + w * .2f || c >= x1 - w * .2f)) level = H - set;
                    h[c] = Mathf.Max(h[c], level);
                }
                if (antenna)
                {
                    int ac = (int)Mathf.Floor(x + w / 2f + .5f);
                    for (int d = -1; d <= 1; d++)
                        if (ac + d >= 0 && ac + d < n) h[ac + d] = Mathf.Max(h[ac + d], H + (d == 0 ? H * .35f : H * .06f));
                }
                if (spire)
                {
                    int sc = (int)Mathf.Floor(x + w * .65f + .5f);
                    for (int d = -2; d <= 2; d++)
                        if (sc + d >= 0 && sc + d < n) h[sc + d] = Mathf.Max(h[sc + d], H + 5);
                }
                win.Add(new Bld { X0 = x, X1 = x1, Top = H, Setback = set, Seed = rng.Next() * 1000000f });
                // Half of the gaps are zero columns; the rest are one or two empty columns.
                x = x1 + (rng.Next() < .5f ? 0 : 1 + (int)Mathf.Floor(rng.Next() * 2));
            }
        }

        /// <summary>
        /// Each column's height is SH × (bas + amp × noise), and the noise is in 0–1. For example,
        /// Ridge(1, .30, .10, 2.2) spans 69 to 92 px.
        /// </summary>
        private static float[] Ridge(float seed, float bas, float amp, float freq, bool ridged = false)
        {
            var h = new float[SW];
            for (int x = 0; x < SW; x++)
            {
                float u = x / (float)SW;
                h[x] = SH * (bas + amp * (ridged ? Ridged(u * freq, seed) : Fbm(u * freq, seed)));
            }
            return h;
        }

        // Flat-topped mesa with steep sides and a sloped base around it.
        private static float Butte(float u, float a, float c, float top)
        {
            // o is the plateau: it rises over 0.012 before a and falls over 0.012 after c. d is a
            // talus apron that falls off linearly over 0.11 beyond the plateau edges, and is
            // curved by the 2.2 power to reach at most 38% of top.
            float o = SS(a - .012f, a, u) * (1f - SS(c, c + .012f, u));
            float d = Mathf.Max(0, 1f - Mathf.Max(Mathf.Max(a - u, u - c), 0) / .11f);
            return Mathf.Max(o * top, Mathf.Pow(d, 2.2f) * top * .38f);
        }

        // Layer stack per scene, far -> near.
        private static List<Layer> Scene(int id)
        {
            // One generator, seeded by scene id, is shared by all layers of a scene. Adding or
            // reordering random draws changes every later layer of that scene.
            var L = new List<Layer>();
            Rng rng = new Rng(900 + id * 31);
            switch (id)
            {
                case 0: // Mt. Fuji
                {
                    L.Add(new Layer { H = Ridge(1, .30f, .10f, 2.2f), D = .12f });
                    var fuji = new float[SW];
                    for (int x = 0; x < SW; x++)
                    {
                        // Around the center sits a flat summit 0.052 wide. Past it, the flanks
                        // fall concave from y = 0.73 (about 168 px) down to 0.17. For example, at
                        // d = 0.382, t = 0.5, giving y ≈ 0.17 + 0.56 × 0.268 ≈ 0.32.
                        float u = (x + .5f) / SW;
                        float d = Mathf.Abs(u - .5f);
                        const float sum = .052f;
                        float t = Mathf.Max(0, (d - sum) / .66f);
                        float y = .17f + .56f * Mathf.Pow(1f - Mathf.Min(1f, t), 1.9f);
                        // Near the summit only, a little noise roughens the rim, and a narrow
                        // Gaussian dip at u = 0.488 cuts a notch into it.
                        if (d < sum + .004f)
                            y += .004f * (Fbm(u * 40f, 3) - .5f)
                                 - .006f * Mathf.Exp(-Mathf.Pow((u - .488f) / .006f, 2));
                        fuji[x] = SH * y;
                    }
                    var fb = Blur(fuji, 2);
                    // After blurring, noise up to about ±0.46 px is added in pixel units. It is
                    // weighted by (1 − |2u − 1|)², so it vanishes at the edges.
                    for (int x = 0; x < SW; x++)
                        fuji[x] = fb[x] + .92f * (Fbm(x / (float)SW * 30f, 9) - .5f)
                                       * Mathf.Pow(1f - Mathf.Abs(x / (float)SW - .5f) * 2f, 2);
                    // Cx marks the middle column. Peak is the maximum height, which Render uses as
                    // the center for its snow and shading angles.
                    L.Add(new Layer { H = fuji, D = .50f, Hero = "fuji", Cx = 180f, Peak = Max(fuji) });
                    var mid = Ridge(2, .12f, .07f, 3.1f);
                    AddTrees(mid, rng, 4, 8, 3.2f);
                    L.Add(new Layer { H = mid, D = .80f });
                    var near = Ridge(3, .05f, .06f, 4.5f);
                    AddTrees(near, rng, 8, 15, 5f);
                    L.Add(new Layer { H = near, D = 1f });
                    break;
                }
                case 1: // Alpine range
                {
                    // The farthest ridged range gets Snow = 0.25, which Render scales to 55% snow
                    // strength.
                    L.Add(new Layer { H = Ridge(11, .42f, .30f, 2.2f, true), D = .08f, Snow = .25f });
                    L.Add(new Layer { H = Ridge(12, .28f, .36f, 2.8f, true), D = .38f, Hero = "alps" });
                    var far = Ridge(13, .22f, .18f, 4.2f, true);
                    AddTrees(far, rng, 3, 6, 2.6f);
                    L.Add(new Layer { H = far, D = .70f });
                    var near = Ridge(14, .07f, .08f, 5.5f);
                    AddTrees(near, rng, 8, 16, 4.5f);
                    L.Add(new Layer { H = near, D = 1f });
                    break;
                }
                case 2: // Matterhorn
                {
                    L.Add(new Layer { H = Ridge(21, .36f, .20f, 2.4f, true), D = .10f, Snow = .20f });
                    var m = new float[SW];
                    for (int x = 0; x < SW; x++)
                    {
                        float u = (x + .5f) / SW, y;
                        // The summit sits at u = 0.555 (column 199.8, matching Cx). The left face
                        // falls over 0.26 and the right over 0.33. Both formulas give 0.84 at the
                        // summit, so the two sides meet without a step.
                        if (u < .555f)
                        {
                            float rs = Cl((.555f - u) / .26f);
                            y = .34f + .50f * Mathf.Pow(1f - rs, 1.18f)
                                + .05f * Mathf.Sin(rs * 3.1f) * (1f - rs);
                        }
                        else
                        {
                            float ln = Cl((u - .555f) / .33f);
                            y = .30f + .54f * Mathf.Pow(1f - ln, 1.5f)
                                + .11f * Mathf.Exp(-Mathf.Pow((ln - .42f) / .12f, 2));
                        }
                        y += .035f * (Ridged(u * 7, 22, 6) - .5f);
                        m[x] = SH * y;
                    }
                    L.Add(new Layer { H = Blur(m, 1), D = .50f, Hero = "matter", Cx = 199.8f });
                    var mid = Ridge(23, .18f, .10f, 3.6f, true);
                    AddTrees(mid, rng, 4, 8, 3f);
                    L.Add(new Layer { H = mid, D = .80f });
                    var near = Ridge(24, .05f, .06f, 5f);
                    AddTrees(near, rng, 9, 16, 5f);
                    L.Add(new Layer { H = near, D = 1f });
                    break;
                }
                case 3: // Desert mesas
                {
                    var far = new float[SW];
                    for (int x = 0; x < SW; x++)
                    {
                        float u = x / (float)SW;
                        // Low base band with two flat-topped plateaus, each switched on and off by
                        // a pair of smoothsteps, plus slight noise.
                        far[x] = SH * (.20f + .12f * SS(.05f, .07f, u) * (1f - SS(.30f, .32f, u))
                                 + .09f * SS(.62f, .64f, u) * (1f - SS(.95f, .97f, u))
                                 + .015f * Fbm(u * 12f, 31));
                    }
                    L.Add(new Layer { H = far, D = .12f });
                    var mid = new float[SW];
                    for (int x = 0; x < SW; x++)
                    {
                        float u = x / (float)SW;
                        // Three buttes are combined with max, so overlapping aprons merge instead
                        // of stacking.
                        mid[x] = SH * (.10f + Mathf.Max(Butte(u, .120f, .330f, .34f),
                                 Mathf.Max(Butte(u, .580f, .700f, .42f), Butte(u, .440f, .470f, .26f)))
                                 + .006f * (Fbm(u * 50f, 33) - .5f));
                    }
                    L.Add(new Layer { H = mid, D = .50f, Hero = "mesa" });
                    var near = Ridge(34, .06f, .03f, 6f);
                    // Scrub bumps 1–3 columns wide and 2–6 px tall, tent-shaped, spaced 2–10
                    // columns apart.
                    for (int cx = 0; cx < SW;)
                    {
                        int w = 1 + (int)Mathf.Floor(rng.Next() * 3);
                        float hh = 2 + rng.Next() * 4;
                        for (int k = 0; k < w; k++) if (cx + k < SW) near[cx + k] += hh * (1f - Mathf.Abs(k - w / 2f) / w);
                        cx += 2 + (int)Mathf.Floor(rng.Next() * 9);
                    }
                    L.Add(new Layer { H = near, D = 1f });
                    break;
                }
                case 4: // Pine forest
                {
                    // Each row holds: noise seed, base, amplitude, frequency, depth, minimum and
                    // maximum tree height, and tree spacing. Trees grow larger toward the near
                    // layers.
                    var defs = new[]
                    {
                        new[] { 41f, .42f, .28f, 2f, .10f, 3, 6, 2.4f },
                        new[] { 42f, .30f, .24f, 2.6f, .38f, 4, 8, 2.8f },
                        new[] { 43f, .18f, .18f, 3.2f, .68f, 6, 12, 3.6f },
                        new[] { 44f, .06f, .10f, 4f, 1f, 11, 22, 5.5f },
                    };
                    foreach (var d in defs)
                    {
                        var hh = Ridge(d[0], d[1], d[2], d[3]);
                        AddTrees(hh, rng, d[5], d[6], d[7]);
                        L.Add(new Layer { H = hh, D = d[4] });
                    }
                    break;
                }
                default: // City skyline
                {
                    // Each row holds: depth, minimum and maximum height as fractions of SH, and
                    // minimum and maximum building width. For example, the far row gives 36.8–96.6
                    // px buildings that are 5–13 columns wide.
                    var defs = new[]
                    {
                        new[] { .10f, .16f, .42f, 5f, 14f },
                        new[] { .55f, .12f, .62f, 8f, 22f },
                        new[] { 1f, .06f, .36f, 10f, 26f },
                    };
                    foreach (var d in defs)
                    {
                        var h = new float[SW];
                        // A 9.2 px ground strip that Buildings only raises. Render's window rows
                        // begin above 11.5 px, just over it.
                        for (int i = 0; i < SW; i++) h[i] = 9.2f;
                        var win = new List<Bld>();
                        Buildings(h, rng, SH * d[1], SH * d[2], (int)d[3], (int)d[4], win);
                        L.Add(new Layer { H = h, D = d[0], City = win });
                    }
                    break;
                }
            }
            return L;
        }

        /// <summary>
        /// Per-layer input for Render. H holds the column heights, D the depth, Snow the snow
        /// strength, Cx and Peak the summit location, Hero a feature tag, and City the building
        /// list for window lighting.
        /// </summary>
        private class Layer
        {
            public float[] H;
            public float D, Snow;
            public float Cx, Peak;
            public string Hero;
            public List<Bld> City;
        }

        // Filled silhouette below each layer's ridge line, 1px anti-aliased at the top,
        // aerial-perspective fog, optional hero features, and special lighting per sky style.
        private static Texture2D Render(Layer layer, int style, Mood pal)
        {
            // Pixels above the silhouette keep the default Color32, which is fully transparent.
            var pix = new Color32[SW * SH];
            float[] h = layer.H;
            float d = layer.D;
            Vector3 haze = pal.Haze;
            // fogt runs from 0.18 at depth 0 to 1 at depth 1, so the nearest layer takes exactly
            // the mood's Near color.
            float fogt = 0.18f + 0.82f * Mathf.Pow(d, 1.15f);
            // Nearer ridges blend toward the mood's near color instead of the horizon haze.
            Vector3 fog = Mix(haze, pal.Near, fogt);
            // span is at least 14 px and sets how far the base haze reaches above the lowest point
            // of the ridge.
            float mn = Min(h), span = Mathf.Max(14, (Max(h) - mn) * .55f);
            // Base haze strength falls from 0.67 on the farthest layer to 0.12 on the nearest.
            float fogk = (1 - d) * .55f + .12f;
            // Two radius-7 box passes smooth the ridge so that the slope estimate follows broad
            // faces rather than tree-level detail.
            var blurred = Blur(Blur(h, 7), 7);
            bool nightLit = style > 0 && layer.City == null;
            bool shaded = style == 2;
            Vector3 dark = Vector3.zero;

            for (int x = 0; x < SW; x++)
            {
                float top = h[x];
                // Central-difference slope: faces rising to the right give s above 0.5 and faces
                // falling give s below. Nearer layers show more contrast.
                float r = (blurred[Mathf.Min(SW - 1, x + 1)] - blurred[Mathf.Max(0, x - 1)]) * .5f;
                float s = .5f + .5f * (float)Math.Tanh(r * 1.6f) * (.35f + .65f * d);
                // Filling stops one row above ceil(top) so the fractional top row can be
                // anti-aliased.
                int yTop = Mathf.Min(SH, (int)Mathf.Ceil(top) + 1);
                for (int y = 0; y < yTop; y++)
                {
                    // Coverage is the part of the row below the ridge. With top = 50.3, row 50
                    // gets alpha 0.3 and row 49 is fully opaque.
                    float cov = Cl(top - y);
                    if (cov <= 0) continue;
                    Vector3 col = fog;
                    if (nightLit)
                    {
                        Vector3 face = Mix(fog, pal.Moon, .22f + .12f * (1f - d));
                        Vector3 shadow = Mix(fog, dark, .18f);
                        col = Mix(shadow, face, Cl(s * .9f + .05f));
                        // Rows near the layer's lowest point are darkened by up to 35%, fading out
                        // over 92 px.
                        col = Mix(col, Mix(fog, dark, .12f), Cl(1f - (y - mn) / 92f) * .35f);
                    }
                    if (shaded && layer.City == null)
                    {
                        // Faceted-rock shading: noise shifts each face darker/lighter, slope stays lit.
                        float nv;
                        if (layer.Hero == "mesa") nv = .10f * Mathf.Sin(y * .9f + Fbm(x * .02f, 5) * 6) + .06f * (Noise(x * .4f, y * .08f) - .5f);
                        else if (layer.Hero == "fuji")
                        {
                            // For Fuji, the noise follows the angle around a point above the peak,
                            // which makes the shading fall into radial gullies.
                            float g = Mathf.Atan2(x - layer.Cx, layer.Peak - y + 8);
                            nv = .09f * (Noise(g * 16, 2.2f) - .5f) + .04f * (Noise(x * .3f, y * .3f) - .5f);
                        }
                        else nv = .08f * (Noise(x * .12f, y * .05f) - .5f) + .04f * (Noise(x * .5f, y * .5f) - .5f);
                        col *= 1f + nv;
                    }
                    // Snow on the high sunlit faces of the hero featured ranges.
                    if (style != 1 && (layer.Hero != null || layer.Snow > 0))
                    {
                        float sw = 0, dep = top - y;
                        if (layer.Hero == "fuji")
                        {
                            // Snow extends about 25 px below the peak, stretched by radial streak
                            // noise, and its lower edge softens over 2.2 px.
                            float ang = Mathf.Atan2(x - layer.Cx, layer.Peak - y + 10);
                            float rw = Fbm(ang * 3.2f, 3.1f), st = Noise(ang * 38, 8.2f);
                            float rel = layer.Peak - y;
                            float extra = Mathf.Pow(rw, 2.2f) * 1.9f + Mathf.Pow(st, 3) * .9f;
                            float lim = 25.3f * (1 + extra) + Noise(x * .25f, y * .25f) * 3f;
                            sw = Cl((lim - rel) / 2.2f);
                        }
                        else if (layer.Hero == "matter")
                        {
                            // Snow strength ramps up from y = 115 over 64.4 px, appears only above
                            // y = 103.5, and fades to zero within 2 px of the ridge edge.
                            float f = Cl((y - 115f) / 64.4f);
                            float c = Fbm(x * .045f, y * .035f + 4, 4) * .7f + Noise(x * .2f, y * .12f) * .3f;
                            sw = Cl((c - .58f + f * .35f + (s - .5f) * .35f) * 5f) * Cl(dep / 2f)
                                 * (y > 103.5f ? 1 : 0);
                        }
                        else if (layer.Hero == "alps" || layer.Snow > 0)
                        {
                            // The snow line wanders between 52% and 64% of SH. Sunlit slopes and
                            // noise move each pixel's cutoff up or down.
                            float gl = SH * (.52f + .12f * Fbm(x / (float)SW * 5, 77));
                            float ns = Noise(x * .16f, y * .04f);
                            sw = Cl((y - gl) / 3f + (ns - .5f) * 1.6f + (s - .5f) * .8f);
                            if (layer.Snow > 0) sw *= layer.Snow * 2.2f;
                        }
                        if (sw > 0)
                        {
                            Vector3 sn = Mix(pal.SnowShade, pal.SnowLit, Cl(s * 1.1f - .05f));
                            // Far layers blend the snow toward fog. At d = 0.08 about half of the
                            // fog remains, and from d = 0.5 onward the snow is drawn fully.
                            col = Mix(col, Mix(sn, fog, 1f - Cl(.25f + .75f *
                                      Mathf.Min(1, d * 1.6f + .2f))), sw);
                        }
                    }
                    // Lit windows on the city buildings.
                    if (layer.City != null)
                    {
                        foreach (var b in layer.City)
                        {
                            // The first building whose inner columns (leaving a 1 px border)
                            // contain x decides the pixel, and the loop always stops there.
                            if (x < b.X0 + 1 || x >= b.X1 - 1) continue;
                            float w = b.X1 - b.X0;
                            float edge = b.Setback > 0 && (x < b.X0 + w * .2f || x >= b.X1 - w * .2f) ? b.Setback : 0;
                            float lvl = b.Top - edge;
                            int bcol = (int)(x - b.X0 - 1);
                            float dep = y - 11.5f;
                            if (y > lvl - 3 || dep < 0) break;
                            // Windows use two of every three columns and two of every four rows,
                            // measured from 11.5 px up to 3 px below the roof.
                            if (bcol % 3 != 2 && (int)Mathf.Floor(dep) % 4 < 2)
                            {
                                float hh = Hash((int)Mathf.Floor(b.Seed) + (bcol / 3) * 7919 +
                                                (int)Mathf.Floor(dep / 4f) * 104729);
                                // Lit chance is 16% on the nearest layer and 8.8% at depth 0.1.
                                // The hash of each window cell keeps the pattern stable from one
                                // build to the next.
                                if (hh < .16f * (.5f + .5f * d))
                                    col = Mix(col, Mix(pal.Win, fog, 1f - (.35f + .65f * d)), .9f);
                            }
                            break;
                        }
                    }
                    // Haze is strongest at the layer's lowest point and fades quadratically to
                    // zero at mn + span.
                    float glow = Mathf.Pow(1f - Cl((y - mn) / span), 2f) * fogk;
                    col = Mix(col, haze, glow);
                    pix[y * SW + x] = new Color32((byte)Mathf.Clamp(col.x, 0, 255),
                        (byte)Mathf.Clamp(col.y, 0, 255), (byte)Mathf.Clamp(col.z, 0, 255),
                        (byte)(255 * cov));
                }
            }

            var t = new Texture2D(SW, SH, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "ElvomexIntroLayer";
            t.SetPixels32(pix);
            // The second argument discards the CPU copy of the pixels once they are uploaded, so
            // this texture cannot be read back later.
            t.Apply(false, true);
            return t;
        }
    }
}
