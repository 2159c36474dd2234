/*
 * Runs a set of optional effects and tools from one MonoBehaviour whose Update, once G.Ready is
 * true, refreshes smoothed hand and head speeds and then ticks every feature in a fixed order,
 * each one checking its own S setting and creating or hiding its objects as needed. The hand
 * velocities computed there feed the touch decals and the throw speed when a grabbed object is
 * released. Static entry points such as measuring, notes, fireworks and clearing reach the live
 * component through the static I, set in Awake. The nested Sandbox class builds a prop catalog
 * from meshes found at runtime, spawns props and bounce pads as Rigidbodies kept in the
 * component's sandbox list, and launches the player's body when a hand or the estimated feet enter
 * a pad. Most collections are capped (40 decals, 80 strokes, 40 sandbox bodies, 20 notes) with the
 * oldest removed first, while bubbles simply stop spawning at 60.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace TorriFen
{
    /// <summary>
    /// TorriFen Mods: a catalog of client-side misc mods. Tools (measuring, height, compass),
    /// reminder notes, hand trails, speed lines, weather, touch prints/rings, VR doodling, bubbles,
    /// a physics ball, a laser pointer, fireworks, and sandbox props and bounce pads.
    /// </summary>
    public class ModsKit : MonoBehaviour
    {
        /// <summary>
        /// Holds whichever instance ran Awake last; static entry points such as Measure, DropNote
        /// and ClearSandbox return early while it is null.
        /// </summary>
        public static ModsKit I;
        private void Awake() => I = this;

        /// <summary>
        /// Index of the built-in Ignore Raycast layer. The ball is put on it, and the masks ~(1
        /// &lt;&lt; IgnoreRaycast) used below skip that layer, so hand touches, the height readout
        /// and the laser pass through the ball.
        /// </summary>
        const int IgnoreRaycast = 2;

        /// <summary>
        /// Returns the material from Gfx.Unlit(c). When transparency is asked for and the material
        /// has a URP _Surface property, it is switched to alpha blending (source alpha, one minus
        /// source alpha) with depth writes off and moved to queue 3000 so it draws after opaque
        /// geometry. Without _Surface the material comes back unchanged.
        /// </summary>
        static Material Mat(Color c, bool transparent)
        {
            var m = Gfx.Unlit(c);
            if (transparent && m.HasProperty("_Surface"))
            {
                m.SetFloat("_Surface", 1); m.SetFloat("_Blend", 0);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
            }
            return m;
        }

        static Texture2D tex;
        /// <summary>
        /// Soft round sprite built once and cached in tex. Each pixel's alpha is (1 - d)^2, where d
        /// is the pixel centre's distance from the middle divided by 16: about 1 at the centre,
        /// 0.25 halfway out, and 0 on and beyond the edge circle. It is shared by the weather and
        /// firework particle materials.
        /// </summary>
        static Texture2D Dot
        {
            get
            {
                if (tex != null) return tex;
                // Clamp wrapping keeps the transparent border from sampling the opposite edge.
                tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16, 16)) / 16f;
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
                }
                tex.Apply();
                return tex;
            }
        }

        /// <summary>
        /// Creates a Unity primitive and, unless keepCollider is true, destroys its collider so
        /// purely visual pieces are not left with one.
        /// </summary>
        static GameObject Prim(PrimitiveType t, string name, bool keepCollider = false)
        {
            var go = GameObject.CreatePrimitive(t);
            go.name = name;
            if (!keepCollider) { var c = go.GetComponent<Collider>(); if (c) Destroy(c); }
            return go;
        }

        /// <summary>
        /// Read on each use rather than cached, so anything created later takes the current theme's
        /// accent.
        /// </summary>
        static Color Accent => Themes.Current.AccA;

        // ---- per-frame effects -----------------------------------------------------------
        Vector3[] handPrev = new Vector3[2], handVel = new Vector3[2];
        /// <summary>
        /// Per-hand arrays are indexed 0 for G.Hand(true) and 1 for G.Hand(false). wasTouching
        /// holds the previous frame's contact, so a touch effect fires only on the first frame of
        /// contact.
        /// </summary>
        bool[] wasTouching = new bool[2];
        Vector3 headPrev;
        float headSpeed;

        void Update()
        {
            if (!G.Ready) return;
            // Floored so a zero frame time never divides by zero below.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            for (int k = 0; k < 2; k++)
            {
                Vector3 p = G.Hand(k == 0).position;
                // Each hand's velocity moves halfway toward this frame's raw value. For example, a
                // stored 1 m/s and a raw 3 m/s give 2 m/s. This damps tracking jitter before
                // Touches and Grabbing read it later in the same frame.
                handVel[k] = Vector3.Lerp(handVel[k], (p - handPrev[k]) / dt, 0.5f);
                handPrev[k] = p;
            }
            // Head speed blends only 20% toward the raw value per frame, so the speed lines fade
            // in over several frames rather than flashing on one jump.
            if (G.Head != null) { headSpeed = Mathf.Lerp(headSpeed, (G.Head.position - headPrev).magnitude / dt, 0.2f); headPrev = G.Head.position; }
            Trails();
            SpeedLines();
            Weather();
            Touches();
            Doodle();
            Bubbles();
            BallTick();
            Grabbing();
            Sandbox.TickPads();
            Rockets();
            Laser();
            UpdateFading();
            // Sandbox objects exist only while Movement.Allowed is true; as soon as it turns
            // false, spawned props and pads are removed and a toast explains why. The count check
            // stops this from firing every frame.
            if (!Movement.Allowed && sandbox.Count > 0)
            {
                ClearSandbox();
                Toasts.Show("Sandbox cleared", "Sandbox only works in private and modded lobbies", "alerts");
            }
        }

        TrailRenderer[] trails = new TrailRenderer[2];
        /// <summary>
        /// Keeps one trail per hand, created on first use as a child at the hand's origin, and only
        /// hidden, not destroyed, when the setting is off. Length and the theme gradient (AccA to
        /// AccB, alpha 0.9 to 0) are reapplied every frame, so setting and theme changes show at
        /// once. Width tapers from 0.025 to 0 along the trail.
        /// </summary>
        void Trails()
        {
            for (int k = 0; k < 2; k++)
            {
                if (!S.ModTrails.Value) { if (trails[k]) trails[k].gameObject.SetActive(false); continue; }
                if (trails[k] == null)
                {
                    var go = new GameObject("ElvomexTrail" + k);
                    go.transform.SetParent(G.Hand(k == 0), false);
                    var tr = go.AddComponent<TrailRenderer>();
                    tr.minVertexDistance = 0.01f;
                    tr.widthCurve = AnimationCurve.EaseInOut(0, 0.025f, 1, 0);
                    tr.material = Mat(Color.white, true);
                    trails[k] = tr;
                }
                var t = trails[k];
                t.gameObject.SetActive(true);
                t.time = S.ModTrailLength.Value;
                var th = Themes.Current;
                t.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(th.AccA, 0), new GradientColorKey(th.AccB, 1) },
                    alphaKeys = new[] { new GradientAlphaKey(0.9f, 0), new GradientAlphaKey(0f, 1) },
                };
            }
        }

        List<Renderer> streaks = new List<Renderer>();
        GameObject speedRoot;
        /// <summary>
        /// Draws a ring of streaks pinned in front of the camera whose opacity follows head speed.
        /// The ring is built once, then only repositioned and recoloured each frame.
        /// </summary>
        void SpeedLines()
        {
            var cam = G.Cam;
            if (!S.ModSpeedLines.Value || cam == null) { if (speedRoot) speedRoot.SetActive(false); return; }
            if (speedRoot == null)
            {
                speedRoot = new GameObject("ElvomexSpeedLines");
                // The fixed seed 5 gives the same jittered layout every time the ring is built.
                var rnd = new System.Random(5);
                for (int i = 0; i < 28; i++)
                {
                    var st = Prim(PrimitiveType.Quad, "streak");
                    st.transform.SetParent(speedRoot.transform, false);
                    // The 28 angles are spaced a 28th of a turn apart plus up to 0.2 rad of
                    // jitter, at a radius of 0.32 to 0.44, 0.6 units ahead. Each thin quad is
                    // rolled to its angle so its long x axis points outward from the centre.
                    float a = i / 28f * Mathf.PI * 2f + (float)rnd.NextDouble() * 0.2f;
                    float rad = 0.32f + (float)rnd.NextDouble() * 0.12f;
                    st.transform.localPosition = new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad, 0.6f);
                    st.transform.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg);
                    st.transform.localScale = new Vector3(0.14f + (float)rnd.NextDouble() * 0.1f, 0.004f, 1);
                    var r = st.GetComponent<Renderer>();
                    r.material = Mat(new Color(1, 1, 1, 0), true);
                    streaks.Add(r);
                }
            }
            speedRoot.SetActive(true);
            speedRoot.transform.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);
            // Opacity stays 0 up to 4 m/s of head speed and rises linearly to its 0.5 cap at 10
            // m/s; at 7 m/s it is 0.5 × 0.5 = 0.25.
            float a01 = Mathf.Clamp01((headSpeed - 4f) / 6f) * 0.5f;
            foreach (var r in streaks)
            {
                // Perlin noise keyed on each renderer's instance id scales that opacity by roughly
                // 0.6 to 1, so the streaks flicker independently.
                var c = new Color(1, 1, 1, a01 * (0.6f + 0.4f * Mathf.PerlinNoise(Time.time * 3f, r.GetInstanceID() * 0.01f)));
                r.material.color = c;
                // _BaseColor is set too when present, since URP shaders read it instead of the
                // main colour.
                if (r.material.HasProperty("_BaseColor")) r.material.SetColor("_BaseColor", c);
            }
        }

        /// <summary>
        /// Indexed by S.ModWeather.Value; entry 0 matches the value that hides the effect.
        /// </summary>
        public static readonly string[] WeatherNames = { "Off", "Snow", "Sakura petals", "Fireflies", "Embers", "Rain" };
        ParticleSystem weather;
        /// <summary>
        /// Mode the particle system is currently configured for; -1 forces configuration the first
        /// time a mode above 0 is seen.
        /// </summary>
        int weatherBuilt = -1;
        /// <summary>
        /// Creates the particle system once, moves it 4 m above the head every frame, and
        /// reconfigures its modules only when the chosen mode differs from weatherBuilt. World
        /// simulation space leaves already-emitted particles in place while the emitter follows the
        /// head.
        /// </summary>
        void Weather()
        {
            int mode = S.ModWeather.Value;
            // A mode of 0 or less, or no head, only hides the system; its settings are kept for
            // when it returns.
            if (mode <= 0 || G.Head == null) { if (weather) weather.gameObject.SetActive(false); return; }
            if (weather == null)
            {
                var go = new GameObject("ElvomexWeather");
                weather = go.AddComponent<ParticleSystem>();
                // Stopped and cleared right after creation, so nothing is emitted with default
                // settings before a mode is applied.
                weather.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var r = go.GetComponent<ParticleSystemRenderer>();
                // Tries the URP particle shader first, then two built-in shaders.
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
                var m = new Material(shader);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Dot);
                m.mainTexture = Dot;
                if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1); m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.renderQueue = 3000; }
                r.material = m;
            }
            weather.gameObject.SetActive(true);
            weather.transform.position = G.Head.position + Vector3.up * 4f;
            if (weatherBuilt == mode) return;
            weatherBuilt = mode;
            // Clears the previous mode's particles before the new settings take effect.
            weather.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = weather.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            var emission = weather.emission;
            var shape = weather.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Particles start anywhere in a 12 × 12 m box, 0.5 m thick, centred on the emitter.
            shape.scale = new Vector3(12, 0.5f, 12);
            shape.position = Vector3.zero;   // fireflies and embers lower it; every other mode starts at the emitter
            var vol = weather.velocityOverLifetime;
            vol.enabled = true;
            var noise = weather.noise;
            noise.enabled = false;
            var rend = weather.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            switch (mode)
            {
                case 1: // snow
                    main.startColor = new Color(1, 1, 1, 0.85f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
                    main.startSpeed = 0; main.startLifetime = 8; main.gravityModifier = 0.02f;
                    emission.rateOverTime = 60;
                    noise.enabled = true; noise.strength = 0.3f;
                    break;
                case 2: // sakura
                    main.startColor = new Color(1f, 0.72f, 0.82f, 0.9f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.07f);
                    main.startSpeed = 0; main.startLifetime = 9; main.gravityModifier = 0.015f;
                    emission.rateOverTime = 35;
                    main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
                    noise.enabled = true; noise.strength = 0.6f;
                    break;
                case 3: // fireflies
                    main.startColor = new Color(1f, 0.93f, 0.45f, 1);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
                    main.startSpeed = 0; main.startLifetime = 6; main.gravityModifier = 0f;
                    emission.rateOverTime = 18;
                    // The emitter sits 4 m above the head, so fireflies start about 0.8 m above
                    // head height and, with zero gravity, only drift on noise.
                    shape.position = Vector3.down * 3.2f;
                    noise.enabled = true; noise.strength = 0.8f;
                    break;
                case 4: // embers
                    main.startColor = new Color(1f, 0.5f, 0.15f, 1);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
                    // Negative gravity makes embers rise from their start about 0.2 m below head
                    // height.
                    main.startSpeed = 0; main.startLifetime = 5; main.gravityModifier = -0.05f;
                    emission.rateOverTime = 30;
                    shape.position = Vector3.down * 4.2f;
                    noise.enabled = true; noise.strength = 0.5f;
                    break;
                case 5: // rain
                    main.startColor = new Color(0.7f, 0.8f, 1f, 0.5f);
                    // Rain falls under 1.4 times gravity and lives 1.2 s. Stretched billboards
                    // draw each drop as a streak along its velocity.
                    main.startSize = 0.02f; main.startSpeed = 0; main.startLifetime = 1.2f; main.gravityModifier = 1.4f;
                    emission.rateOverTime = 260;
                    rend.renderMode = ParticleSystemRenderMode.Stretch;
                    rend.velocityScale = 0.06f; rend.lengthScale = 1f;
                    break;
            }
            weather.Play();
        }

        /// <summary>
        /// A timed decal: Born and Life give its progress, Grow selects the expanding-ring
        /// behaviour, and C is the base colour whose alpha fades.
        /// </summary>
        class Fading { public GameObject Go; public Renderer R; public float Born, Life; public bool Grow; public Color C; }
        List<Fading> fading = new List<Fading>();
        static Texture2D printTex, ringTex;
        /// <summary>
        /// Paw-print mask built once. Each blob is (x, y, radius) in pixels, and a pixel's alpha is
        /// the largest (radius - distance) / 2 clamped to 0..1, giving each blob a 2-pixel soft
        /// edge. Overlapping blobs take the maximum rather than adding.
        /// </summary>
        static Texture2D PrintTex
        {
            get
            {
                if (printTex != null) return printTex;
                printTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                // palm + 4 toe blobs, soft-edged
                Vector3[] blobs = {
                new Vector3(32,26,15), new Vector3(16,46,7), new Vector3(27,51,7), new Vector3(38,51,7), new Vector3(49,46,7) };
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float a = 0;
                        foreach (var b in blobs) a = Mathf.Max(a, Mathf.Clamp01((b.z - Vector2.Distance(new Vector2(x, y), new Vector2(b.x, b.y))) / 2f));
                        printTex.SetPixel(x, y, new Color(1, 1, 1, a));
                    }
                printTex.Apply();
                return printTex;
            }
        }
        /// <summary>
        /// Ring mask built once: alpha is 1 exactly 26 px from the centre and falls linearly to 0
        /// at 23 and 29 px.
        /// </summary>
        static Texture2D RingTex
        {
            get
            {
                if (ringTex != null) return ringTex;
                ringTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                        ringTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - Mathf.Abs(d - 26f) / 3f)));
                    }
                ringTex.Apply();
                return ringTex;
            }
        }

        /// <summary>
        /// Casts a 3 cm sphere 6 cm along the hand's -up axis, ignoring the Ignore Raycast layer
        /// and triggers. A decal is placed only on the first frame of contact, and only when that
        /// hand moves faster than 0.8 m/s, so resting a hand on a surface leaves a single mark.
        /// </summary>
        void Touches()
        {
            bool prints = S.ModPrints.Value, rings = S.ModRings.Value;
            if (!prints && !rings) return;
            for (int k = 0; k < 2; k++)
            {
                var h = G.Hand(k == 0);
                bool hit = Physics.SphereCast(h.position, 0.03f, -h.up, out var info, 0.06f, ~(1 << IgnoreRaycast), QueryTriggerInteraction.Ignore);
                if (hit && !wasTouching[k] && handVel[k].magnitude > 0.8f)
                {
                    // Prints sit 3 mm off the surface and rings 4 mm, so a ring placed with a
                    // print draws in front of it. Prints are 0.12 in size and last 6 s; rings last
                    // 0.45 s and grow.
                    if (prints) SpawnDecal(info.point + info.normal * 0.003f, info.normal, PrintTex, Themes.Current.Text * new Color(1, 1, 1, 0.7f), 0.12f, 6f, false);
                    if (rings) SpawnDecal(info.point + info.normal * 0.004f, info.normal, RingTex, Accent, 0.05f, 0.45f, true);
                }
                wasTouching[k] = hit;
            }
        }

        /// <summary>
        /// Builds a textured transparent quad flat against the surface and registers it in fading,
        /// which then owns both the object and its material.
        /// </summary>
        void SpawnDecal(Vector3 pos, Vector3 normal, Texture2D t, Color c, float size, float life, bool grow)
        {
            var go = Prim(PrimitiveType.Quad, "ElvomexDecal");
            go.transform.position = pos;
            // LookRotation(-normal) points the quad's +z into the surface, so its visible -z face
            // looks out along the normal. A random roll keeps repeated prints from looking
            // identical.
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f));
            go.transform.localScale = Vector3.one * size;
            var r = go.GetComponent<Renderer>();
            var m = Mat(c, true);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
            m.mainTexture = t;
            r.material = m;
            fading.Add(new Fading { Go = go, R = r, Born = Time.time, Life = life, Grow = grow, C = c });
            // Keeps at most 40 decals, destroying the oldest object and its material first.
            while (fading.Count > 40) { if (fading[0].Go) Destroy(fading[0].R.sharedMaterial); Destroy(fading[0].Go); fading.RemoveAt(0); }
        }

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing; u is the fraction of life used. Prints keep
        /// full alpha until u = 2/3 and then fade (u = 0.8 gives 0.2 × 3 = 0.6). Rings fade
        /// linearly and grow from 0.05 to 0.45 along the ease-out 1 - (1 - u)^2, so at u = 0.5 the
        /// scale is 0.05 + 0.4 × 0.75 = 0.35.
        /// </summary>
        void UpdateFading()
        {
            for (int i = fading.Count - 1; i >= 0; i--)
            {
                var f = fading[i];
                float u = (Time.time - f.Born) / f.Life;
                // Entries whose object was destroyed elsewhere are dropped as well.
                if (u >= 1f || f.Go == null) { if (f.Go) { Destroy(f.R.sharedMaterial); Destroy(f.Go); } fading.RemoveAt(i); continue; }
                var c = f.C; c.a *= f.Grow ? (1f - u) : Mathf.Clamp01((1f - u) * 3f);
                f.R.material.color = c;
                if (f.R.material.HasProperty("_BaseColor")) f.R.material.SetColor("_BaseColor", c);
                if (f.Grow) f.Go.transform.localScale = Vector3.one * Mathf.Lerp(0.05f, 0.45f, 1f - (1f - u) * (1f - u));
            }
        }

        // ---- VR doodle -------------------------------------------------------------------
        List<LineRenderer> strokes = new List<LineRenderer>();
        LineRenderer stroke;
        /// <summary>
        /// Draws while ModDoodle is on, MoveIron is off and G.Trigger(false) is above 0.6.
        /// Releasing sets stroke to null, so the next press starts a new LineRenderer instead of
        /// joining the last one.
        /// </summary>
        void Doodle()
        {
            bool draw = S.ModDoodle.Value && !S.MoveIron.Value && G.Trigger(false) > 0.6f;
            if (!draw) { stroke = null; return; }
            var h = G.Hand(false);
            // The pen tip is 6 cm ahead of the hand.
            Vector3 tip = h.position + h.forward * 0.06f;
            if (stroke == null)
            {
                var go = new GameObject("ElvomexDoodle");
                stroke = go.AddComponent<LineRenderer>();
                stroke.positionCount = 0;
                stroke.widthMultiplier = 0.012f;
                stroke.numCapVertices = 4;
                stroke.numCornerVertices = 2;
                // The rainbow hue is taken when the stroke starts and cycles once every 1 / 0.15 ≈
                // 6.7 s; the whole stroke keeps that one colour.
                Color c = S.ModDoodleRainbow.Value ? Color.HSVToRGB(Time.time * 0.15f % 1f, 0.7f, 1f) : Accent;
                stroke.material = Mat(c, false);
                strokes.Add(stroke);
                // Keeps at most 80 strokes, destroying the oldest.
                while (strokes.Count > 80) { if (strokes[0]) Destroy(strokes[0].gameObject); strokes.RemoveAt(0); }
            }
            int n = stroke.positionCount;
            // A point is added only after the tip moves more than 8 mm from the last one, which
            // keeps the vertex count down while the hand is still.
            if (n == 0 || Vector3.Distance(stroke.GetPosition(n - 1), tip) > 0.008f) { stroke.positionCount = n + 1; stroke.SetPosition(n, tip); }
        }
        /// <summary>
        /// Destroys every stroke object and empties the list.
        /// </summary>
        public static void ClearDoodles()
        {
            if (I == null) return;
            foreach (var s in I.strokes) if (s) Destroy(s.gameObject);
            I.strokes.Clear();
        }

        // ---- bubbles ---------------------------------------------------------------------
        class Bubble { public Transform T; public Vector3 V; public float Born, Life, Size, Phase; }
        List<Bubble> bubbles = new List<Bubble>();
        Material bubbleMat;
        float nextBubble;
        /// <summary>
        /// While G.Trigger(true) is above 0.6 and fewer than 60 bubbles exist, spawns one at most
        /// every 0.09 s, 10 cm ahead of G.Hand(true). Each gets a random forward speed of 0.6 to
        /// 1.4, a little random spread and a small upward push. All bubbles share one cached
        /// material.
        /// </summary>
        void Bubbles()
        {
            bool blow = S.ModBubbles.Value && !S.MoveIron.Value && G.Trigger(true) > 0.6f;
            if (blow && Time.time > nextBubble && bubbles.Count < 60)
            {
                nextBubble = Time.time + 0.09f;
                var h = G.Hand(true);
                var go = Prim(PrimitiveType.Sphere, "ElvomexBubble");
                if (bubbleMat == null) bubbleMat = Mat(new Color(0.8f, 0.95f, 1f, 0.28f), true);
                go.GetComponent<Renderer>().sharedMaterial = bubbleMat;
                go.transform.position = h.position + h.forward * 0.1f;
                float size = UnityEngine.Random.Range(0.03f, 0.08f);
                go.transform.localScale = Vector3.one * size;
                bubbles.Add(new Bubble
                {
                    T = go.transform,
                    V = h.forward * UnityEngine.Random.Range(0.6f, 1.4f) + UnityEngine.Random.insideUnitSphere * 0.2f + Vector3.up * 0.15f,
                    Born = Time.time, Life = UnityEngine.Random.Range(3f, 7f), Size = size, Phase = UnityEngine.Random.value * 6f
                });
            }
            for (int i = bubbles.Count - 1; i >= 0; i--)
            {
                var b = bubbles[i];
                if (b.T == null) { bubbles.RemoveAt(i); continue; }
                // Velocity eases toward a slow 0.08 upward drift. A sine/cosine sway of 0.05 per
                // second, offset by each bubble's phase, is added on top.
                b.V = Vector3.Lerp(b.V, Vector3.up * 0.08f, Time.deltaTime * 0.6f);
                b.T.position += (b.V + new Vector3(Mathf.Sin(Time.time * 2f + b.Phase), 0, Mathf.Cos(Time.time * 1.7f + b.Phase)) * 0.05f) * Time.deltaTime;
                float wob = 1f + 0.06f * Mathf.Sin(Time.time * 9f + b.Phase);
                // x and z are stretched by wob while y is divided by it, so the bubble squashes
                // vertically as it widens.
                b.T.localScale = new Vector3(b.Size * wob, b.Size / wob, b.Size * wob);
                // G.Hand(false) pops a bubble within its size plus 4 cm at any time. The blowing
                // hand pops within size plus 2 cm only after 0.4 s, because a new bubble starts 10
                // cm away and a threshold of up to 0.08 + 0.02 m could pop it the moment it is
                // blown.
                bool popped = Vector3.Distance(b.T.position, G.Hand(false).position) < b.Size + 0.04f ||
                       (Vector3.Distance(b.T.position, G.Hand(true).position) < b.Size + 0.02f && Time.time - b.Born > 0.4f);
                if (Time.time - b.Born > b.Life || popped)
                {
                    // Only popped bubbles throw sparks; bubbles that reach the end of their 3 to 7
                    // s life just vanish.
                    if (popped) Confetti.Sparks(b.T.position, new Color(0.8f, 0.95f, 1f), 6);
                    Destroy(b.T.gameObject);
                    bubbles.RemoveAt(i);
                }
            }
        }

        // ---- ball ------------------------------------------------------------------------
        Rigidbody ball;
        /// <summary>
        /// Creates the ball once on the Ignore Raycast layer, keeping its collider, with a bouncy
        /// material and continuous dynamic collision so a fast throw does not pass through thin
        /// geometry. When the setting is off the ball is only hidden. A ball more than 80 m from
        /// the head is brought back.
        /// </summary>
        void BallTick()
        {
            if (!S.ModBall.Value) { if (ball) ball.gameObject.SetActive(false); return; }
            if (ball == null)
            {
                var go = Prim(PrimitiveType.Sphere, "ElvomexBall", true);
                go.layer = IgnoreRaycast;
                go.transform.localScale = Vector3.one * 0.16f;
                go.GetComponent<Renderer>().material = Mat(Accent, false);
                MakeBouncy(go.GetComponent<Collider>());
                ball = go.AddComponent<Rigidbody>();
                ball.mass = 0.3f;
                ball.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                BringBallBack();
            }
            ball.gameObject.SetActive(true);
            if (G.Head != null && Vector3.Distance(ball.position, G.Head.position) > 80f) BringBallBack();
        }

        /// <summary>
        /// Looks up the physics material type by reflection under either the name PhysicsMaterial
        /// or PhysicMaterial, so the same code runs with whichever exists. It sets bounciness 0.82
        /// and bounce combine 3 (Maximum), so the ball uses the higher bounciness of the two
        /// touching surfaces. Any failure is swallowed and the collider keeps its default material.
        /// </summary>
        static void MakeBouncy(Collider col)
        {
            try
            {
                var mt = Type.GetType("UnityEngine.PhysicsMaterial, UnityEngine.PhysicsModule") ??
                         Type.GetType("UnityEngine.PhysicMaterial, UnityEngine.PhysicsModule");
                if (mt == null || col == null) return;
                object pm = Activator.CreateInstance(mt);
                mt.GetProperty("bounciness")?.SetValue(pm, 0.82f);
                var combine = mt.GetProperty("bounceCombine");
                combine?.SetValue(pm, Enum.ToObject(combine.PropertyType, 3)); // Maximum
                typeof(Collider).GetProperty("material")?.SetValue(col, pm);
            }
            catch { }
        }

        /// <summary>
        /// Puts the ball 0.5 m in front of the head with zero velocity; does nothing until the ball
        /// exists.
        /// </summary>
        public static void BringBallBack()
        {
            if (I == null || I.ball == null || G.Head == null) return;
            I.ball.position = G.Head.position + G.Head.forward * 0.5f;
            I.ball.velocity = Vector3.zero;
        }

        // ---- grabbing sandbox physics objects --------------------------------------------
        Rigidbody[] held = new Rigidbody[2];
        /// <summary>
        /// prevGrip makes the pick-up search run only on the frame a grip starts.
        /// </summary>
        bool[] prevGrip = new bool[2];
        Vector3[] heldOffset = new Vector3[2];
        Quaternion[] heldRot = new Quaternion[2];

        /// <summary>
        /// On the first frame a grip is pressed with an empty hand, picks the nearest candidate
        /// within 0.22 m. The active ball is measured by its centre and sandbox bodies by the
        /// closest point on their bounds. The chosen body becomes kinematic, and its pose is stored
        /// relative to the hand so it follows rigidly while the grip is held.
        /// </summary>
        void Grabbing()
        {
            for (int k = 0; k < 2; k++)
            {
                bool left = k == 0;
                bool grip = G.Grip(left);
                var h = G.Hand(left);
                if (grip && !prevGrip[k] && held[k] == null)
                {
                    Rigidbody best = null;
                    float bd = 0.22f;
                    if (ball && ball.gameObject.activeSelf)
                    {
                        float d = Vector3.Distance(ball.position, h.position);
                        if (d < bd) { best = ball; bd = d; }
                    }
                    foreach (var s in sandbox)
                    {
                        if (!s) continue;
                        float d = Vector3.Distance(s.ClosestPointOnBounds(h.position), h.position);
                        if (d < bd) { best = s; bd = d; }
                    }
                    if (best != null)
                    {
                        held[k] = best;
                        best.isKinematic = true;
                        // Storing offset and rotation in hand-local space lets the same relative
                        // pose be rebuilt from the hand's new position and rotation every frame.
                        heldOffset[k] = Quaternion.Inverse(h.rotation) * (best.position - h.position);
                        heldRot[k] = Quaternion.Inverse(h.rotation) * best.rotation;
                        G.Buzz(left, 0.15f, 0.03f);
                    }
                }
                if (held[k] != null)
                {
                    if (grip) held[k].transform.SetPositionAndRotation(h.position + h.rotation * heldOffset[k], h.rotation * heldRot[k]);
                    else
                    {
                        var r = held[k];
                        // On release, the body stays kinematic if the sandbox is frozen and it is
                        // not the ball, or if it is a pad. Otherwise it is thrown at 1.15 times
                        // the smoothed hand velocity, so 2 m/s of hand speed gives 2.3 m/s.
                        r.isKinematic = sandboxFrozen && r != ball || Sandbox.IsPad(r);
                        if (!r.isKinematic) r.velocity = handVel[k] * 1.15f;
                        held[k] = null;
                    }
                }
                prevGrip[k] = grip;
            }
        }

        // ---- rocket launcher -------------------------------------------------------------
        public static void LaunchFireworks()
        {
            // Places three rockets along the level forward direction, 3, 3.6 and 4.2 m ahead,
            // offset sideways by -1.2, 0 and 1.2 m and 1.2 m below the head, each with a random
            // hue and its own trail. Born is pushed 0, 0.25 and 0.5 s into the future, so Rockets
            // launches them one after another.
            if (I == null || G.Head == null) return;
            var head = G.Head;
            // Flattened onto the ground plane so the row sits level whatever the head's pitch.
            var dir = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            for (int i = 0; i < 3; i++)
            {
                var go = Prim(PrimitiveType.Sphere, "ElvomexRocket");
                go.transform.localScale = Vector3.one * 0.05f;
                go.transform.position = head.position + dir * (3f + i * 0.6f) + Vector3.Cross(Vector3.up, dir) * (i - 1) * 1.2f - Vector3.up * 1.2f;
                var c = Color.HSVToRGB(UnityEngine.Random.value, 0.7f, 1f);
                go.GetComponent<Renderer>().material = Mat(c, false);
                var tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.4f; tr.widthMultiplier = 0.03f;
                tr.material = Mat(new Color(1, 0.85f, 0.6f, 0.8f), true);
                I.rockets.Add(new Rocket { T = go.transform, Born = Time.time + i * 0.25f, C = c });
            }
            Fx.Whoosh();
        }

        class Rocket { public Transform T; public float Born; public Color C; }
        List<Rocket> rockets = new List<Rocket>();
        /// <summary>
        /// A rocket waits while its Born time is still ahead, then climbs at a speed easing from 9
        /// down to 2 over 1.2 s. After 1.2 s it bursts, and its materials and object are destroyed.
        /// </summary>
        void Rockets()
        {
            for (int i = rockets.Count - 1; i >= 0; i--)
            {
                var r = rockets[i];
                float u = Time.time - r.Born;
                if (u < 0) continue;
                // Mathf.Lerp clamps its factor, so the speed stays at 2 if a frame lands past 1.2
                // s.
                r.T.position += Vector3.up * Mathf.Lerp(9f, 2f, u / 1.2f) * Time.deltaTime;
                if (u > 1.2f) { Burst(r.T.position, r.C); foreach (var rr in r.T.GetComponents<Renderer>()) Destroy(rr.sharedMaterial); Destroy(r.T.gameObject); rockets.RemoveAt(i); Fx.Boom(); }
            }
        }

        /// <summary>
        /// One-shot firework: 120 particles in a single burst from a 5 cm sphere at speeds of 2.5
        /// to 4.5, shading from white to the rocket colour while fading out. The object and its
        /// material are destroyed after 3 s, which is longer than the 0.2 s duration plus the 1.6 s
        /// maximum lifetime.
        /// </summary>
        void Burst(Vector3 at, Color c)
        {
            var go = new GameObject("ElvomexBurst");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Cleared before configuration, as with the weather system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, Color.white, 0.6f));
            main.gravityModifier = 0.35f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.rateOverTime = 0;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 120) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(c, 0.3f) },
                alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) },
            });
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            var m = new Material(sh);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Dot);
            m.mainTexture = Dot;
            if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1); m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.renderQueue = 3000; }
            rend.material = m;
            ps.Play();
            Destroy(go, 3f);
            Destroy(m, 3f);
        }

        // ---- sandbox props ---------------------------------------------------------------
        List<Rigidbody> sandbox = new List<Rigidbody>();
        /// <summary>
        /// While true, non-pad sandbox bodies are kinematic; Spawn, Grabbing and ToggleFreeze all
        /// read it.
        /// </summary>
        bool sandboxFrozen;

        /// <summary>
        /// Destroys every prop and pad, empties the pad registry so TickPads stops testing them,
        /// and lets go of any held sandbox body; a held ball stays held.
        /// </summary>
        public static void ClearSandbox()
        {
            if (I == null) return;
            foreach (var s in I.sandbox) if (s) Destroy(s.gameObject);
            I.sandbox.Clear();
            Sandbox.ForgetAll();
            for (int k = 0; k < 2; k++) if (I.held[k] != null && I.held[k] != I.ball) I.held[k] = null;
        }

        // ---- measuring: tape measure between two hand points -----------------------------
        public static string MeasureText = "Tap to mark the first point at your right hand";
        /// <summary>
        /// Two-tap tool. The first call stores G.Hand(false) in measureA and hides the previous
        /// line. The second call measures to the current point, reports metres and feet (× 3.281,
        /// so 2 m reads 2.00 m (6.6 ft)), draws a line between the two points, then clears measureA
        /// so the next tap starts over.
        /// </summary>
        public static void Measure()
        {
            if (I == null) return;
            Vector3 p = G.Hand(false).position;
            if (I.measureA == null)
            {
                I.measureA = p;
                MeasureText = "First point set. Move your right hand and tap again";
                if (I.measureLine) I.measureLine.enabled = false;
            }
            else
            {
                Vector3 a = I.measureA.Value;
                float dist = Vector3.Distance(a, p);
                MeasureText = $"{dist:0.00} m  ({dist * 3.281f:0.0} ft)";
                Toasts.Show("Measured", MeasureText, "tools");
                if (I.measureLine == null)
                {
                    var go = new GameObject("ElvomexMeasure");
                    I.measureLine = go.AddComponent<LineRenderer>();
                    I.measureLine.widthMultiplier = 0.006f;
                    I.measureLine.material = Mat(Color.white, false);
                }
                I.measureLine.enabled = true;
                I.measureLine.positionCount = 2;
                I.measureLine.SetPosition(0, a); I.measureLine.SetPosition(1, p);
                I.measureA = null;
            }
        }
        /// <summary>
        /// measureA is null while the tool waits for its first point.
        /// </summary>
        Vector3? measureA; LineRenderer measureLine;

        // ---- height / compass readouts ---------------------------------------------------
        public static string HeightText
        {
            get
            {
                if (G.Head == null) return "-";
                // Casts straight down from the head up to 200 m, skipping the Ignore Raycast layer
                // and triggers; with no hit it reports being very high up.
                if (Physics.Raycast(G.Head.position, Vector3.down, out var hit, 200f, ~(1 << IgnoreRaycast), QueryTriggerInteraction.Ignore))
                    return $"{hit.distance:0.0} m above the ground";
                return "Very high up";
            }
        }
        public static string CompassText
        {
            get
            {
                if (G.Head == null) return "-";
                // Rounds yaw to the nearest of eight 45° sectors, and % 8 folds values near 360
                // back to N. For example, 350° gives round(7.78) = 8, then 0, which is N; 100°
                // gives round(2.22) = 2, which is E.
                float y = (G.Head.eulerAngles.y + 360f) % 360f;
                string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                return $"{dirs[Mathf.RoundToInt(y / 45f) % 8]}  {y:0}°";
            }
        }

        // ---- reminder notes --------------------------------------------------------------
        List<GameObject> notes = new List<GameObject>();
        /// <summary>
        /// Drops a world-space sticky note 15 cm ahead of G.Hand(false). The canvas is 160 × 90
        /// units at scale 0.001, so it measures 0.16 × 0.09 m. Its forward axis points away from
        /// the head, which leaves the readable face toward the viewer. At most 20 notes are kept,
        /// and the oldest is destroyed first.
        /// </summary>
        public static void DropNote()
        {
            if (I == null || G.Head == null) return;
            var hand = G.Hand(false);
            var go = new GameObject("ElvomexNote", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(160, 90);
            go.transform.localScale = Vector3.one * 0.001f;
            go.transform.position = hand.position + hand.forward * 0.15f;
            go.transform.rotation = Quaternion.LookRotation(go.transform.position - G.Head.position);
            UiKit.Img(go.transform, "bg", 0, 0, 160, 90, Gfx.Box(160, 90, 10, new Color(1, 0.93f, 0.55f), new Color(1, 0.88f, 0.4f)), Color.white);
            // Numbered from the current list size, so numbering starts again after ClearNotes.
            UiKit.Txt(go.transform, $"Note {I.notes.Count + 1}", 12, 10, 136, 24, 18, new Color(0.2f, 0.16f, 0.05f), TextAlignmentOptions.Left, FontStyles.Bold);
            UiKit.Txt(go.transform, System.DateTime.Now.ToString("h:mm tt") + "\n" + (G.InRoom ? G.RoomCode : "Offline"), 12, 38, 136, 44, 13,
                new Color(0.3f, 0.25f, 0.1f), TextAlignmentOptions.TopLeft);
            I.notes.Add(go);
            while (I.notes.Count > 20) { Destroy(I.notes[0]); I.notes.RemoveAt(0); }
        }
        public static void ClearNotes()
        {
            if (I == null) return;
            foreach (var n in I.notes) if (n) Destroy(n);
            I.notes.Clear();
        }

        // ---- laser pointer ---------------------------------------------------------------
        LineRenderer laser;
        Transform laserDot;
        /// <summary>
        /// Casts up to 20 m from 5 cm ahead of G.Hand(false), ignoring the Ignore Raycast layer and
        /// triggers. The beam stops at the hit point, and the dot shows only on a hit. Beam and dot
        /// are created once and only hidden when the setting is off.
        /// </summary>
        void Laser()
        {
            if (!S.ModLaser.Value) { if (laser) laser.enabled = false; if (laserDot) laserDot.gameObject.SetActive(false); return; }
            var h = G.Hand(false);
            if (laser == null)
            {
                var go = new GameObject("ElvomexLaser");
                laser = go.AddComponent<LineRenderer>();
                laser.widthMultiplier = 0.004f;
                laser.positionCount = 2;
                laser.material = Mat(new Color(1f, 0.25f, 0.3f), false);
                var d = Prim(PrimitiveType.Sphere, "laserDot");
                d.transform.localScale = Vector3.one * 0.025f;
                d.GetComponent<Renderer>().material = Mat(new Color(1f, 0.3f, 0.35f), false);
                laserDot = d.transform;
            }
            laser.enabled = true;
            Vector3 from = h.position + h.forward * 0.05f, to = from + h.forward * 20f;
            bool hit = Physics.Raycast(from, h.forward, out var info, 20f, ~(1 << IgnoreRaycast), QueryTriggerInteraction.Ignore);
            if (hit) to = info.point;
            laser.SetPosition(0, from); laser.SetPosition(1, to);
            laserDot.gameObject.SetActive(hit);
            if (hit) laserDot.position = to;
        }

        /// <summary>
        /// Counts only list entries whose object still exists, using Unity's destroyed-object
        /// check.
        /// </summary>
        public static int SandboxCount => I == null ? 0 : I.sandbox.Count(s => s);

        public static class Fx
        {
            public static void Whoosh() => Sounds.Play("launch", 0.5f);
            public static void Boom() => Sounds.Play("pop", 0.6f);
        }

        // ---- Sandbox: room spawner (props + bounce pads) ---------------------------------
        // Props are rebuilt from loaded meshes and sit under a normal physics Rigidbody so they
        // stack, topple and block; you can grab them like anything else.
        public static class Sandbox
        {
            /// <summary>
            /// Part: a mesh, its materials and M, its transform relative to the root's position and
            /// rotation.
            /// </summary>
            public class Part { public Mesh Mesh; public Material[] Mats; public Matrix4x4 M; }
            /// <summary>
            /// Entry: one catalog item whose Bounds are measured in the same root space as its
            /// parts. Pads have no parts and use a fixed 0.8 × 0.08 × 0.8 box.
            /// </summary>
            public class Entry
            {
                public string Name;
                public Cat Cat;
                public Bounds Bounds;
                public int Pad = -1; // -1 = not a pad, else index into Pads
                public readonly List<Part> Parts = new List<Part>();
            }
            public enum Cat { Pads, Items, Cosmetics }
            public static readonly string[] CatNames = { "Bounce pads", "Items", "Cosmetics" };

            /// <summary>
            /// items and cosmetics are rebuilt on demand by Get, while pads is built once.
            /// </summary>
            static List<Entry> items, cosmetics, pads;
            static int builtScene = -1;
            static float lastBuild = -99f;

            public static List<Entry> Get(Cat c)
            {
                if (c == Cat.Pads)
                {
                    if (pads == null)
                    {
                        pads = new List<Entry>();
                        for (int i = 0; i < Pads.Length; i++)
                            pads.Add(new Entry { Name = Pads[i].Name, Cat = Cat.Pads, Pad = i, Bounds = new Bounds(new Vector3(0, 0.04f, 0), new Vector3(0.8f, 0.08f, 0.8f)) });
                    }
                    return pads;
                }
                // The cache key combines the number of loaded scenes with the active scene's build
                // index; for example, 2 scenes with build index 3 give 2003. The catalog is
                // rebuilt when the key changes, and retried every 10 s while the cosmetics list is
                // still empty.
                int key = SceneManager.sceneCount * 1000 + SceneManager.GetActiveScene().buildIndex;
                if (items == null || cosmetics == null || builtScene != key || (cosmetics.Count == 0 && Time.time - lastBuild > 10f))
                {
                    builtScene = key;
                    lastBuild = Time.time;
                    // On failure, whatever lists exist are kept or empty ones are made, so Get
                    // never returns null for items or cosmetics.
                    try { BuildCatalog(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Sandbox catalog: " + e.Message);
                        items = items ?? new List<Entry>();
                        cosmetics = cosmetics ?? new List<Entry>();
                    }
                }
                return c == Cat.Items ? items : cosmetics;
            }

            /// <summary>
            /// Fills items from TransferrableObject components under G.T.offlineVRRig, and
            /// cosmetics from the rig's cosmetics array, skipping any that contain such a
            /// component. It then adds scene meshes whose cleaned names contain a Toys word and no
            /// SkipWords word, and whose scaled size is 0.05 to 1.6 m. The shared seen set lets
            /// each display name appear once across both lists, the first one added winning.
            /// Results are sorted by name and capped at 120 items and 300 cosmetics.
            /// </summary>
            static void BuildCatalog()
            {
                items = new List<Entry>();
                cosmetics = new List<Entry>();
                var names = DisplayNames();
                var rig = G.T ? G.T.offlineVRRig : null;
                Type transferable = Reflect.Type("TransferrableObject");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 1) Gorilla's own physics props and the cosmetics actually attached to YOUR rig.
                if (rig != null)
                {
                    if (transferable != null)
                        foreach (var comp in rig.GetComponentsInChildren(transferable, true))
                            AddFrom(items, comp.gameObject, Cat.Items, names, seen);
                    if (Reflect.Raw(rig, "cosmetics") is GameObject[] owned)
                        foreach (var go in owned)
                        {
                            if (go == null) continue;
                            if (transferable != null && go.GetComponentInChildren(transferable, true) != null) continue; // Items, not Cosmetics
                            AddFrom(cosmetics, go, Cat.Cosmetics, names, seen);
                        }
                }

                // 2) Every toy-like mesh loaded in a scene, one entry per mesh.
                foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>())
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    var go = mf.gameObject;
                    // Skips assets that are not placed in a loaded scene, which
                    // FindObjectsOfTypeAll also returns.
                    if (!go.scene.IsValid()) continue;
                    string key = Clean(go.name).ToLowerInvariant();
                    if (!Array.Exists(Toys, toy => key.Contains(toy))) continue;           // hats/faces/set pieces aren't props
                    if (Array.Exists(SkipWords, sw => key.Contains(sw))) continue;
                    // Size is the mesh bounds multiplied by the object's world scale.
                    var s = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                    float biggest = Mathf.Max(s.x, s.y, s.z);
                    if (biggest < 0.05f || biggest > 1.6f) continue;                       // weird one-off meshes aren't spawnable props
                    // single takes only this object's own renderer, so each mesh becomes its own
                    // entry.
                    AddFrom(items, go, Cat.Items, names, seen, true);
                }

                // sort, and cap so one catalog page stays responsive
                items = items.OrderBy(e => e.Name).Take(120).ToList();
                cosmetics = cosmetics.OrderBy(e => e.Name).Take(300).ToList();
            }

            /// <summary>
            /// Maps internal item names to display names, preferring overrideDisplayName over
            /// displayName and skipping entries missing either name. Any reflection failure leaves
            /// the map partly or wholly empty, in which case AddFrom falls back to Clean.
            /// </summary>
            static Dictionary<string, string> DisplayNames()
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    object ctrl = Reflect.Static(Reflect.Type("GorillaNetworking.CosmeticsController") ?? Reflect.Type("CosmeticsController"), "instance");
                    if (Reflect.Raw(ctrl, "allCosmetics") is System.Collections.IEnumerable all)
                        foreach (var c in all)
                        {
                            string itemName = Reflect.Get<string>(c, "itemName", null);
                            string display = Reflect.Get<string>(c, "overrideDisplayName", null);
                            if (string.IsNullOrEmpty(display)) display = Reflect.Get<string>(c, "displayName", null);
                            if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(display)) map[itemName] = display;
                        }
                }
                catch { }
                return map;
            }

            /// <summary>
            /// Resolves the display name, then rejects names shorter than 3 characters, names
            /// containing a skip word, and names already in seen. The name is recorded in seen
            /// before the mesh checks, so it stays taken even if this entry is dropped afterwards.
            /// </summary>
            static void AddFrom(List<Entry> list, GameObject root, Cat cat, Dictionary<string, string> names, HashSet<string> seen, bool single = false)
            {
                string raw = root.name.Replace("(Clone)", "").Trim();
                string name = names.TryGetValue(raw, out var pretty) ? pretty : Clean(raw);
                if (name.Length < 3 || Array.Exists(SkipWords, sw => name.ToLowerInvariant().Contains(sw)) || !seen.Add(name)) return;
                var e = new Entry { Name = name, Cat = cat };
                // inv removes the root's world position and rotation but not its scale, so each
                // part's matrix keeps world scale and Bounds comes out in world units.
                var inv = Matrix4x4.TRS(root.transform.position, root.transform.rotation, Vector3.one).inverse;
                int verts = 0;
                var renderers = single ? new[] { root.GetComponent<Renderer>() } : root.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    // Particle, trail and line renderers are skipped, as are renderers with no
                    // mesh or with any missing material.
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    Mesh m = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                    var mats = r.sharedMaterials;
                    if (m == null || mats == null || mats.Length == 0 || Array.Exists(mats, mat => mat == null)) continue;
                    verts += m.vertexCount;
                    // An entry whose parts total more than 60000 vertices is dropped entirely.
                    if (verts > 60000) return;
                    var local = inv * r.transform.localToWorldMatrix;
                    e.Parts.Add(new Part { Mesh = m, Mats = mats, M = local });
                    var b = m.bounds;
                    // All eight corners of each mesh's bounds are moved into root space, with bits
                    // 0, 1 and 2 of i choosing the x, y and z sign. The very first corner starts
                    // the box and the rest are encapsulated, so Bounds fits every part.
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        var w = local.MultiplyPoint3x4(corner);
                        if (e.Parts.Count == 1 && i == 0) e.Bounds = new Bounds(w, Vector3.zero); else e.Bounds.Encapsulate(w);
                    }
                }
                if (e.Parts.Count == 0) return;
                float size = Mathf.Max(e.Bounds.size.x, e.Bounds.size.y, e.Bounds.size.z);
                if (size < 0.02f || size > 3f) return; // too small to hold, or too big to be a prop
                list.Add(e);
            }

            /// <summary>
            /// Turns object names into readable labels: it drops (Clone), turns _ and - into
            /// spaces, removes " (n)" groups and a trailing number, and splits camelCase. For
            /// example, "Beach_Ball (2)" becomes "Beach Ball" and "pumpkinLantern 3" becomes
            /// "pumpkin Lantern".
            /// </summary>
            static string Clean(string n)
            {
                n = n.Replace("(Clone)", "").Replace("_", " ").Replace("-", " ");
                n = System.Text.RegularExpressions.Regex.Replace(n, @"\s*\(\d+\)|\s+\d+$", "");
                n = System.Text.RegularExpressions.Regex.Replace(n, "([a-z])([A-Z])", "$1 $2");
                return n.Trim();
            }

            // ---- spawning ----
            static Shader lit;
            static Material rubber;
            /// <summary>
            /// Creates a new lit material on each call, falling back from URP Lit to Standard, and
            /// sets colour and smoothness under whichever property names the shader has.
            /// </summary>
            static Material LitMat(Color c, float smooth = 0.35f)
            {
                if (lit == null) lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                var m = new Material(lit);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.color = c;
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
                return m;
            }

            // One prop, built under a neutral parent.
            public static GameObject BuildVisual(Entry e)
            {
                // Pads are built from primitives with their colliders removed: a dark base 0.8 m
                // wide and 6 cm tall (a Unity cylinder is 2 units high, so y scale 0.03 gives
                // 0.06), a coloured 0.64 m top, and arrows on pads with forward boost. Any other
                // entry gets one child per Part.
                var root = new GameObject("ElvomexSpawn " + e.Name);

                if (e.Pad >= 0)
                {
                    var p = Pads[e.Pad];
                    if (rubber == null) rubber = LitMat(new Color(0.08f, 0.08f, 0.09f), 0.2f);
                    var basePad = Prim(PrimitiveType.Cylinder, "base");
                    basePad.transform.SetParent(root.transform, false);
                    basePad.transform.localScale = new Vector3(0.8f, 0.03f, 0.8f);
                    basePad.transform.localPosition = new Vector3(0, 0.03f, 0);
                    basePad.GetComponent<Renderer>().sharedMaterial = rubber;
                    var top = Prim(PrimitiveType.Cylinder, "top");
                    top.transform.SetParent(root.transform, false);
                    top.transform.localScale = new Vector3(0.64f, 0.015f, 0.64f);
                    top.transform.localPosition = new Vector3(0, 0.07f, 0);
                    top.GetComponent<Renderer>().sharedMaterial = LitMat(p.Color, 0.6f);
                    // Pads that push you forward get arrows so it is obvious which way they launch.
                    if (p.Boost > 0f)
                        for (int i = 0; i < 2; i++)
                            for (int s = -1; s <= 1; s += 2)
                            {
                                // Two chevrons (i = 0 and 1) along local z, each made of two bars
                                // angled at ±40°, sit just above the top surface, which reaches y
                                // 0.085.
                                var a = Prim(PrimitiveType.Cube, "arrow");
                                a.transform.SetParent(root.transform, false);
                                a.transform.localScale = new Vector3(0.04f, 0.012f, 0.2f);
                                a.transform.localRotation = Quaternion.Euler(0, s * 40f, 0);
                                a.transform.localPosition = new Vector3(s * 0.055f, 0.088f, -0.08f + i * 0.16f);
                                a.GetComponent<Renderer>().sharedMaterial = rubber;
                            }
                    return root;
                }

                // Centre horizontally and sit it on the floor, so spawn, place and save all anchor consistently.
                var pivot = new Vector3(-e.Bounds.center.x, -e.Bounds.min.y, -e.Bounds.center.z);
                // pivot moves every part so the bottom centre of the bounds lands on the root's
                // origin. For example, a bounds centre of (0.1, 0.2, 0) with min y 0.05 gives a
                // pivot of (-0.1, -0.05, 0).
                foreach (var part in e.Parts)
                {
                    var child = new GameObject("part");
                    child.transform.SetParent(root.transform, false);
                    var m = part.M;
                    // Column 3 of the matrix holds its translation.
                    child.transform.localPosition = (Vector3)m.GetColumn(3) + pivot;
                    child.transform.localRotation = m.rotation;
                    child.transform.localScale = m.lossyScale;
                    child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                    var mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = part.Mats;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // keep the load down
                }
                return root;
            }

            /// <summary>
            /// Up and Boost are launch speeds along the pad's up and forward axes, scaled in
            /// TickPads by the square root of the pad's size. A Boost above zero also adds arrows
            /// and cancels the player's existing sideways speed on launch.
            /// </summary>
            static readonly (string Name, Color Color, float Up, float Boost)[] Pads = {
                ("Bounce pad", new Color(0.13f, 0.77f, 0.37f), 9f, 0f),
                ("Super bounce", new Color(0.98f, 0.45f, 0.09f), 16f, 0f),
                ("Launch pad", new Color(0.23f, 0.51f, 0.96f), 8f, 11f),
                ("Speed pad", new Color(0.98f, 0.8f, 0.08f), 1.5f, 15f),
            };
            /// <summary>
            /// A body counts as a pad only while it is registered in padOf.
            /// </summary>
            public static bool IsPad(Rigidbody rb) => rb != null && padOf.ContainsKey(rb);

            /// <summary>
            /// Matched as substrings of lower-cased cleaned names, so "ball" also matches names
            /// such as "snowball".
            /// </summary>
            static readonly string[] Toys = { "ball", "balloon", "snowball", "pumpkin", "banana", "cone", "bucket", "barrel", "crate", "bottle",
                "mug", "cup", "duck", "frisbee", "plane", "lantern", "candy", "present", "gift", "skull", "drum", "rock", "shell", "acorn", "mushroom", "apple" };
            /// <summary>
            /// Also substring matches, checked against scene object names and against final display
            /// names.
            /// </summary>
            static readonly string[] SkipWords = { "collider", "collision", "lod", "shadow", "trigger", "occluder", "mirror", "elvomex", "spawn", "zone" };

            /// <summary>
            /// Refuses with a toast unless the component exists, Movement.Allowed is true and there
            /// is a head. Otherwise it builds the visual, scales it by S.ModSpawnSize, places it,
            /// adds one box collider and a Rigidbody, and registers it in the sandbox list.
            /// </summary>
            public static void Spawn(Entry e)
            {
                if (ModsKit.I == null || !Movement.Allowed || G.Head == null)
                {
                    Toasts.Show("Sandbox locked", "Join a private room or a modded lobby", "alerts");
                    return;
                }
                if (e == null) return;

                var root = BuildVisual(e);
                float scale = S.ModSpawnSize.Value;
                root.transform.localScale = Vector3.one * scale;

                var head = G.Head;
                Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
                // Looking straight up or down leaves no horizontal direction, so world forward is
                // used instead.
                if (fwd == Vector3.zero) fwd = Vector3.forward;

                // Pads go out on the ground in front of you, so they are always within reach.
                if (e.Pad >= 0)
                {
                    var ahead = head.position + fwd * 1.2f;
                    // Casts 6 m down on all layers from 1.2 m ahead at head height. A hit places
                    // the pad 5 mm above the surface, tilted to its normal. A miss leaves a
                    // default RaycastHit with no collider, so the pad goes level, 1.3 m below head
                    // height.
                    var ground = Physics.Raycast(ahead, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore) ? hit : default;
                    root.transform.position = ground.collider != null ? ground.point + ground.normal * 0.005f : ahead - Vector3.up * 1.3f;
                    root.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, ground.collider != null ? ground.normal : Vector3.up),
                        ground.collider != null ? ground.normal : Vector3.up);
                }
                else
                {
                    // Props spawn at your free hand so you can pick it up straight away.
                    var hand = G.Hand(false);
                    root.transform.position = hand.position + hand.forward * 0.3f;
                    root.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                }

                // One physics collider for the whole thing, wrapping every part. This is what makes the
                // prop stack against itself, topple, block and rest on the floor like a solid object.
                var box = root.AddComponent<BoxCollider>();
                // Pads use their fixed catalog box. Props use the entry size centred at half
                // height, which matches the bottom-centre pivot from BuildVisual. Each axis is at
                // least 3 cm.
                var b = e.Pad >= 0 ? e.Bounds : new Bounds(new Vector3(0, e.Bounds.size.y * 0.5f, 0), e.Bounds.size);
                box.center = b.center;
                box.size = Vector3.Max(b.size, Vector3.one * 0.03f);

                var rb = root.AddComponent<Rigidbody>();
                rb.mass = 1f;
                if (e.Pad >= 0)
                {
                    rb.isKinematic = true; // pads stay where they are put
                    rb.useGravity = false;
                    // Registering in padOf is what makes TickPads and IsPad treat this body as a
                    // pad.
                    padOf[rb] = e.Pad;
                    root.layer = 0;
                }
                else
                {
                    rb.useGravity = S.ModSpawnGravity.Value;
                    // A prop spawned while the sandbox is frozen stays where it was placed.
                    rb.isKinematic = ModsKit.I.sandboxFrozen;
                }

                ModsKit.I.sandbox.Add(rb);
                // Beyond 40 bodies, the oldest is removed from padOf, destroyed and dropped from
                // the list.
                while (ModsKit.I.sandbox.Count > 40)
                {
                    Forget(ModsKit.I.sandbox[0]);
                    if (ModsKit.I.sandbox[0]) Destroy(ModsKit.I.sandbox[0].gameObject);
                    ModsKit.I.sandbox.RemoveAt(0);
                }
                Sounds.Play("pop", 0.45f, false);
                G.Buzz(false, 0.12f, 0.03f);
            }

            /// <summary>
            /// Flips the frozen flag and applies it to every non-pad body. On unfreeze, bodies are
            /// woken so they respond to gravity and contacts straight away.
            /// </summary>
            public static void ToggleFreeze()
            {
                if (ModsKit.I == null) return;
                ModsKit.I.sandboxFrozen = !ModsKit.I.sandboxFrozen;
                foreach (var s in ModsKit.I.sandbox)
                    if (s && !IsPad(s))
                    {
                        s.isKinematic = ModsKit.I.sandboxFrozen; // freeze them so they stay put where you left them
                        if (!ModsKit.I.sandboxFrozen) s.WakeUp();
                    }
            }
            public static bool Frozen => ModsKit.I != null && ModsKit.I.sandboxFrozen;

            /// <summary>
            /// Reapplies S.ModSpawnGravity to every existing non-pad body.
            /// </summary>
            public static void ApplyGravity()
            {
                if (ModsKit.I == null) return;
                foreach (var s in ModsKit.I.sandbox) if (s && !IsPad(s)) s.useGravity = S.ModSpawnGravity.Value;
            }

            // ---- bounce pads: step on one and your rig is launched ---------------------------
            static object player;
            /// <summary>
            /// body is cached once found; while it is null, Body() searches again on each call.
            /// </summary>
            static Rigidbody body;
            static float lastBounce;
            /// <summary>
            /// Maps each spawned pad body to its index in Pads.
            /// </summary>
            static readonly Dictionary<Rigidbody, int> padOf = new Dictionary<Rigidbody, int>();

            static Rigidbody Body()
            {
                if (body != null) return body;
                // Tries the player type under either name, reads its static Instance, and takes
                // its playerRigidBody member, or else a Rigidbody on the same object.
                var pt = Reflect.Type("GorillaLocomotion.GTPlayer") ?? Reflect.Type("GorillaLocomotion.Player");
                player = Reflect.Static(pt, "Instance");
                if (player is Component c && c != null)
                    body = Reflect.Get<Rigidbody>(player, "playerRigidBody", null) ?? c.GetComponent<Rigidbody>();
                return body;
            }

            // Called every frame: launches the body once per step when feet or a hand is over a pad.
            internal static void TickPads()
            {
                // Skips all work when no pads exist, movement is not allowed or there is no head.
                // A 0.35 s gap between launches stops a pad from relaunching on every frame spent
                // standing on it.
                if (padOf.Count == 0 || G.Head == null || !Movement.Allowed) return;
                if (Time.time - lastBounce < 0.35f) return;
                var rb = Body();
                if (rb == null) return;
                // The feet are estimated at 0.55 m below the head, and the feet point also stands
                // in for a missing hand.
                var feet = G.Head.position - Vector3.up * 0.55f;
                var left = G.Hand(true); var right = G.Hand(false);
                foreach (var kv in padOf)
                {
                    var pad = kv.Key;
                    if (pad == null) continue;
                    if (ModsKit.I.held[0] == pad || ModsKit.I.held[1] == pad) continue; // you are holding it
                    var t = pad.transform;
                    float s = t.lossyScale.x;
                    bool hit = false;
                    foreach (var p in new[] { feet, left ? left.position : feet, right ? right.position : feet })
                    {
                        var local = t.InverseTransformPoint(p);
                        // Points are tested in pad space, so the 0.42 radius and the -0.05 to 0.3
                        // height range scale and tilt with the pad.
                        if (new Vector2(local.x, local.z).magnitude < 0.42f && local.y > -0.05f && local.y < 0.3f) { hit = true; break; }
                    }
                    if (!hit) continue;
                    var entry = Pads[kv.Value];
                    var up = t.up; var fwd = t.forward;
                    Vector3 vel = rb.velocity;
                    var flat = Vector3.ProjectOnPlane(vel, up); // drop downward speed so each launch is a clean arc
                    if (entry.Boost > 0f) flat = Vector3.zero;  // pads with a forward push start from a standstill
                    // Both speeds scale with the square root of the pad's x scale, floored at
                    // 0.25. A Launch pad at scale 1 gives 8 up and 11 forward; at scale 4 both
                    // double to 16 and 22; at scale 0.1 both halve to 4 and 5.5.
                    rb.velocity = flat + up * entry.Up * Mathf.Sqrt(Mathf.Max(0.25f, s)) + fwd * entry.Boost * Mathf.Sqrt(Mathf.Max(0.25f, s));
                    lastBounce = Time.time;
                    Sounds.Play("bounce", 0.5f);
                    G.Buzz(true, 0.3f, 0.06f); G.Buzz(false, 0.3f, 0.06f);
                    // Only the first pad hit in a frame launches.
                    break;
                }
            }

            /// <summary>
            /// Forget and ForgetAll only remove pads from the registry; destroying the objects is
            /// left to the caller.
            /// </summary>
            internal static void Forget(Rigidbody rb) { if (rb != null) padOf.Remove(rb); }
            internal static void ForgetAll() => padOf.Clear();
        }
    }
}
