/*
 * Builds white-on-transparent images in code and caches them by key, so each is generated once and
 * reused while the Unity object still exists. Icons are signed distance functions over the unit
 * square, negative inside, made from small shape helpers and combined by min/max. Get samples
 * these functions into 64×64 sprites. AnimTile, Shine and Vignette fill textures directly, per
 * pixel, and share one texture cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorriFen;

// Vector icons: signed distance fields rasterized to sprites on first use.
// The animated-background presets are small procedural tiles.
public static class IconSet
{
    /// <summary>
    /// Rounded-box distance centred on (cx, cy) with half-sizes hx, hy; the corners are rounded by
    /// r while the outer size stays at hx, hy.
    /// </summary>
    static float Box(Vector2 p, float cx, float cy, float hx, float hy, float r = 0f)
    {
        var a = new Vector2(Mathf.Abs(p.x - cx), Mathf.Abs(p.y - cy)) - new Vector2(hx - r, hy - r);
        return new Vector2(Mathf.Max(a.x, 0f), Mathf.Max(a.y, 0f)).magnitude + Mathf.Min(Mathf.Max(a.x, a.y), 0f) - r;
    }
    static float Cir(Vector2 p, float cx, float cy, float r) => (p - new Vector2(cx, cy)).magnitude - r;
    /// <summary>
    /// Turns any filled shape into an outline of width 2t centred on its edge, since only points
    /// within t of the zero contour go negative.
    /// </summary>
    static float Ring(float d, float t) => Mathf.Abs(d) - t;
    /// <summary>
    /// Union by taking the minimum; it needs at least one value, since d[0] is read unguarded.
    /// </summary>
    static float U(params float[] d) { float m = d[0]; for (int i = 1; i < d.Length; i++) m = Mathf.Min(m, d[i]); return m; }
    /// <summary>
    /// Subtracts b from a: negating b flips its inside to outside before the max intersects them.
    /// </summary>
    static float Cut(float a, float b) => Mathf.Max(a, -b);
    static float And(float a, float b) => Mathf.Max(a, b);

    /// <summary>
    /// Rotates the sample point counter-clockwise about (cx, cy); feeding the result to a shape
    /// makes the drawn shape appear turned by the opposite angle.
    /// </summary>
    static Vector2 Rot(Vector2 p, float cx, float cy, float deg)
    {
        float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
        Vector2 q = p - new Vector2(cx, cy);
        return new Vector2(q.x * c - q.y * s + cx, q.x * s + q.y * c + cy);
    }
    /// <summary>
    /// Each edge is measured along its right-hand normal, so the inside is negative only when a, b,
    /// c run counter-clockwise, as every triangle in Shapes does. Near corners the max of edge
    /// distances falls short of the true distance.
    /// </summary>
    static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float edge(Vector2 u, Vector2 v) { var d = v - u; var n = new Vector2(d.y, -d.x).normalized; return Vector2.Dot(p - u, n); }
        return Mathf.Max(edge(a, b), Mathf.Max(edge(b, c), edge(c, a)));
    }
    static float Star(Vector2 p, float cx, float cy, float r, int n, float inner)
    {
        var q = p - new Vector2(cx, cy);
        // Angles are measured from straight up, so one tip points up; step is the angular width of
        // one point.
        float a = Mathf.Atan2(q.y, q.x) - Mathf.PI / 2f, step = Mathf.PI * 2f / n;
        // f is 0 in the middle of each sector and 1 at its borders. With n = 5 (72° sectors),
        // straight up gives f = 1, radius r; 36° away gives f = 0, radius r * inner. Squaring f
        // keeps the radius near the inner value until close to each tip.
        float f = Mathf.Abs(Mathf.Repeat(a, step) - step / 2f) / (step / 2f);
        return q.magnitude - Mathf.Lerp(r * inner, r, f * f);
    }

    /// <summary>
    /// Sprites already built by Get, keyed by icon name.
    /// </summary>
    static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

    public static Sprite Get(string name)
    {
        // Unknown or empty names give null instead of throwing.
        if (string.IsNullOrEmpty(name) || !Shapes.ContainsKey(name)) return null;
        // The extra truth test is Unity's destroyed-object check, so a sprite destroyed elsewhere
        // is rebuilt instead of returned.
        if (cache.TryGetValue(name, out var s) && s) return s;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[64 * 64]; var f = Shapes[name];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                px[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01(0.5f - f(new Vector2((x + .5f) / 64f, (y + .5f) / 64f)) * 64f));
        // The second argument drops the CPU-side pixel copy, so this texture cannot be read back
        // or edited later.
        t.SetPixels32(px); t.Apply(false, true);
        // Pivot at the centre, 100 pixels per unit.
        return cache[name] = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
    }

    /// <summary>
    /// Coordinates run 0 to 1 with y pointing up, matching texture row 0 at the bottom; Get looks
    /// shapes up here by name.
    /// </summary>
    static readonly Dictionary<string, System.Func<Vector2, float>> Shapes = new Dictionary<string, System.Func<Vector2, float>>
    {
        ["home"] = p => Cut(U(Tri(p, new Vector2(.12f, .5f), new Vector2(.88f, .5f), new Vector2(.5f, .86f)), Box(p, .5f, .32f, .26f, .2f, .03f)), Box(p, .5f, .22f, .07f, .12f, .02f)),
        ["players"] = p => U(Cir(p, .36f, .66f, .13f), Box(p, .36f, .30f, .21f, .13f, .10f), Cir(p, .70f, .60f, .10f), Box(p, .72f, .29f, .15f, .10f, .08f)),
        ["tag"] = p => Cut(Box(p, .5f, .5f, .32f, .2f, .06f), Cir(p, .3f, .5f, .06f)),
        ["world"] = p => U(Ring(Cir(p, .5f, .5f, .34f), .04f), Box(p, .5f, .5f, .34f, .025f), Ring(And(Cir(p, .3f, .5f, .38f), Cir(p, .7f, .5f, .38f)), .035f)),
        ["room"] = p => U(Ring(Box(p, .5f, .48f, .22f, .34f, .03f), .045f), Cir(p, .62f, .48f, .045f)),
        ["voice"] = p => U(Box(p, .5f, .6f, .11f, .21f, .11f), And(Ring(Cir(p, .5f, .55f, .22f), .035f), p.y - .55f), Box(p, .5f, .24f, .03f, .08f), Box(p, .5f, .15f, .14f, .03f, .02f)),
        ["camera"] = p => U(Cut(Box(p, .5f, .45f, .36f, .24f, .06f), Cir(p, .5f, .45f, .14f)), Cir(p, .5f, .45f, .07f), Box(p, .36f, .73f, .10f, .05f, .02f)),
        ["cosmetics"] = p => Cut(U(Box(p, .5f, .40f, .2f, .28f, .03f), Box(p, .25f, .60f, .13f, .09f, .03f), Box(p, .75f, .60f, .13f, .09f, .03f)), Cir(p, .5f, .70f, .09f)),
        ["report"] = p => U(Box(p, .26f, .5f, .03f, .36f), Box(p, .5f, .67f, .24f, .15f, .02f)),
        ["style"] = p => Cut(Cut(Cut(Cut(Cir(p, .5f, .5f, .37f), Cir(p, .36f, .62f, .06f)), Cir(p, .54f, .70f, .06f)), Cir(p, .33f, .42f, .06f)), Cir(p, .68f, .32f, .11f)),
        ["modes"] = p => U(Star(p, .45f, .45f, .33f, 4, .25f), Star(p, .76f, .76f, .13f, 4, .30f)),
        ["shaders"] = p => U(Box(Rot(p, .42f, .42f, 45f), .42f, .42f, .05f, .32f, .03f), Star(p, .72f, .72f, .17f, 4, .30f)),
        ["perf"] = p => U(And(Ring(Cir(p, .5f, .40f, .32f), .05f), .40f - p.y), Box(Rot(p, .5f, .40f, -40f), .5f, .55f, .03f, .17f, .02f), Cir(p, .5f, .40f, .06f)),
        ["access"] = p => U(Ring(And(Cir(p, .5f, .12f, .48f), Cir(p, .5f, .88f, .48f)), .04f), Cir(p, .5f, .5f, .10f)),
        ["music"] = p => U(Cir(p, .34f, .27f, .12f), Box(p, .44f, .55f, .03f, .30f), Box(p, .56f, .78f, .13f, .06f, .02f)),
        ["alerts"] = p => U(Cut(U(Cir(p, .5f, .56f, .27f), Box(p, .5f, .42f, .30f, .12f, .02f)), Box(p, .5f, .20f, .50f, .10f)), Cir(p, .5f, .20f, .07f)),
        ["stats"] = p => U(Box(p, .28f, .30f, .08f, .14f, .02f), Box(p, .5f, .40f, .08f, .25f, .02f), Box(p, .72f, .34f, .08f, .18f, .02f)),
        ["tools"] = p => U(Cut(Cir(p, .64f, .64f, .2f), Cir(p, .73f, .73f, .12f)), Box(Rot(p, .4f, .4f, 45f), .4f, .4f, .06f, .30f, .05f)),
        ["search"] = p => U(Ring(Cir(p, .43f, .57f, .22f), .05f), Box(Rot(p, .7f, .3f, 45f), .7f, .3f, .05f, .14f, .04f)),
        ["pin"] = p => U(Cir(p, .5f, .64f, .2f), Tri(p, new Vector2(.36f, .55f), new Vector2(.5f, .14f), new Vector2(.64f, .55f))),
        ["close"] = p => U(Box(Rot(p, .5f, .5f, 45f), .5f, .5f, .05f, .34f, .04f), Box(Rot(p, .5f, .5f, -45f), .5f, .5f, .05f, .34f, .04f)),
        ["back"] = p => Tri(p, new Vector2(.68f, .2f), new Vector2(.68f, .8f), new Vector2(.28f, .5f)),
        ["star"] = p => Star(p, .5f, .5f, .40f, 5, .45f),
        ["play"] = p => Tri(p, new Vector2(.30f, .18f), new Vector2(.82f, .5f), new Vector2(.30f, .82f)),
        ["pause"] = p => U(Box(p, .36f, .5f, .08f, .30f, .02f), Box(p, .64f, .5f, .08f, .30f, .02f)),
        ["next"] = p => U(Tri(p, new Vector2(.22f, .2f), new Vector2(.66f, .5f), new Vector2(.22f, .8f)), Box(p, .74f, .5f, .05f, .3f)),
        ["undo"] = p => U(And(Ring(Cir(p, .52f, .45f, .26f), .05f), p.x - .3f + Mathf.Max(0f, .45f - p.y) * 0f), Tri(p, new Vector2(.12f, .55f), new Vector2(.36f, .4f), new Vector2(.4f, .74f))),
        ["check"] = p => U(Box(Rot(p, .4f, .38f, 45f), .4f, .38f, .05f, .14f, .04f), Box(Rot(p, .58f, .50f, -40f), .58f, .5f, .05f, .3f, .04f)),
        ["grid"] = p => U(Box(p, .3f, .3f, .13f, .13f, .04f), Box(p, .7f, .3f, .13f, .13f, .04f), Box(p, .3f, .7f, .13f, .13f, .04f), Box(p, .7f, .7f, .13f, .13f, .04f)),
        ["move"] = p => U(Tri(p, new Vector2(.5f, .86f), new Vector2(.24f, .56f), new Vector2(.76f, .56f)), Box(p, .5f, .4f, .07f, .2f, .02f), Box(p, .5f, .14f, .2f, .04f, .02f)),
        ["shot"] = p => U(Ring(Box(p, .5f, .45f, .36f, .26f, .06f), .045f), Ring(Cir(p, .5f, .45f, .13f), .04f), Box(p, .38f, .75f, .10f, .05f, .02f)),
    };
    /// <summary>
    /// Static initializers run in source order, so this must stay below Shapes or it would read a
    /// null dictionary.
    /// </summary>
    public static readonly string[] Names = new List<string>(Shapes.Keys).ToArray();

    // animated-background presets (procedural samples). index 1 is "no animation"
    public static readonly string[] BgAnimNames = { "Preset", "None", "Gradient shift", "Drifting stars", "Aurora", "Particles", "Bubbles", "Rain" };
    /// <summary>
    /// Generates one 128×128 repeating tile per kind and caches it under "anim" plus the kind
    /// number.
    /// </summary>
    public static Texture2D AnimTile(int kind)
    {
        string key = "anim" + kind;
        if (tex.TryGetValue(key, out var cached) && cached) return cached;
        const int Size = 128; var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        var px = new Color32[Size * Size];
        // Seeded from the kind, so the same kind always gets the same point layout.
        var rnd = new System.Random(kind * 31 + 5);
        // Only kinds 2, 4 and 5 use random points; every other kind gets none, so the default
        // branch leaves it fully transparent.
        int n = kind == 2 ? 40 : kind == 4 ? 18 : kind == 5 ? 10 : 0;
        var pts = new List<Vector3>();
        // Each point stores x, y in pixels and a random weight in z between 0 and 1, which scales
        // its size and strength.
        for (int i = 0; i < n; i++) pts.Add(new Vector3((float)rnd.NextDouble() * Size, (float)rnd.NextDouble() * Size, (float)rnd.NextDouble()));
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
        {
            float a = 0f;
            switch (kind)
            {
                case 0: case 1: a = 0f; break; // preset / none
                case 3: // aurora
                    // The horizontal phase spans one full period across the tile, so the bands
                    // meet at the left and right edges.
                    float wv = x / (float)Size * Mathf.PI * 2; float v = y / (float)Size;
                    float band = Mathf.Sin(wv + Mathf.Sin(wv * 2) * 0.6f) * 0.12f + 0.5f;
                    // Two Gaussian bands: a bright one following the wave around v = 0.5 ± 0.12,
                    // and a fainter, narrower one 0.25 below it.
                    a = Mathf.Exp(-Mathf.Pow((v - band) * 9f, 2)) * 0.8f + Mathf.Exp(-Mathf.Pow((v - band + 0.25f) * 12f, 2)) * 0.4f; break;
                case 6: // rain streaks
                    // Every 16th column gets 10-pixel dashes repeating every 32 rows, shifted by x
                    // * 7 so columns don't line up.
                    a = (x % 16 == 0 && ((y + x * 7) % 32) < 10) ? 0.7f : 0f; break;
                default:
                    foreach (var pt in pts)
                    {
                        float dx = Mathf.Abs(x - pt.x); float dy = Mathf.Abs(y - pt.y);
                        // Distance is measured the short way around the tile edges, so shapes
                        // crossing a border continue on the opposite side and the repeated tile
                        // has no seams.
                        dx = Mathf.Min(dx, Size - dx); dy = Mathf.Min(dy, Size - dy);
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Small solid dots with a radius of 1.2 + 1.5z pixels and strength 0.4 +
                        // 0.6z. Taking the max keeps overlapping shapes from adding up past their
                        // own peak.
                        if (kind == 2) a = Mathf.Max(a, Mathf.Clamp01(1.2f + pt.z * 1.5f - d) * (0.4f + pt.z * 0.6f));
                        else if (kind == 4) a = Mathf.Max(a, Mathf.Exp(-(d * d) / (18f + pt.z * 30f)) * 0.7f); // particles
                        else if (kind == 5) a = Mathf.Max(a, Mathf.Clamp01(1.4f - Mathf.Abs(d - (5f + pt.z * 9f))) * 0.6f);
                    }
                    break;
            }
            px[y * Size + x] = new Color(1, 1, 1, Mathf.Clamp01(a));
        }
        t.SetPixels32(px); t.Apply();
        return tex[key] = t;
    }
    static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
    /// <summary>
    /// A diagonal highlight stripe, built once and cached under "shine".
    /// </summary>
    public static Texture2D Shine { get
    {
        if (tex.TryGetValue("shine", out var t) && t) return t;
        const int Width = 128; t = new Texture2D(Width, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        var px = new Color32[Width * 32];
        for (int y = 0; y < 32; y++) for (int x = 0; x < Width; x++)
            { float d = ((x - y * 0.6f) - 40f) / 7f; px[y * Width + x] = new Color(1, 1, 1, Mathf.Exp(-d * d) * 0.55f); }
        t.SetPixels32(px); t.Apply();
        return tex["shine"] = t; } }
    /// <summary>
    /// A black edge-darkening overlay, built once and cached under "vig".
    /// </summary>
    public static Texture2D Vignette { get
    {
        if (tex.TryGetValue("vig", out var t) && t) return t;
        const int Size = 128; t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[Size * Size];
        for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
        {
            var q = new Vector2(x / (float)Size - .5f, y / (float)Size - .5f);
            // d is 0 at the centre and 1 at the middle of each edge, about 1.41 in the corners,
            // where the clamp holds alpha at 1.
            float d = q.magnitude * 2f;
            // Alpha stays 0 inside d = 0.35 and then rises along a 1.6 power curve. For example, d
            // = 0.675 gives (0.325 / 0.65)^1.6 ≈ 0.33.
            px[y * Size + x] = new Color(0, 0, 0, Mathf.Clamp01(Mathf.Pow(Mathf.Max(0, d - 0.35f) / .65f, 1.6f)));
        }
        t.SetPixels32(px); t.Apply();
        return tex["vig"] = t; } }
}
