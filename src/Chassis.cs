/*
 * Generates a procedural 3D shell mesh and lit materials that sit behind a UI panel, choosing
 * shape, finish and surface pattern from a per-theme Def table looked up by theme name. Build
 * creates the child object and fills it straight from the mesh and material caches when both
 * already hold the spec's keys; otherwise it starts a Job and parks the renderer in the waiting
 * list. Request builds mesh data and texture pixels on the thread pool, and Pump, run each frame
 * on the main thread, turns one finished job into Mesh, Texture2D and Material assets and refills
 * waiting renderers. QueueWarmup fills a queue with every theme at the last built size, and Pump
 * starts those one at a time, only while no other job exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TorriFen
{
    /// <summary>
    /// Builds the panel's physical chassis and surface as a real 3D shell: rounded front face, beveled
    /// rims, a flat back plate, side walls and a light-catching inner lip around the content hole. Every
    /// page builds its own UI on top of it, so changing this swaps the body of every page at once.
    /// </summary>
    public static class Chassis
    {
        /// <summary>
        /// Visual recipe for one theme's body; the constructor multiplies the four length arguments
        /// by 100 into local units, so a border of 0.14 becomes 14.
        /// </summary>
        public class Def
        {
            public int Shape;        // 0 rounded, 1 chamfered, 2 stone, 3 squircle, 4 squishy, 5 diamond
            /// <summary>
            /// Border grows the silhouette outward in Outline, Half sets the shell thickness in
            /// Spec.Of, Corner is the outline's corner radius or cut size, and Edge is the bevel
            /// radius that BuildMB clamps to the shell depth.
            /// </summary>
            public float Border, Half, Corner, Edge;
            /// <summary>
            /// Selects metallic and smoothness values and the emission strength in Materials; value
            /// 3 also forces the stone texture.
            /// </summary>
            public int Mat;
            /// <summary>
            /// A is the base colour, B the second pattern colour and the back-cap colour for
            /// pattern 6, TrimC colours trim walls and ring glow, Glow colours the rim-band
            /// emission and stone seams.
            /// </summary>
            public Color A, B, TrimC, Glow;
            /// <summary>
            /// Only finishes 0 and 1 read this; it lowers their smoothness.
            /// </summary>
            public float Rough;
            public int Trim;         // bitmask of trim rings: 1 and 4 around the content hole, 2 along the rim
            public int Pat;         // surface look: 0 solid, 1 diagonal, 2 grid, 3 stars, 4 stone, 5 cloud, 6 glass, 7 gradient, 8 swirl, 9 sparkle, 10 waves
            public Def(int shp, float bw, float th, float cr, float er, int mat, string a, string b, float rf, int trim, string tc, string gc, int pat)
            {
                // Example: th 0.15 gives Half 15, which Spec.Of doubles and multiplies by depth to
                // get the shell thickness.
                Shape = shp; Border = bw * 100f; Half = th * 100f; Corner = cr * 100f; Edge = er * 100f;
                Mat = mat; A = Themes.H(a); B = Themes.H(b); Rough = rf; Trim = trim;
                TrimC = Themes.H(tc); Glow = Themes.H(gc); Pat = pat;
            }
        }

        /// <summary>
        /// Lookup ignores case; a name missing here gets the fallback body built in For.
        /// </summary>
        static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase)
        {
            ["Noir"] = new Def(0, 0.14f, 0.15f, 0.38f, 0.06f, 1, "#141416", "#000000", 0.25f, 0, "#000000", "#000000", 0),
            ["Nebula"] = new Def(4, 0.16f, 0.17f, 0.45f, 0.13f, 4, "#5B2A86", "#000000", 0.10f, 4, "#C86BFF", "#C86BFF", 5),
            ["Frosted Glass"] = new Def(0, 0.18f, 0.15f, 0.50f, 0.08f, 4, "#C9C2EC", "#000000", 0.55f, 0, "#000000", "#000000", 0),
            ["Neon Synth"] = new Def(1, 0.13f, 0.13f, 0.32f, 0.02f, 2, "#0A0410", "#00F0FF", 0.6f, 6, "#FF2FB3", "#FF2FB3", 2),
            ["Aurora"] = new Def(0, 0.15f, 0.15f, 0.42f, 0.05f, 0, "#4B3BD6", "#000000", 0.25f, 2, "#000000", "#F472B6", 5),
            ["Midnight Minimal"] = new Def(0, 0.10f, 0.12f, 0.32f, 0.04f, 2, "#0B0B12", "#000000", 0.7f, 4, "#8B5CF6", "#8B5CF6", 0),
            ["Cotton Candy"] = new Def(4, 0.20f, 0.20f, 0.60f, 0.18f, 1, "#E9D5FF", "#FBCFE8", 0.30f, 0, "#000000", "#000000", 6),
            ["Void Terminal"] = new Def(0, 0.30f, 0.30f, 0.12f, 0.04f, 2, "#121214", "#000000", 0.7f, 2, "#000000", "#8B5CF6", 0),
            ["Galaxy"] = new Def(0, 0.16f, 0.16f, 0.42f, 0.07f, 1, "#0B1236", "#000000", 0.2f, 0, "#000000", "#000000", 3),
            ["Vaporwave"] = new Def(0, 0.18f, 0.16f, 0.30f, 0.06f, 1, "#FF71CE", "#01CDFE", 0.3f, 0, "#000000", "#000000", 2),
            ["Ocean Depths"] = new Def(0, 0.15f, 0.15f, 0.45f, 0.06f, 0, "#10356B", "#000000", 0.3f, 2, "#000000", "#2DD4BF", 0),
            ["Mint Fresh"] = new Def(4, 0.16f, 0.16f, 0.50f, 0.12f, 6, "#BFF0DA", "#000000", 0.15f, 0, "#000000", "#000000", 0),
            ["Sunset Drive"] = new Def(0, 0.15f, 0.15f, 0.40f, 0.06f, 0, "#FB923C", "#7C3AED", 0.25f, 0, "#000000", "#000000", 7),
            ["Crimson"] = new Def(1, 0.20f, 0.17f, 0.6f, 0.02f, 0, "#1A0608", "#000000", 0.3f, 2, "#000000", "#DC2626", 0),
            ["Gold Luxe"] = new Def(0, 0.20f, 0.16f, 0.35f, 0.05f, 5, "#120E0A", "#000000", 0.9f, 1, "#E8C36A", "#000000", 0),
            ["Arctic"] = new Def(3, 0.22f, 0.20f, 0.55f, 0.12f, 4, "#CFEFFF", "#000000", 0.15f, 0, "#000000", "#000000", 5),
            ["Matcha"] = new Def(0, 0.18f, 0.16f, 0.35f, 0.05f, 2, "#C8A97E", "#8C6A43", 0.7f, 1, "#7FA35B", "#000000", 8),
            ["Lava"] = new Def(2, 0.20f, 0.17f, 0.34f, 0.05f, 3, "#1A1818", "#000000", 0.6f, 0, "#000000", "#FF4A0A", 0),
            ["Bubblegum Pop"] = new Def(4, 0.24f, 0.24f, 0.70f, 0.22f, 1, "#EC4899", "#FFFFFF", 0.2f, 0, "#000000", "#000000", 9),
            ["Monochrome"] = new Def(0, 0.14f, 0.15f, 0.30f, 0.05f, 1, "#E8E8E8", "#0E0E0E", 0.25f, 0, "#000000", "#000000", 6),
            ["Retro Arcade"] = new Def(0, 0.30f, 0.28f, 0.1f, 0.05f, 1, "#1A1A1A", "#000000", 0.3f, 3, "#D4D4D8", "#E11D48", 0),
            ["Rose Quartz"] = new Def(3, 0.20f, 0.18f, 0.50f, 0.14f, 7, "#F4B6C9", "#FFFFFF", 0.1f, 0, "#000000", "#000000", 10),
            ["Blossom"] = new Def(0, 0.16f, 0.15f, 0.45f, 0.06f, 1, "#4A1838", "#FFB7D5", 0.15f, 0, "#000000", "#000000", 9),
            ["Deep Sea"] = new Def(2, 0.18f, 0.17f, 0.34f, 0.05f, 2, "#0B2B33", "#000000", 0.7f, 4, "#22D3EE", "#22D3EE", 0),
            ["Cyberpunk"] = new Def(5, 0.18f, 0.16f,0.75f, 0.02f, 2, "#FCEE0A", "#111111", 0.5f, 4, "#00F0FF", "#00F0FF", 1),
            ["Ember"] = new Def(2, 0.20f, 0.17f, 0.34f, 0.05f, 3, "#1A1210", "#3A2418", 0.6f, 0, "#000000", "#FF2A10", 4),
            ["Lilac Dream"] = new Def(4, 0.20f, 0.20f, 0.6f, 0.18f, 6, "#DCC8FF", "#000000", 0.15f, 1, "#E5E7EB", "#000000", 0),
            ["Emerald"] = new Def(3, 0.20f, 0.18f, 0.55f, 0.16f, 7, "#0F9D58", "#000000", 0.1f, 1, "#E8C36A", "#000000", 0),
            ["Neon Tokyo"] = new Def(0,0.14f, 0.14f, 0.30f, 0.04f, 1, "#07070C", "#000000", 0.05f, 6, "#22D3EE", "#FF2FB3", 0),
            ["Glass Prism"] = new Def(3, 0.18f, 0.16f, 0.40f, 0.10f, 4, "#E8F0FF", "#000000", 0.05f, 0, "#000000", "#000000", 5),
            ["Toxic"] = new Def(2, 0.20f, 0.17f, 0.34f, 0.05f, 3, "#121510", "#000000", 0.6f, 0, "#000000", "#A3FF12", 0),
            ["Royal Velvet"] = new Def(0, 0.20f, 0.17f, 0.40f, 0.06f, 5, "#3B0A57", "#000000", 0.9f, 1, "#E8C36A", "#000000", 0),
            ["Liquid Glass"] = new Def(4, 0.14f, 0.14f, 0.50f, 0.12f, 4, "#DDE6FF", "#000000", 0.05f, 0, "#000000", "#000000", 5)
        };

        /// <summary>Per-theme look where a theme only carries data (custom themes); falls back to a dark body.</summary>
        static Def For(Theme th)
        {
            // A null name is looked up as an empty string.
            if (th != null && defs.TryGetValue(th.Name ?? "", out var d)) return d;
            var c = new Def(0, 0.14f, 0.15f, 0.30f, 0.06f, 1, "#141416", "#000000", 0.3f, 0, "#000000", "#000000", 0);
            // Custom themes take their body colour from BgB made opaque and pulled 35% toward
            // black, and their corner from the theme radius plus 14, so radius 10 gives Corner 24;
            // a null theme keeps the plain dark body.
            if (th != null) { var l = th.BgB; l.a = 1; c.A = Color.Lerp(l, Color.black, 0.35f); c.Corner = th.Radius + 14f; }
            return c;
        }

        /// <summary>
        /// Growable mesh buffer that needs no Unity API, so it can be filled on a worker thread:
        /// parallel vertex, normal and UV lists plus five index lists, one per submesh, matching
        /// the five materials returned by Materials.
        /// </summary>
        class MB
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> Nm = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<int>[] T = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            /// <summary>
            /// Normals are normalized on the way in; the returned index is what Strip and the fan
            /// triangles refer to.
            /// </summary>
            public int Add(Vector3 v, Vector3 n, Vector2 uv) { V.Add(v); Nm.Add(n.normalized); Uv.Add(uv); return V.Count - 1; }
            /// <summary>
            /// Stitches two closed loops of equal length into a band of quads, wrapping the last
            /// vertex back to the first; every caller passes loops of N entries.
            /// </summary>
            public void Strip(int[] a, int[] b, int sub)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    int j = (i + 1) % a.Length;
                    // Two triangles per quad, a[i] b[i] b[j] and a[i] b[j] a[j], all wound the
                    // same way around the band.
                    T[sub].AddRange(new[] { a[i], b[i], b[j], a[i], b[j], a[j] });
                }
            }
        }

        const int N = 192; // angular resolution of every silhouette loop
        /// <summary>
        /// Each texture's pixel array holds TS * TS = 262144 entries.
        /// </summary>
        const int TS = 512; // surface texture size

        class Spec // everything that decides the cached mesh; the material may differ per theme entry
        {
            public Def D;
            public string Key, MatKey;
            /// <summary>
            /// Hx and Hy are half the panel size; the face sits at z = -Front and the back plate at
            /// -Front + Thick.
            /// </summary>
            public float Hx, Hy, HoleR, Front, Thick;
            public bool Hollow;

            /// <summary>
            /// Example: depth 1 with Half 15 gives front 13 and thick max(30, 27) = 30; depth 0.5
            /// gives front 9.5 and thick max(15, 23.5) = 23.5.
            /// </summary>
            public static Spec Of(Theme th, int w, int h, float depth)
            {
                var d = For(th);
                float front = 7f * depth + 6f;
                // Because thick is at least front + 14, the back plate at -front + thick always
                // lies 14 or more units behind the panel plane.
                float thick = Mathf.Max(d.Half * 2f * depth, front + 14f);
                // Hole corner radius is the theme radius minus 6, kept between 2 and half the
                // smaller side minus 8; radius 20 on a 400 by 300 panel gives 14.
                float hole = Mathf.Clamp(th.Radius - 6f, 2f, Mathf.Min(w, h) * 0.5f - 8f);
                bool liquid = th.LiquidGlass; // refractive film: the body itself goes see-through, back wall and all
                // Key combines theme name, size, depth to two decimals, rounded hole radius and
                // the hollow flag, and names both the mesh cache entry and the job.
                var s = new Spec
                {
                    D = d, Hx = w * 0.5f, Hy = h * 0.5f, HoleR = hole, Front = front, Thick = thick, Hollow = liquid,
                    Key = $"{th.Name}|{w}x{h}|{depth:0.00}|{hole:0}|{liquid}"
                };
                // Materials are cached per theme name alone, so a resize of the same theme
                // rebuilds only the mesh and reuses its materials.
                s.MatKey = th.Name ?? "";
                return s;
            }
        }

        /// <summary>
        /// These caches are read and written on the main thread only; worker jobs touch only their
        /// own Job and the Def data.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material[]> matCache = new Dictionary<string, Material[]>();
        /// <summary>
        /// At most one job per mesh key, since Request returns early when the key is already
        /// present.
        /// </summary>
        static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Renderers built before their assets existed; Pump fills and removes them once their keys
        /// become ready.
        /// </summary>
        static readonly List<(MeshFilter mf, MeshRenderer mr, Spec s)> waiting = new List<(MeshFilter, MeshRenderer, Spec)>();
        static readonly Queue<Spec> warmQueue = new Queue<Spec>();
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        static Shader lit;
        /// <summary>
        /// Size of the latest Build, reused by QueueWarmup; w stays 0 until the first Build.
        /// </summary>
        static (int w, int h, float depth) lastSize;
        /// <summary>
        /// Number of thread-pool jobs that Pump has not yet collected; warmup starts a new job only
        /// when this is zero.
        /// </summary>
        static int running;

        /// <summary>Builds the chassis child of panel and returns it. Safe for any recolour: it shares one mesh per shape+size.</summary>
        public static GameObject Build(RectTransform panel, int w, int h, float depth)
        {
            // The body always follows the theme that is current at build time.
            var th = Themes.Current;
            var s = Spec.Of(th, w, h, depth);
            lastSize = (w, h, depth);
            ChassisWorker.Ensure();
            var go = new GameObject("ElvomexChassis");
            go.transform.SetParent(panel, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.transform.SetAsFirstSibling(); // everything else the panel builds draws on top of its own face
            // On a cache miss the renderer stays empty until Pump has built both mesh and
            // materials for this spec.
            if (!Fill(s, mf, mr)) { Request(s, true); waiting.Add((mf, mr, s)); }
            // The emblem sits on the back plate at z = -Front + Thick; hollow liquid-glass bodies
            // get none.
            if (!s.Hollow) Emblem(go.transform, th, s.D, -s.Front + s.Thick);
            UiKit.SetLayer(go, panel.gameObject.layer);
            return go;
        }

        /// <summary>
        /// Needs both the mesh and a material array whose first entry exists.
        /// </summary>
        static bool Ready(Spec s)
        {
            return meshCache.TryGetValue(s.Key, out var m) && m != null
                   && matCache.TryGetValue(s.MatKey, out var mats) && mats != null && mats[0] != null;
        }

        /// <summary>
        /// Assigns shared assets, so every chassis of the same key and theme name uses one mesh and
        /// one material set.
        /// </summary>
        static bool Fill(Spec s, MeshFilter mf, MeshRenderer mr)
        {
            if (!Ready(s)) return false;
            mf.sharedMesh = meshCache[s.Key];
            mr.sharedMaterials = matCache[s.MatKey];
            return true;
        }

        class Job
        {
            public Spec S;
            /// <summary>
            /// True only for jobs queued on the thread pool, which are the ones counted in running.
            /// </summary>
            public bool Threaded;
            /// <summary>
            /// Written last by the worker; Pump reads Mb, Px, Pe and Err only after seeing it true.
            /// </summary>
            public volatile bool Done;
            public MB Mb;
            /// <summary>
            /// Pixel arrays for the surface texture and its optional emission map.
            /// </summary>
            public Color32[] Px, Pe;
            public Exception Err;
        }

        /// <summary>Radial search on the silhouette SDF: for each of N angles, the distance at which it crosses level.</summary>
        static Vector2[] Contour(Func<Vector2, float> sdf, float level)
        {
            var pts = new Vector2[N];
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Steps outward 4 units at a time until the SDF reaches level or the radius passes
                // 2000, leaving a bracket [lo, hi] for the bisection.
                float lo = 0f, hi = 4f;
                while (sdf(dir * hi) < level && hi < 2000f) { lo = hi; hi += 4f; } // step out to a guaranteed miss
                // 14 halvings shrink a 4-unit bracket to about 0.00024 units.
                for (int k = 0; k < 14; k++) { float m = (lo + hi) * 0.5f; if (sdf(dir * m) < level) lo = m; else hi = m; }
                // Points are indexed by angle, so loops from different SDFs and levels line up
                // index for index, which Strip and the front-face lerp rely on.
                pts[i] = dir * ((lo + hi) * 0.5f);
            }
            return pts;
        }

        /// <summary>
        /// Central differences with a half-unit step; where the field is flat the direction from
        /// the origin stands in for the gradient.
        /// </summary>
        static Vector2 Grad(Func<Vector2, float> sdf, Vector2 p)
        {
            var g = new Vector2(sdf(p + new Vector2(0.5f, 0)) - sdf(p - new Vector2(0.5f, 0)),
                                sdf(p + new Vector2(0, 0.5f)) - sdf(p - new Vector2(0, 0.5f)));
            return g.sqrMagnitude > 1e-8f ? g.normalized : p.normalized;
        }

        /// <summary>Thread-safe: no Unity calls, plain mesh data.</summary>
        static MB BuildMB(Def d, float hx, float hy, float holeR, float zf, float zb, bool hollow)
        {
            Func<Vector2, float> outer = q => Outline(d, q, new Vector2(hx, hy));
            // Content hole is a rounded rect 6 units inside the panel's half size, with corner
            // radius holeR.
            Func<Vector2, float> hole = q => SdRR(q, new Vector2(hx, hy) - new Vector2(6, 6), holeR);
            // Bevel radius is capped at 45% of the shell depth so front and back arcs never
            // overlap; Edge 6 on a 30-deep shell stays 6, Edge 22 becomes 13.5.
            float r = Mathf.Clamp(d.Edge, 1f, (zb - zf) * 0.45f);
            bool rock = d.Shape == 2;
            bool squircle = d.Shape == 3;
            // UV extents include the border and 12 more units so face UVs stay within 0 to 1.
            var ext = new Vector2(hx, hy) + new Vector2(d.Border + 12f, d.Border + 12f);
            // Stone shapes only: Vn lies in [0, 1), so the push along the outline gradient stays
            // within about plus or minus 1.6 units.
            float Wav(Vector3 p) => rock ? 3.2f * (Vn(new Vector2(p.x * 0.09f + p.z * 0.05f, p.y * 0.09f - p.z * 0.07f)) - 0.5f) : 0f;
            Vector2 UV(Vector3 p) => new Vector2(p.x / (2 * ext.x) + 0.5f, p.y / (2 * ext.y) + 0.5f);
            var mb = new MB();

            // Silhouette loops at a few depths; each cap comes out exactly the size of the loop it sits on.
            List<Vector4[]> strips = new List<Vector4[]>();
            // Each strip entry is (inset from the silhouette, z, horizontal normal scale, normal
            // z); squircles get one straight chamfer segment front and back with a fixed slanted
            // normal instead of arcs.
            if (squircle)
            {
                strips.Add(new[] { new Vector4(r, zf, .55f, -.83f), new Vector4(0, zf + r, .55f, -.83f) });
                strips.Add(new[] { new Vector4(0, zf + r, 1f, 0), new Vector4(0, zb - r, 1f, 0) });
                strips.Add(new[] { new Vector4(0, zb - r, .55f, .83f), new Vector4(r, zb, .55f, .83f) });
            }
            else
            {
                // Rounded profile: quarter arc from (r, zf) to (0, zf + r), straight side, quarter arc from (0, zb - r) to (r, zb).
                var arc = new List<Vector4>();
                // Front arc in 15 degree steps: at 0 degrees the point is inset r at zf with a
                // normal facing -z, at 90 degrees it reaches the silhouette at zf + r with a
                // sideways normal.
                for (int i = 0; i <= 6; i++) { float a = i * 15f * Mathf.Deg2Rad; arc.Add(new Vector4(r * (1 - Mathf.Sin(a)), zf + r * (1 - Mathf.Cos(a)), Mathf.Sin(a), -Mathf.Cos(a))); }
                for (int i = 6; i >= 0; i--) { float a = i * 15f * Mathf.Deg2Rad; arc.Add(new Vector4(r * (1 - Mathf.Sin(a)), zb - r * (1 - Mathf.Cos(a)), Mathf.Sin(a), Mathf.Cos(a))); }
                // 14 profile points give 13 strips, the one between the two arcs being the
                // straight side wall.
                for (int i = 0; i < arc.Count - 1; i++) strips.Add(new[] { arc[i], arc[i + 1] });
            }

            // Adjacent strips share an inset, so each contour is computed once per inset value.
            var loopCache = new Dictionary<float, Vector2[]>();
            Vector2[] Loop(float inset)
            {
                if (!loopCache.TryGetValue(inset, out var l)) loopCache[inset] = l = Contour(outer, -inset);
                return l;
            }
            float depth = zb - zf;
            foreach (var st in strips)
            {
                var loops = new int[2][];
                for (int e = 0; e < 2; e++)
                {
                    var ev = st[e];
                    // The inset is passed as a negative level, so the loop lies that far inside
                    // the silhouette.
                    Vector2[] sect = Loop(ev.x);
                    loops[e] = new int[N];
                    for (int i = 0; i < N; i++)
                    {
                        var gd = Grad(outer, sect[i]);
                        var p = new Vector3(sect[i].x, sect[i].y, ev.y);
                        p += (Vector3)(gd * Wav(p));
                        // Each strip adds its own copies of both loops, giving hard normals at
                        // strip seams; u wraps 8 times around the loop and v runs from 0 at the
                        // front to 1 at the back.
                        loops[e][i] = mb.Add(p, new Vector3(gd.x * ev.z, gd.y * ev.z, ev.w), new Vector2(i * 8f / N, (ev.y - zf) / depth));
                    }
                }
                mb.Strip(loops[0], loops[1], 0);
            }

            // Front face: rings from the outer contour in to the content hole; stone bodies get a slight wobble.
            Vector2[] outerLoop = Loop(r), holeLoop = Contour(hole, 0);
            int[] prev = null;
            // Five rings interpolated index by index give four bands between the rim and the hole.
            for (int j = 0; j <= 4; j++)
            {
                float t = j / 4f;
                int[] ring = new int[N];
                for (int i = 0; i < N; i++)
                {
                    var pos = Vector2.Lerp(outerLoop[i], holeLoop[i], t);
                    // Only the inner rings wobble, so the outermost and innermost rings stay flat
                    // and meet the bevel and the lip exactly.
                    float z = zf + (rock && j > 0 && j < 4 ? Wav(new Vector3(pos.x, pos.y, 3f)) * 0.8f : 0f);
                    var p = new Vector3(pos.x, pos.y, z);
                    ring[i] = mb.Add(p, Vector3.back, UV(p));
                }
                if (prev != null) mb.Strip(prev, ring, 0);
                prev = ring;
            }

            // Inner lip: wall around the content hole, from the front face back to the panel.
            var lipFront = new int[N]; var lipBack = new int[N];
            for (int i = 0; i < N; i++)
            {
                // Negated gradient turns the wall normals toward the hole's centre.
                var gr = -Grad(hole, holeLoop[i]);
                lipFront[i] = mb.Add(new Vector3(holeLoop[i].x, holeLoop[i].y, zf), new Vector3(gr.x, gr.y, 0), new Vector2(i * 8f / N, 0));
                lipBack[i] = mb.Add(new Vector3(holeLoop[i].x, holeLoop[i].y, 1.5f), new Vector3(gr.x, gr.y, 0), new Vector2(i * 8f / N, 0.1f));
            }
            mb.Strip(lipFront, lipBack, 0);

            // Closed variants seal the back of the body.
            if (!hollow)
            {
                // Back cap is a fan from a centre vertex at the origin to the inset-r loop, kept
                // in submesh 1 so it can take its own material.
                var cap = Loop(r);
                int c = mb.Add(new Vector3(0, 0, zb), Vector3.forward, new Vector2(.5f, .5f));
                var ri = new int[N];
                for (int i = 0; i < N; i++) { var p = new Vector3(cap[i].x, cap[i].y, zb); ri[i] = mb.Add(p, Vector3.forward, UV(p)); }
                for (int i = 0; i < N; i++) mb.T[1].AddRange(new[] { c, ri[i], ri[(i + 1) % N] });
            }

            // Trim rings: around the content hole, along the outer rim, and close around the hole.
            if ((d.Trim & 1) != 0) RingBand(mb, hole, 2f, 7f, zf - 2.5f, 2);
            if ((d.Trim & 2) != 0) RingBand(mb, outer, -(r + 7f), -(r + 4f), zf - 0.6f, 3);
            if ((d.Trim & 4) != 0) RingBand(mb, hole, 1.5f, 4f, zf - 0.6f, 4);
            return mb;
        }

        /// <summary>
        /// Uses Unity's Mesh API, so it runs on the main thread, in Pump.
        /// </summary>
        static Mesh ToMesh(MB mb)
        {
            var mesh = new Mesh { name = "ElvomexChassis" };
            // Beyond 65000 vertices the 16-bit index format cannot address them all, so 32-bit
            // indices are used.
            if (mb.V.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(mb.V); mesh.SetNormals(mb.Nm); mesh.SetUVs(0, mb.Uv);
            // Five submeshes in the order of the material array from Materials.
            mesh.subMeshCount = 5;
            for (int m = 0; m < 5; m++) mesh.SetTriangles(mb.T[m], m);
            mesh.RecalculateBounds();
            // Marking the mesh no longer readable frees its CPU-side copy after upload.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Raised band between two offset contours of sdf: a flat top at z facing -z and two side
        /// walls running from z back to z + 2.5.
        /// </summary>
        static void RingBand(MB mb, Func<Vector2, float> sdf, float l0, float l1, float z, int sub)
        {
            Vector2[] a = Contour(sdf, l0), b = Contour(sdf, l1);
            int[] ia = new int[N], ib = new int[N], ja = new int[N], jb = new int[N];
            float fz = z + 2.5f;
            for (int i = 0; i < N; i++)
            {
                ia[i] = mb.Add(new Vector3(a[i].x, a[i].y, z), Vector3.back, Vector2.zero);
                // u is 0 along the inner contour and 1 along the outer one.
                ib[i] = mb.Add(new Vector3(b[i].x, b[i].y, z), Vector3.back, Vector2.one);
                var ga = -Grad(sdf, a[i]); var gb = Grad(sdf, b[i]); // outward walls for both strips, as strips need
                ja[i] = mb.Add(new Vector3(a[i].x, a[i].y, fz), new Vector3(ga.x, ga.y, 0), Vector2.zero);
                jb[i] = mb.Add(new Vector3(b[i].x, b[i].y, fz), new Vector3(gb.x, gb.y, 0), Vector2.one);
            }
            mb.Strip(ia, ib, sub);
            var wa = new int[N]; var wb = new int[N];
            // The top loops are added again with sideways normals, so the flat top and the walls
            // meet at a hard edge instead of a blended normal.
            for (int i = 0; i < N; i++)
            {
                var ga = -Grad(sdf, a[i]); var gb = Grad(sdf, b[i]);
                wa[i] = mb.Add(new Vector3(a[i].x, a[i].y, z), new Vector3(ga.x, ga.y, 0), Vector2.zero);
                wb[i] = mb.Add(new Vector3(b[i].x, b[i].y, z), new Vector3(gb.x, gb.y, 0), Vector2.one);
            }
            mb.Strip(wa, ja, sub); mb.Strip(wb, jb, sub);
        }

        // ---------------- materials ----------------

        static Material Lit(Color baseC, float metal, float smooth, Texture2D tex, Texture2D emisTex, Color emis)
        {
            // Shader is found once and kept in the static field; each name is tried in turn until
            // one is found.
            if (lit == null) lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit") ?? Shader.Find("Standard");
            if (lit == null) lit = Shader.Find("Unlit/Color");
            var m = new Material(lit);
            baseC.a = 1f;
            // Properties are set only when the shader exposes them, so one call serves both the
            // pipeline shaders and the built-in ones.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseC);
            if (m.HasProperty("_Color")) m.color = baseC;
            if (tex != null) { if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex); if (m.HasProperty("_MainTex")) m.mainTexture = tex; }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            // Culling off draws both sides of every triangle, whichever way it is wound.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
            // Emission is always enabled; bodies without glow pass a dark emission colour.
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; // baked lighting can't see runtime specular highlights
            if (emisTex != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", emisTex);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emis);
            return m;
        }

        /// <summary>Per submesh: 0 body, 1 back cap, 2 trim walls, 3 rim glow, 4 ring glow.</summary>
        static Material[] Materials(Def d)
        {
            var baseC = d.A;
            float metal = 0f, smooth = 0.5f;
            switch (d.Mat)
            {
                // Example: finish 0 with Rough 0.25 gives smoothness 0.8; finish 1 with the same
                // roughness gives 0.755.
                case 0: metal = 0.9f; smooth = 1f - d.Rough * 0.8f; break;
                case 1: smooth = 0.88f - d.Rough * 0.5f; break;
                case 2: smooth = 0.22f; break;
                case 3: smooth = 0.3f; break;
                case 4: metal = 0.1f; smooth = 0.95f; break;
                case 5: smooth = 0.06f; break;
                case 6: smooth = 0.90f; break;
                case 7: metal = 0.30f; smooth = 0.96f; break;
            }
            float emis = d.Mat == 4 || d.Mat == 7 ? 0.22f : d.Mat == 5 ? 0.16f : 0.12f;
            Texture2D tex = null, emisTex = null;
            Color eColor = baseC * emis;
            // Stone finish or pattern 4 use the rock texture, whose seams glow in Glow times 2.6.
            if (d.Mat == 3 || d.Pat == 4)
            {
                tex = RockTex(d, out emisTex); eColor = d.Glow * 2.6f;
            }
            else if (d.Pat != 0 && d.Pat != 5 && d.Pat != 6)
            {
                tex = PatternTex(d, out emisTex);
                if (emisTex != null) eColor = d.Pat == 3 ? Color.white * 1.2f : d.B * 1.8f; // grid/sparkle wear their second colour as light
            }
            // Patterns without an emission map carry all their colour in the texture, so the tint
            // turns white and the glow becomes a dim white.
            if (tex != null && d.Mat != 3 && emisTex == null) { baseC = Color.white; eColor = Color.white * emis * 0.6f; }
            // Non-stone textures are tinted white so the pixels show unchanged.
            var front = Lit(tex != null && d.Mat != 3 ? Color.white : baseC, metal, smooth, tex, emisTex, eColor);
            // Stone bodies also end up with a white base tint where the shader has _BaseColor, so
            // the rock pixels show their own colour.
            if (d.Mat == 3 && front.HasProperty("_BaseColor")) front.SetColor("_BaseColor", Color.white);
            // Pattern 6 gives the back cap a solid B-coloured material; every other pattern reuses
            // the front material instance.
            Material rear = d.Pat == 6 ? Lit(d.B, metal, smooth, null, null, d.B * emis) : front;
            var walls = Lit(d.TrimC, .95f, .85f, null, null, d.TrimC * .08f); // fine shine on the border band
            // Rim and ring bands have a black base and get all their colour from emission at four
            // times strength.
            var rims = Lit(Color.black, 0f, 0.5f, null, null, d.Glow * 4f);
            var rings = Lit(Color.black, 0f, 0.5f, null, null, d.TrimC * 4f);
            return new[] { front, rear, walls, rims, rings };
        }

        /// <summary>In-world logomark on the back face of the panel: wide "TUM" with the full title in small type.</summary>
        static void Emblem(Transform parent, Theme th, Def d, float zb)
        {
            // Any exception while building the text objects is logged as a warning and leaves the
            // chassis without an emblem.
            try
            {
                var go = new GameObject("ElvomexEmblem");
                go.transform.SetParent(parent, false);
                // Placed 0.4 units behind the back plate and turned 180 degrees so the text faces
                // out from the back.
                go.transform.localPosition = new Vector3(0, 12f, zb + 0.4f);
                go.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                var m = go.AddComponent<TextMeshPro>();
                // Noir, and any theme without a font name, asks FontLib for Georgia; a missing
                // font keeps the component's default.
                var logo = FontLib.Get(string.IsNullOrEmpty(th.Font) || th.Name == "Noir" ? "Georgia" : th.Font);
                if (logo) m.font = logo;
                m.text = "TUM";
                m.fontSize = 900f;
                m.characterSpacing = 8f; m.alignment = TextAlignmentOptions.Center; m.textWrappingMode = TextWrappingModes.NoWrap;
                m.rectTransform.sizeDelta = new Vector2(320f, 120f);
                var ec = d.Mat == 3 ? d.Glow : (d.Pat == 6 ? th.Text : Themes.Fade(th.Text, 0.85f));
                // Pattern 6 overrides the colour by the brightness of B: dark text on a light back
                // cap, light text on a dark one.
                if (d.Pat == 6) ec = d.B.grayscale > 0.5f ? new Color(0.10f, 0.10f, 0.12f) : new Color(0.95f, 0.95f, 0.97f);
                m.color = ec;
                var sub = new GameObject("ElvomexEmblemSub");
                sub.transform.SetParent(parent, false);
                sub.transform.localPosition = new Vector3(0, -48f, zb + 0.4f);
                sub.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                var s = sub.AddComponent<TextMeshPro>();
                if (logo) s.font = logo;
                s.text = "ELVOMEX'S UTILITY MENU";
                s.fontSize = 110f; s.characterSpacing = 30f; s.alignment = TextAlignmentOptions.Center; s.textWrappingMode = TextWrappingModes.NoWrap;
                s.rectTransform.sizeDelta = new Vector2(320f, 30f);
                s.color = Themes.Fade(ec, 0.70f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Chassis emblem: " + ex.Message); }
        }

        /// <summary>
        /// Mipmapped, repeating and trilinear, so the wrapping u coordinate on the bevel tiles the
        /// texture.
        /// </summary>
        static Texture2D NewTex(int s)
        {
            return new Texture2D(s, s, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
        }

        /// <summary>
        /// 1 for the stone texture, 2 for a pattern texture and 0 for none, matching the branches
        /// in Materials.
        /// </summary>
        static int TexKind(Def d) => d.Mat == 3 || d.Pat == 4 ? 1 : (d.Pat != 0 && d.Pat != 5 && d.Pat != 6 ? 2 : 0);
        /// <summary>
        /// Stone keys use A, Glow and Pat, pattern keys use Pat, A and B, so themes that match on
        /// those share one texture whatever their finish.
        /// </summary>
        static string TexKey(Def d) => TexKind(d) == 1 ? "rock" + d.A.ToString() + d.Glow.ToString() + d.Pat
            : "pat" + d.Pat + d.A.ToString() + d.B.ToString();

        static bool TexReady(Def d)
        {
            if (TexKind(d) == 0) return true;
            return texCache.TryGetValue(TexKey(d), out var t) && t != null;
        }

        /// <summary>
        /// Apply with makeNoLongerReadable frees the CPU copy once mipmaps are uploaded.
        /// </summary>
        static Texture2D Upload(Color32[] px)
        {
            var t = NewTex(TS); t.SetPixels32(px); t.Apply(true, true); return t;
        }

        /// <summary>
        /// The first stored texture for a key is kept and later results are dropped; the emission
        /// map goes under the key plus "e".
        /// </summary>
        static void StoreTex(Def d, Color32[] px, Color32[] pe)
        {
            string k = TexKey(d);
            if (texCache.TryGetValue(k, out var existing) && existing != null) return;
            texCache[k] = Upload(px);
            if (pe != null) texCache[k + "e"] = Upload(pe);
        }

        /// <summary>Seamless stone: slabs in the colour of a, with darker mortar seams that carry the glow colour and the emission.</summary>
        static Texture2D RockTex(Def d, out Texture2D emis)
        {
            // When nothing is cached yet, the pixels are computed here on the main thread.
            string k = TexKey(d);
            if (!texCache.TryGetValue(k, out var t) || t == null)
            {
                RockPixels(d, out var px, out var pe); StoreTex(d, px, pe); t = texCache[k];
            }
            // emis comes out null when no emission map was stored for this key.
            texCache.TryGetValue(k + "e", out emis);
            return t;
        }

        /// <summary>One tileable pattern texture per distinct look, cached by its key.</summary>
        static Texture2D PatternTex(Def d, out Texture2D emis)
        {
            string k = TexKey(d);
            if (!texCache.TryGetValue(k, out var t) || t == null)
            {
                PatternPixels(d, out var px, out var pe); StoreTex(d, px, pe); t = texCache[k];
            }
            texCache.TryGetValue(k + "e", out emis);
            return t;
        }

        static void RockPixels(Def d, out Color32[] px, out Color32[] pe)
        {
            px = new Color32[TS * TS];
            pe = new Color32[TS * TS];
            bool mossy = d.Pat == 4;
            for (int y = 0; y < TS; y++)
            for (int x = 0; x < TS; x++)
            {
                var uv = new Vector2(x, y) / TS;
                // Voronoi slabs on a slightly warped grid, with a finer second layer of cracks
                Vector2 w = uv + 0.06f * new Vector2(Fbm(uv * 6f) - .5f, Fbm(uv * 6f + new Vector2(5, 1)) - .5f);
                // Distance to the nearest seam: the lesser of a coarse 7-cell layer and a finer
                // 15-cell layer scaled by 1.6 plus 0.012.
                float e = Mathf.Min(Edge(w * 7f, 1), Edge(w * 15f, 2) * 1.6f + 0.012f);
                // Plateaus: outside them the seam distance grows, so the faces stay flat
                float plateau = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(mossy ? 0.52f : 0.36f, mossy ? 0.62f : 0.46f, Fbm(uv * 3f + new Vector2(11, 3))));
                e += (1f - plateau) * 0.5f;
                float mortar = 0.030f + 0.030f * Fbm(uv * 9f + new Vector2(2, 2));
                // Mortar mask: 1 within the mortar width, fading to 0 over the next 0.025; at e =
                // mortar + 0.0125 it is 0.5.
                float m = Mathf.Clamp01(1f - (e - mortar) / 0.025f);
                float shadow = Mathf.Exp(-Mathf.Max(e - mortar, 0f) * 24f) * 0.35f; // dark sag in the seam
                // Fbm lies in [0, 1), so wear ranges from 0.55 to 1.45; the conversion to Color32
                // clamps channels that go above 1.
                float wear = 0.55f + 0.9f * Fbm(uv * 18f);
                var lightC = d.A * wear; lightC.a = 1f;
                px[y * TS + x] = Color.Lerp(lightC, Color.black, m * 0.8f) + d.Glow * shadow * 0.25f;
                float emis = Mathf.Clamp01(m + shadow); // mortar only: the slabs stay dark
                pe[y * TS + x] = new Color(emis, emis, emis, 1f);
            }
        }

        /// <summary>Surface patterns: diagonal stripes, grid, stars/sparkle, gradient, swirl and waves; grid and stars/sparkle also get an emission map.</summary>
        static void PatternPixels(Def d, out Color32[] px, out Color32[] pe)
        {
            px = new Color32[TS * TS];
            pe = null;
            // Only grid, stars and sparkle get an emission map; the rest leave pe null.
            if (d.Pat == 2 || d.Pat == 3 || d.Pat == 9) pe = new Color32[TS * TS];
            for (int y = 0; y < TS; y++)
            {
                for (int x = 0; x < TS; x++)
                {
                    var uv = new Vector2(x, y) / TS;
                    Color c = d.A;
                    float emis = 0f;
                    switch (d.Pat)
                    {
                        // (x + y) times 9 gives 18 hard stripes across the tile and lands on whole
                        // numbers at the edges, so the pattern tiles.
                        case 1: c = (Mathf.Repeat((uv.x + uv.y) * 9f, 1f) < 0.5f) ? d.A : d.B; break; // hard diagonal
                        case 2:
                        {
                            // 12 cells per side; gx and gy measure distance from the cell centre,
                            // so emission rises in the last 0.06 before each cell border.
                            float gx = Mathf.Abs(Mathf.Repeat(uv.x * 12f, 1f) - 0.5f), gy = Mathf.Abs(Mathf.Repeat(uv.y * 12f, 1f) - 0.5f);
                            emis = Mathf.SmoothStep(0.44f, 0.5f, Mathf.Max(gx, gy)); c = Color.Lerp(d.A, d.B, emis); break;
                        }
                        case 3:
                        case 9:
                        {
                            // 220 by 220 cells, about 1.5% of them lit (hash above 0.985) at a
                            // brightness between 0.6 and 1.
                            var cell = new Vector2(Mathf.Floor(uv.x * 220f), Mathf.Floor(uv.y * 220f));
                            float h = Hash(cell);
                            emis = h > 0.985f ? 0.6f + 0.4f * Hash(new Vector2(x, y)) : 0f;
                            c = Color.Lerp(d.A, d.Pat == 3 ? Color.white : d.B, emis); break;
                        }
                        case 7: c = Color.Lerp(d.B, d.A, uv.y); break; // gradient: clean two-tone sweep
                        case 8: // swirl: Fbm banded into soft alternating ribbons
                            // Sampling at 3 across and 40 up stretches the noise into ribbons that
                            // run along x.
                            c = Color.Lerp(d.A, d.B, Mathf.SmoothStep(0.35f, 0.70f, Fbm(new Vector2(uv.x * 3f, uv.y * 40f))));
                            break;
                        case 10: // waves: noisy diagonal bands, the second colour along the crests
                        {
                            // Sine of the diagonal plus noise; near its zeros the colour goes to
                            // B, forming the crest lines.
                            float wv = Mathf.Abs(Mathf.Sin((uv.x + uv.y) * 8f + Fbm(uv * 5f) * 6f));
                            c = Color.Lerp(d.B, d.A, Mathf.SmoothStep(0f, 0.25f, wv));
                            break;
                        }
                    }
                    c.a = 1f;
                    px[y * TS + x] = c;
                    if (pe != null) pe[y * TS + x] = new Color(emis, emis, emis, 1f);
                }
            }
        }

        /// <summary>
        /// Sine-based hash; the fractional part lies in [0, 1).
        /// </summary>
        static float Hash(Vector2 p) { float h = Mathf.Sin(p.x * 127.1f + p.y * 311.7f) * 43758.547f; return h - Mathf.Floor(h); }

        /// <summary>
        /// Value noise: hashes at the four lattice corners blended with a smoothstep weight, giving
        /// values in [0, 1).
        /// </summary>
        static float Vn(Vector2 x)
        {
            var i = new Vector2(Mathf.Floor(x.x), Mathf.Floor(x.y));
            var f = x - i; f = new Vector2(f.x * f.x * (3 - 2 * f.x), f.y * f.y * (3 - 2 * f.y));
            float a = Hash(i), b = Hash(i + Vector2.right), c = Hash(i + Vector2.up), d = Hash(i + Vector2.one);
            return Mathf.Lerp(Mathf.Lerp(a, b, f.x), Mathf.Lerp(c, d, f.x), f.y);
        }

        /// <summary>
        /// Four octaves at about double frequency and half amplitude each; dividing by 0.9375, the
        /// sum of the amplitudes, keeps the result in [0, 1).
        /// </summary>
        static float Fbm(Vector2 p)
        {
            float v = 0, amp = .5f;
            for (int i = 0; i < 4; i++) { v += amp * Vn(p); p = p * 2.03f + new Vector2(1.7f, 9.2f); amp *= .5f; }
            return v / .9375f;
        }

        /// <summary>Distance to the nearest cell border of Voronoi noise.</summary>
        static float Edge(Vector2 x, int seed)
        {
            var i = new Vector2(Mathf.Floor(x.x), Mathf.Floor(x.y));
            var f = x - i;
            Vector2 o1 = Vector2.zero, nearCell = Vector2.zero; float f1 = 8f;
            for (int j = -1; j <= 1; j++) for (int k = -1; k <= 1; k++)
            {
                var nb = new Vector2(k, j);
                var po = new Vector2(Hash(i + nb + new Vector2(seed * 17, 3)), Hash(i + nb + new Vector2(7, seed * 31)));
                // The first pass finds the nearest feature point in the 3×3 neighbourhood. nearCell
                // keeps its cell.
                var d = nb + po - f; float sd = Vector2.Dot(d, d);
                // Stores the offset to the nearest point and the cell it belongs to.
                if (sd < f1) { f1 = sd; o1 = d; nearCell = nb; }
            }
            float f2 = 8f;
            // The second pass scans a 5 by 5 block around the nearest cell, wide enough to find
            // each neighbour whose border lies close.
            for (int j = -2; j <= 2; j++) for (int k = -2; k <= 2; k++)
            {
                var nb = nearCell + new Vector2(k, j);
                var po = new Vector2(Hash(i + nb + new Vector2(seed * 17, 3)), Hash(i + nb + new Vector2(7, seed * 31)));
                var d = nb + po - f;
                // Distance from the pixel to the perpendicular bisector between the nearest point
                // and this one; the nearest point itself is skipped by the near-zero test.
                if ((o1 - d).sqrMagnitude > 1e-5f) f2 = Mathf.Min(f2, Vector2.Dot(0.5f * (o1 + d), (d - o1).normalized));
            }
            return f2;
        }

        // ---------------- background preparation ----------------

        /// <summary>Queues every theme's body at the last built size for background prewarming.</summary>
        internal static void QueueWarmup()
        {
            // Before the first Build there is no size to warm up at.
            if (lastSize.w <= 0) return;
            foreach (var th in Themes.All)
            {
                if (th == null) continue;
                // A theme whose spec throws is skipped.
                try { warmQueue.Enqueue(Spec.Of(th, lastSize.w, lastSize.h, lastSize.depth)); }
                catch (Exception) { }
            }
        }

        /// <summary>Per-frame, main thread: pick up finished background jobs and feed idle warmup slots.</summary>
        internal static void Pump()
        {
            Job ready = null;
            // At most one finished job is collected per frame.
            foreach (var j in jobs.Values) if (j.Done) { ready = j; break; }
            if (ready != null)
            {
                jobs.Remove(ready.S.Key);
                if (ready.Threaded) running = Mathf.Max(0, running - 1);
                var s = ready.S;
                try
                {
                    // Rethrowing lets a worker failure reach the same log warning as a main-thread
                    // failure; the remaining asset steps for this spec are then skipped.
                    if (ready.Err != null) throw ready.Err;
                    if (ready.Mb != null) meshCache[s.Key] = ToMesh(ready.Mb);     // assets built off the main thread
                    if (ready.Px != null) StoreTex(s.D, ready.Px, ready.Pe);
                    // When the job brought no mesh and the cache still lacks one, the mesh is
                    // built inline on the main thread.
                    if (!meshCache.ContainsKey(s.Key) || meshCache[s.Key] == null)
                        meshCache[s.Key] = ToMesh(BuildMB(s.D, s.Hx, s.Hy, s.HoleR, -s.Front, -s.Front + s.Thick, s.Hollow));
                    // Materials need the Unity API, so they are made here; Materials may compute a
                    // missing texture inline.
                    if (!(matCache.TryGetValue(s.MatKey, out var m) && m != null && m[0] != null))
                        matCache[s.MatKey] = Materials(s.D);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Chassis: " + e.Message); }
                // Iterates backward so RemoveAt leaves unvisited entries in place.
                for (int i = waiting.Count - 1; i >= 0; i--) // re-fill anything that was waiting for exactly this
                {
                    var w = waiting[i];
                    // Destroyed components compare equal to null and are dropped.
                    if (w.mf == null || w.mr == null) { waiting.RemoveAt(i); continue; }
                    // Only renderers whose keys are now fully ready are filled; others keep
                    // waiting for a later job.
                    if (Fill(w.s, w.mf, w.mr)) waiting.RemoveAt(i);
                }
            }
            if (running == 0 && jobs.Count == 0 && warmQueue.Count > 0) Request(warmQueue.Dequeue(), false); // staggered: one bump per frame
        }

        /// <summary>Start preparing a spec: mesh and texture pixels are built on the thread pool and turned into assets in Pump.</summary>
        static void Request(Spec s, bool urgent)
        {
            // Nothing to do when the assets are already cached or a job for this key exists.
            if (Ready(s) || jobs.ContainsKey(s.Key)) return;
            bool needMesh = !meshCache.TryGetValue(s.Key, out var em) || em == null;
            bool needTex = !TexReady(s.D);
            // The job is registered before any work starts, so a second Request for the same key
            // returns early.
            var j = new Job { S = s };
            jobs[s.Key] = j;
            if (!needMesh && !needTex) { j.Done = true; return; } // recolour only: cached mesh + procedural textures
            // Counted here and released in Pump when the job is collected.
            running++;
            j.Threaded = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Face at -Front and back plate at -Front + Thick, the same arguments Pump's
                    // inline fallback passes.
                    if (needMesh) j.Mb = BuildMB(s.D, s.Hx, s.Hy, s.HoleR, -s.Front, -s.Front + s.Thick, s.Hollow);
                    if (needTex)
                    {
                        // Main-thread texture path produces identical pixels (cached), so results are interchangeable
                        if (TexKind(s.D) == 1) RockPixels(s.D, out j.Px, out j.Pe); else PatternPixels(s.D, out j.Px, out j.Pe);
                    }
                }
                catch (Exception e) { j.Err = e; } // surfaces on the main thread like the inline build would
                // Set after every result field and also after a failure, so Pump always collects
                // the job.
                j.Done = true;
            });
        }

        /// <summary>Axis-aligned rounded rect SDF in local units (hh = half size).</summary>
        static float SdRR(Vector2 p, Vector2 hh, float r)
        {
            // Radius is clamped to the smaller half size; a point 5 units right of the edge at y =
            // 0 returns 5.
            r = Mathf.Min(r, Mathf.Min(hh.x, hh.y));
            Vector2 q = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y)) - hh + new Vector2(r, r);
            return new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0) - r;
        }

        /// <summary>Axis-aligned box SDF with its corners cut off at 45 degrees by c.</summary>
        static float SdCham(Vector2 p, Vector2 hh, float c)
        {
            Vector2 q = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y)) - hh;
            float box = new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0);
            // The cut line is |x| + |y| = hx + hy - c, so c = 0 leaves the box whole; multiplying
            // by 0.7071068 turns that expression into a true distance.
            return Mathf.Max(box, (Mathf.Abs(p.x) + Mathf.Abs(p.y) - (hh.x + hh.y - c)) * 0.7071068f);
        }

        /// <summary>Silhouette distance for the def's shape, grown by its border.</summary>
        static float Outline(Def d, Vector2 q, Vector2 sh)
        {
            // Example: half size 200 by 150 with Border 14 grows to 214 by 164.
            Vector2 hh = sh + new Vector2(d.Border, d.Border);
            switch (d.Shape)
            {
                case 1: case 3: return SdCham(q, hh, d.Corner);               // chamfered / angular
                case 2:                                                        // stone: lumpy deep edge, never taller than the shell
                    // The three noise terms add up to at most about plus or minus 6, and the
                    // 4-unit shrink offsets some of that outward reach.
                    return SdRR(q, hh - new Vector2(4, 4), d.Corner)
                           + 7f * (Fbm(q * 0.016f + new Vector2(1.3f, 0)) - 0.5f)
                           + 3.5f * (Fbm(q * 0.040f + new Vector2(7.0f, 0)) - 0.5f)
                           + 1.5f * (Vn(q * 0.12f + new Vector2(2, 0)) - 0.5f);
                case 5:                                                        // diamond: two opposite corners cut along the diagonal
                {
                    float box = SdRR(q, hh, 4f);
                    // q.x - q.y is largest at the lower-right corner and -q.x + q.y at the
                    // upper-left, so only those two corners are cut.
                    float corner = hh.x + hh.y - d.Corner;
                    return Mathf.Max(box, Mathf.Max((q.x - q.y - corner) * 0.7071f, (-q.x + q.y - corner) * 0.7071f));
                }
                default: return SdRR(q, hh, d.Corner);                         // rounded and squishy share the plain rounded outline
            }
        }
    }
}
