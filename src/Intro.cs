/*
 * Plays a timed intro animation on a full-stage panel under a parent transform, built from a
 * masked sky box, seeded stars, a glow, mountain layer textures, a title with two ghost copies, an
 * accent line and a version label. The constructor lays everything out, records the start time and
 * calls Tick once so the first frame is already posed. After that the caller passes unscaled time
 * to Tick every frame. Tick maps elapsed time, scaled by the speed setting, onto overlapping
 * phases: layers rise, stars and glow fade in, a scrambled short title flickers and then decodes
 * into full words, the rule and label reveal, and the panel fades out. When elapsed time reaches
 * the total, Tick destroys the root and returns false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen;

/// Intro cinematic. Tick() returns false once it has destroyed itself, and the caller then unlocks.
public class Intro {
    private readonly GameObject root;
    private readonly CanvasGroup group;
    private readonly List<RectTransform> layers = new();
    private readonly List<float> depths = new();
    private readonly RectTransform glow;
    private readonly TextMeshProUGUI name;
    private readonly TextMeshProUGUI ghostA;
    private readonly TextMeshProUGUI ghostB;
    private readonly RectTransform nameRt;
    private readonly RectTransform line;
    private readonly TextMeshProUGUI ver;
    private readonly RectTransform verRt;
    private readonly Image lineImg;
    private readonly List<Image> stars = new();
    private readonly List<float> starPhase = new();
    /// <summary>
    /// Unscaled time at construction, so the intro keeps running when the game's time scale is
    /// zero.
    /// </summary>
    private readonly float start;

    // Width and height of the stage; everything else is laid out from these.
    private readonly float W, H;
    private readonly float nameY, verY;
    private readonly System.Random rng = new();
    /// <summary>
    /// Seconds of elapsed time for a full run at multiplier 1. At the fast setting of 1.4 it lasts
    /// about 3.6 / 1.4 ≈ 2.57 real seconds.
    /// </summary>
    private const float Total = 3.6f;
    private const string Glyphs = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789#%&@$/\\<>";
    private static readonly string[] Words = { "ELVOMEX'S", "UTILITY", "MENU" };
    private readonly bool calm;
    private readonly float starAmount;
    private readonly string hexA, hexB;
    /// <summary>
    /// Earliest time of the next random re-roll. Scramble shares it on a 0.06 s step and Decode on
    /// a 0.045 s step.
    /// </summary>
    private float nextScramble;
    // The two jittering glyphs after each word in the decode phase, re-rolled on the throttle.
    private readonly char[] jit = new char[Words.Length * 2];
    /// <summary>
    /// The 1/14-second slot that last played a blip. It starts at -1 so slot 0 can play.
    /// </summary>
    private int lastTick = -1;
    /// <summary>
    /// Keeps the last scramble so the text only changes on throttle steps and not on every frame.
    /// </summary>
    private string scrambleCache = "";
    /// <summary>
    /// One-shot guards so the swell and chime each play once per run.
    /// </summary>
    private bool boomed, chimed;

    public Intro(Transform parent, float w, float h) {
        W = w; H = h;
        var t = Themes.Current;
        // Read once, so toggling reduced motion mid-run does not change this run.
        calm = S.ReduceMotion.Value;
        // Precomputed RRGGBB strings for the rich-text colour tags in Decode, lightened 25% toward
        // white.
        hexA = ColorUtility.ToHtmlStringRGB(Color.Lerp(t.AccA, Color.white, 0.25f));
        hexB = ColorUtility.ToHtmlStringRGB(Color.Lerp(t.AccB, Color.white, 0.25f));

        root = new GameObject("intro", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        UiKit.Place((RectTransform)root.transform, 0, 0, W, H);
        group = root.AddComponent<CanvasGroup>();

        MountainArt.Resolve(t, out int scene, out Mood m);
        starAmount = m.Stars;
        var sky = UiKit.Img(root.transform, "sky", 0, 0, W, H, Gfx.Box((int)W, (int)H, t.Radius, Mood.C(m.Top), Mood.C(m.Hor), t.BorderW, t.Border), Color.white);
        // Clips the stars, glow, layers and text to the sky box while still drawing the box
        // itself.
        var skyMask = sky.gameObject.AddComponent<Mask>(); skyMask.showMaskGraphic = true;

        // A handful of stars.
        var starSq = Gfx.Box(6, 6, 3, Color.white, Color.white, 0, Color.clear);
        // A fixed seed gives the same star layout and phases on every run. The unseeded rng field
        // drives the flicker instead.
        var r = new System.Random(42);
        for (int i = 0; i < 26; i++) {
            // Sizes run from 1.5 to 3.7, y runs from 10 to 10 + H/2, and phase runs from 0 to
            // about 2π.
            float s = 1.5f + (float)r.NextDouble() * 2.2f;
            stars.Add(UiKit.Img(sky.transform, "star", (float)r.NextDouble() * W, 10 + (float)r.NextDouble() * H * 0.5f, s, s, starSq, new Color(1, 1, 1, 0)));
            starPhase.Add((float)r.NextDouble() * 6.28f);
        }
        var glowImg = UiKit.Img(sky.transform, "glow", W / 2 - 130, H - 300, 260, 260, Gfx.Glow(64, 64, 32, 30), Mood.C(m.Glow, 0));
        glow = glowImg.rectTransform;

        // Skyline textures, far to near; each layer slides from its own depth.
        var mountains = MountainArt.Build(t, m, scene);
        for (int i = 0; i < mountains.Layers.Length; i++) {
            var g = new GameObject("layer" + i, typeof(RectTransform));
            g.transform.SetParent(sky.transform, false);
            var rt = (RectTransform)g.transform;
            // Each layer starts in a 230-tall strip along the bottom, and Tick overwrites its
            // position on every frame.
            UiKit.Place(rt, 0, H - 230, W, 230);
            var ri = g.AddComponent<RawImage>();
            ri.texture = mountains.Layers[i];
            ri.raycastTarget = false;
            layers.Add(rt);
            depths.Add(mountains.Depth[i]);
        }

        nameY = H * 0.27f;
        // The ghosts are created before the title so they sit behind it in sibling order.
        ghostA = MakeText(sky.transform, Themes.Fade(t.AccA, 0f));
        ghostB = MakeText(sky.transform, Themes.Fade(t.AccB, 0f));
        name = MakeText(sky.transform, Color.white);
        name.enableVertexGradient = true;
        name.colorGradient = new VertexGradient(Color.white, Color.white, Color.Lerp(t.AccA, Color.white, 0.55f), Color.Lerp(t.AccB, Color.white, 0.55f));
        nameRt = name.rectTransform;

        lineImg = UiKit.Img(sky.transform, "line", W / 2 - 70, nameY + 52, 140, 2, Gfx.Box(140, 2, 1, t.AccA, t.AccB, 0, Color.clear, true), Color.white);
        line = lineImg.rectTransform;
        // Zero x scale hides the rule until Tick grows it.
        line.localScale = new Vector3(0, 1, 1);

        verY = nameY + 58;
        ver = UiKit.Txt(sky.transform, "v2.5.6", 0, verY, W, 18, 12, Color.Lerp(t.Sub, Color.white, 0.3f), TextAlignmentOptions.Center, FontStyles.Bold, false, false);
        ver.characterSpacing = 14;
        ver.alpha = 0;
        verRt = ver.rectTransform;

        start = Time.unscaledTime;
        // Poses frame zero immediately, with e = 0.
        Tick(start);
    }

    private TextMeshProUGUI MakeText(Transform p, Color c) {
        var x = UiKit.Txt(p, "", 10, nameY, W - 20, 50, 60, c, TextAlignmentOptions.Center, FontStyles.Bold, true, true);
        x.textWrappingMode = TextWrappingModes.NoWrap; x.overflowMode = TextOverflowModes.Overflow;
        return x;
    }

    /// <summary>
    /// Maps the setting 0, 1 or 2 to slow, normal or fast. Out-of-range values are clamped, so 5
    /// gives 1.4.
    /// </summary>
    private static float SpeedMul => new[] { 0.75f, 1f, 1.4f }[Mathf.Clamp(S.IntroSpeed.Value, 0, 2)];

    /// <summary>
    /// Cubic ease-out with clamped input, so t = 0.5 gives 1 - 0.125 = 0.875.
    /// </summary>
    private static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - Mathf.Pow(1f - t, 3f); }
    /// <summary>
    /// Gives 0 before a and 1 after b, with a smoothstep curve between.
    /// </summary>
    private static float Smooth(float a, float b, float t) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, t));

    private char RandomGlyph() => Glyphs[rng.Next(Glyphs.Length)];

    /// Per-frame driver. `now` is unscaled time.
    /// Returns false once the intro has destroyed itself and the screen is live.
    public bool Tick(float now) {
        if (root == null) return false;
        // Elapsed seconds, stretched or compressed by the speed setting.
        float e = (now - start) * SpeedMul;
        float total = calm ? 2.2f : Total;
        if (e >= total) { UnityEngine.Object.Destroy(root); return false; }

        // Sky drifts up as everything settles.
        float settle = Smooth(total - 0.6f, total, e);

        // Layers rise at different speeds, so nearer ridges pass behind farther ones as they arrive.
        for (int i = 0; i < layers.Count; i++) {
            float d = depths[i];
            // A layer at depth d waits 0.3·d s and then eases in over 0.9 s. At d = 1 it starts
            // 100 units lower and settles to 0, then the end drift lowers it by up to 35.
            float t = Ease((e - d * 0.3f) / 0.9f);
            float y = (1 - t) * (30f + 70f * d) + settle * (10f + 25f * d);
            layers[i].anchoredPosition = new Vector2(W / 2, -(H - 230f + y + 115f));
        }

        // The soft light behind the sun breathes once it has arrived.
        var gi = glow.GetComponent<Image>();
        // Peaks at 0.55 when the setting is on and fades in over 0.3 to 1.4. It pulses between 85%
        // and 100% using real time, so the speed setting does not change the pulse rate.
        var gc = gi.color; gc.a = (S.IntroGlow.Value ? 0.55f : 0) * Smooth(0.3f, 1.4f, e) * (0.85f + 0.15f * Mathf.Sin(now * 2.3f));
        gi.color = gc;
        // Grows the glow scale from 0.8 to 1.05.
        float gs = 0.8f + 0.25f * Smooth(0.3f, 2.4f, e);
        glow.localScale = new Vector3(gs, gs, 1);

        for (int i = 0; i < stars.Count; i++) {
            // Each star's fade starts 0.02 s after the previous one, so star 25 fades over 0.6 to
            // 1.3. Its twinkle swings between 45% and 100%, and the result is scaled by 0.9 and
            // the mood's star amount.
            float a = Smooth(0.1f + i * 0.02f, 0.8f + i * 0.02f, e) * (0.45f + 0.55f * Mathf.Abs(Mathf.Sin(now * 1.7f + starPhase[i])));
            stars[i].color = new Color(1, 1, 1, (S.IntroStars.Value ? a * 0.9f : 0) * starAmount);
        }

        // Scrambled initials flicker in, then the full name decodes letter by letter.
        // Reduced motion: a static title.
        float shard = 0;
        float sz;
        string shown;
        // Reduced motion shows the full title at size 26 with a simple fade over 0.1 to 0.6.
        if (calm) { shown = "ELVOMEX'S UTILITY MENU"; sz = 26; name.alpha = Smooth(0.1f, 0.6f, e); }
        else if (e < 1.15f) {
            // The title stays hidden for the first 0.2 s and then flashes with Flicker.
            sz = 64; float a = e < 0.20f ? 0 : Flicker(e); name.alpha = a;
            // Re-rolls at most every 0.06 s. Each letter is swapped with 25% chance before 0.9 and
            // 5% after that.
            if (now > nextScramble) { nextScramble = now + 0.06f; scrambleCache = Scramble("TUM", (e < 0.9f ? 0.25f : 0.05f)); }
            shown = scrambleCache;
            shard = a > 0 ? 1 : 0;
            // The little electronic tick per glyph appearance.
            int seg = (int)(e * 14);
            // A failed roll leaves lastTick unchanged, so later frames in the same slot retry. The
            // blip therefore usually fires early in a visible slot.
            if (a > 0 && seg != lastTick && rng.NextDouble() < 0.35) { lastTick = seg; Blip(0.07f, 1400f + (float)rng.NextDouble()*900f, 0.12f); }
        }
        else {
            // Decode progress reaches 1 at e = 2.2. The size shrinks from 64 to 25 earlier,
            // finishing at e = 1.95.
            float spread = Ease((e - 1.15f) / 1.05f);
            sz = Mathf.Lerp(64, 25, Ease((e - 1.15f) / 0.8f));
            name.alpha = 1;
            shown = Decode(spread, now);
            // Ghosting drops to 0.6 and fades to zero as the decode completes.
            shard = spread < 1 ? 0.6f * (1 - spread) : 0;
            if (!boomed) { boomed = true; Swell(); }
        }
        name.fontSize = sz;
        name.text = shown;
        float ghostAmt = calm ? 0 : shard;
        SetGhost(ghostA, shown, sz, ghostAmt, -1);
        SetGhost(ghostB, shown, sz, ghostAmt, 1);

        // A slow dolly at the end so the hold is not dead.
        float push = 1f + Smooth(total - 0.6f, total, e) * 0.06f;
        nameRt.localScale = new Vector3(push, push, 1);

        // Accent rule grows in; the version rides up and fades in with it.
        float reveal = calm ? Smooth(0.4f, 0.9f, e) : Smooth(2.15f, 2.6f, e);
        // Without reduced motion, the rule grows over 2.0 to 2.45, just ahead of the label's fade
        // over 2.15 to 2.6.
        line.localScale = new Vector3(Ease(calm ? reveal : (e - 2.0f) / 0.45f), 1, 1);
        ver.alpha = reveal;
        // The label starts 14 units lower and rises into place as it fades in.
        verRt.anchoredPosition = new Vector2(verRt.anchoredPosition.x, -(verY + 9) - (1 - reveal) * 14);
        if (!calm && !chimed && e > 2.15f) { chimed = true; Chime(); }

        // The whole panel fades out over the last 0.55 s, before Destroy runs.
        group.alpha = 1f - Smooth(total - 0.55f, total, e);
        return true;
    }

    /// Perlin flashing that turns on more often as time passes.
    private float Flicker(float t) {
        // Perlin noise sampled at 22× time flashes quickly. The threshold falls from 0.62 at t =
        // 0.2 to 0.05 at 1.0. At t = 0.6 the threshold is 0.335, so n = 0.4 gives 0.55 and n = 0.6
        // gives 1.
        float n = Mathf.PerlinNoise(t * 22f, 3.3f);
        float th = Mathf.Lerp(0.62f, 0.05f, Mathf.InverseLerp(0.2f, 1.0f, t));
        return n > th ? (n > th + 0.2f ? 1f : 0.55f) : 0f;
    }

    private string Scramble(string s, float chance) {
        var sb = new StringBuilder();
        // Each character rolls independently.
        foreach (char c in s) sb.Append(rng.NextDouble() < chance ? RandomGlyph() : c);
        return sb.ToString();
    }

    /// Each word reveals from the left; the unsettled glyphs after it are tinted with an accent colour.
    private string Decode(float p, float now) {
        var sb = new StringBuilder();
        // A fresh char array holds '\0', so the first call fills the jitter glyphs regardless of
        // the throttle.
        bool doJit = now > nextScramble || jit[0] == '\0';
        if (doJit) { nextScramble = now + 0.045f; for (int i = 0; i < jit.Length; i++) jit[i] = RandomGlyph(); }
        for (int w = 0; w < Words.Length; w++) {
            string word = Words[w];
            // Every word shows at least one letter. For UTILITY at p = 0.5, rev = 4 gives "UTIL"
            // plus one jitter glyph. At p = 0.6, rev = 4.6 adds a second glyph.
            float rev = 1f + p * (word.Length - 1);
            int solid = Mathf.Clamp(Mathf.FloorToInt(rev), 1, word.Length);
            // Spaces appear only after p passes 0.02, so at first the initials run together.
            if (w > 0) sb.Append(p > 0.02f ? " " : "");
            sb.Append(word, 0, solid);
            if (solid < word.Length) {
                string h = w % 2 == 0 ? hexA : hexB;
                sb.Append("<color=#").Append(h).Append(">").Append(jit[w * 2]).Append("</color>");
                // The 80 suffix turns the tag into RRGGBBAA, drawing the second glyph at about
                // half alpha.
                if (rev - solid > 0.5f && solid + 1 < word.Length) sb.Append("<color=#").Append(h).Append("80>").Append(jit[w * 2 + 1]).Append("</color>");
            }
        }
        return sb.ToString();
    }

    private void SetGhost(TextMeshProUGUI g, string s, float size, float amount, int side) {
        // Nearly invisible ghosts are hidden and skip their text updates.
        if (amount <= 0.01f) { g.alpha = 0; return; }
        g.text = s; g.fontSize = size; g.alpha = 0.55f * amount * name.alpha;
        // The offset is re-rolled on every call, so the ghosts jitter. side -1 goes left and +1
        // goes right by 1.5 to 5.5 times amount, with up to ±amount vertically.
        float dx = side * (1.5f + (float)rng.NextDouble() * 4f) * amount;
        float dy = ((float)rng.NextDouble() - 0.5f) * 2f * amount;
        g.rectTransform.anchoredPosition = new Vector2(nameRt.anchoredPosition.x + dx, nameRt.anchoredPosition.y + dy);
    }

    // Cues, played through the same Sounds the rest of the menu uses; sound pack 7 mutes them.
    private static bool SoundOn => S.Sounds.Value && Sounds.I != null && S.SoundPack.Value != 7;
    private void Blip(float len, float freq, float vol) { if (SoundOn) Sounds.Play("blip", 0.25f, false); }
    private void Swell()  { if (SoundOn) Sounds.Play("swell", 0.45f, false); }
    private void Chime()  { if (SoundOn) Sounds.Play("chime", 0.4f, false); }
}
