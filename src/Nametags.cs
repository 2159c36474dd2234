/*
 * Draws a world-space label above each player's rig, rebuilding it on a throttled schedule and
 * deleting labels for rigs that drop out. LateUpdate calls Draw for every player it shows, and
 * each call marks the rig in seen. Draw repositions, scales and animates the tag every frame, then
 * calls Refresh at most every 0.25 s. Refresh rebuilds text and layout only when a signature
 * string changes, and restyles fonts only when a separate style signature changes. Make builds one
 * tag's object tree the first time a rig is drawn.
 */
namespace TorriFen;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>World-space player labels — each one a tiny design in its own right.</summary>
public class Nametags : MonoBehaviour
{
    /// <summary>
    /// One tag per rig; an entry is removed in the same frame its rig is not drawn.
    /// </summary>
    readonly Dictionary<VRRig, Tag> tags = new();
    /// <summary>
    /// Rigs drawn this frame, rebuilt every LateUpdate and used to find stale tags.
    /// </summary>
    readonly HashSet<VRRig> seen = new();
    /// <summary>
    /// Scratch list, so tags can be removed after the dictionary has been enumerated.
    /// </summary>
    readonly List<VRRig> dead = new();
    /// <summary>
    /// Scratch list of info segments, reused by every Refresh call.
    /// </summary>
    readonly List<string> parts = new();

    /// <summary>
    /// Handles to one tag's canvas children, plus the cached signatures and timer that decide when
    /// Refresh does work.
    /// </summary>
    class Tag
    {
        public GameObject Go;
        public RectTransform Root, NameRt, InfoRt, DotRt, IconRt, LineRt;
        public Image Bg, Fill, Dot, Icon, Line, Frame;
        public RawImage Lava, ShineImg;
        public bool AnimFrame;
        public TextMeshProUGUI Name, Info;
        /// <summary>
        /// Unscaled time of the next allowed text refresh; it starts at 0, so a new tag refreshes
        /// on its first draw.
        /// </summary>
        public float NextText;
        public bool LavaOn;
        /// <summary>
        /// Both start empty, so the first Refresh always restyles and lays out.
        /// </summary>
        public string StyleSig = "", TextSig = "";
    }

    static TagTheme TT => Themes.CurrentTag;
    /// <summary>
    /// A negative S.TagColorMode value defers to the tag preset's mode.
    /// </summary>
    static int NameMode => S.TagColorMode.Value >= 0 ? S.TagColorMode.Value : TT.NameMode;
    /// <summary>
    /// A negative value defers to the preset; otherwise only 1 turns badges on.
    /// </summary>
    static bool Badges => S.TagBadges.Value >= 0 ? S.TagBadges.Value == 1 : TT.Badges;
    /// <summary>
    /// When true, info segments get bracketed letter prefixes such as "[T] " besides their colour.
    /// </summary>
    static bool Safe => S.SafeBadges.Value || S.ColorBlind.Value > 0;
    static string FontName
    {
        get
        {
            // "Match menu" uses the menu theme font, "Preset" uses the preset font (or the menu
            // font if the preset matches the menu), and any other value is used as a font name.
            string f = S.TagFont.Value;
            if (f == "Match menu") return Themes.Current.Font;
            if (f == "Preset") return TT.MatchMenu ? Themes.Current.Font : TT.Font;
            return f;
        }
    }
    // When matching the menu theme these derive from the current theme; otherwise they are the tag preset's own colours.
    static Color BgA => TT.MatchMenu ? Themes.Fade(Themes.Current.BgA, 0.9f / Mathf.Max(0.01f, Themes.Current.BgA.a)) : TT.BgA;
    static Color BgB => TT.MatchMenu ? Themes.Fade(Themes.Current.BgB, 0.9f / Mathf.Max(0.01f, Themes.Current.BgB.a)) : TT.BgB;
    static Color Border => TT.MatchMenu ? Themes.Current.Border : TT.Border;
    static Color FixedName => TT.MatchMenu ? Themes.Current.Text : TT.NameCol;

    void LateUpdate()
    {
        // Returns before cleanup, so existing tags stay in place until G.Ready is true again.
        if (!G.Ready) return;
        Perf.Begin();
        var cam = G.Cam;
        seen.Clear();
        // When tags are off, the camera is missing or Trainer.Focus is set, nothing is marked
        // seen, so the loop below deletes every tag.
        if (S.Tags.Value && cam != null && !Trainer.Focus)
        {
            foreach (var p in Players.All) Draw(p, cam);
            if (S.TagSelf.Value && Players.Self != null && Players.Self.Rig != null)
                Draw(Players.Self, cam);
        }
        dead.Clear();
        // Stale entries are collected first because removing from a dictionary while enumerating
        // it would throw.
        foreach (var kv in tags)
            if (kv.Key == null || !seen.Contains(kv.Key) || kv.Value.Go == null) dead.Add(kv.Key);
        foreach (var k in dead)
        {
            if (tags[k].Go) Destroy(tags[k].Go);
            tags.Remove(k);
        }
        Perf.End();
    }

    void Draw(PInfo p, Camera cam)
    {
        if (p.Rig == null) return;
        var camPos = cam.transform.position;
        float dist = Vector3.Distance(camPos, p.Rig.transform.position);
        // The local player's own tag ignores the distance cut-off.
        if (!p.IsSelf && dist > S.TagMaxDist.Value) return;
        seen.Add(p.Rig);
        // A tag whose GameObject was destroyed elsewhere is rebuilt here.
        if (!tags.TryGetValue(p.Rig, out var t) || t.Go == null) tags[p.Rig] = t = Make();

        Vector3 pos = p.HeadPos + Vector3.up * S.TagHeight.Value;
        // The tag's forward axis points along the camera-to-tag direction, which turns a
        // world-space canvas to face the viewer.
        t.Go.transform.SetPositionAndRotation(pos,
            Quaternion.LookRotation(pos - camPos, Vector3.up));
        // Scale grows with distance to keep tags readable: 3 m or closer gives 0.001, 16.5 m gives
        // 0.0014, 30 m or more gives 0.0018.
        t.Go.transform.localScale = Vector3.one *
            (0.001f * Mathf.Lerp(1f, 1.8f, Mathf.InverseLerp(3f, 30f, dist)));

        bool motion = !S.ReduceMotion.Value;
        bool showSpeak = S.TagSpeaking.Value && p.Speaking;
        // While speaking, the dot pulses between 1.1 and 1.4 scale, or holds 1.3 when motion is
        // reduced.
        t.DotRt.localScale = Vector3.one * (showSpeak
            ? (motion ? 1.25f + 0.15f * Mathf.Sin(Time.time * 14f) : 1.3f) : 1f);        // calm heartbeat

        if (motion)
        {
            // Rainbow is skipped while lava text is on (no plate) because the lava path sets its
            // own fixed gradient in Refresh.
            if (NameMode == 3 && !(t.LavaOn && TT.Bg == TagBg.None))   // rainbow name gradient (never under lava text)
            {
                // The hue cycles every 4 seconds, and the Actor offset keeps players out of step;
                // the second colour sits 0.18 further round the wheel.
                float hue = Mathf.Repeat(Time.time * 0.25f + p.Actor * 0.17f, 1f);
                var c1 = Color.HSVToRGB(hue, 0.65f, 1f);
                var c2 = Color.HSVToRGB(Mathf.Repeat(hue + 0.18f, 1f), 0.65f, 1f);
                t.Name.colorGradient = new VertexGradient(c1, c2, c1, c2);
            }
            // The shine texture scrolls left at 0.35 UV per second and wraps in [0,1); Refresh
            // sets its width.
            if (t.ShineImg.enabled)
            {
                var ur = t.ShineImg.uvRect;
                t.ShineImg.uvRect = new Rect(Mathf.Repeat(ur.x - Time.deltaTime * 0.35f, 1f), 0f, ur.width, 1f);
            }
            if (t.AnimFrame && t.Frame.enabled)
                t.Frame.color = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.2f + p.Actor * 0.13f, 1f), 0.7f, 1f);
            if (t.LavaOn && t.Lava.enabled)
            {
                var ur = t.Lava.uvRect;
                ur.x = Mathf.Repeat(ur.x + Time.deltaTime * 0.04f, 1f);
                ur.y = Mathf.Repeat(ur.y + Time.deltaTime * 0.015f, 1f);
                t.Lava.uvRect = ur;              // drifting flame texture
            }
        }
        // Everything above runs every frame, while text and layout work below is throttled to four
        // updates a second.
        if (Time.unscaledTime < t.NextText) return;
        t.NextText = Time.unscaledTime + 0.25f;
        Refresh(t, p, dist);
    }

    /// <summary>
    /// Children are added in draw order: the frame first so it sits behind the plate, then the
    /// plate with its masked fill, lava and shine, and the texts last on top.
    /// </summary>
    static Tag Make()
    {
        var t = new Tag();
        t.Go = new GameObject("ElvomexTag", typeof(RectTransform));
        var cv = t.Go.AddComponent<Canvas>();
        cv.renderMode = RenderMode.WorldSpace;
        // A high sorting order keeps tags drawn over other world canvases with lower order.
        cv.sortingOrder = 400;
        t.Root = (RectTransform)t.Go.transform;
        // Starting size only; Refresh resizes the plate and texts to fit their content.
        t.Root.sizeDelta = new Vector2(400, 120);

        t.Frame = NewImg(t.Root, "frame");                 // animated border (hidden unless in use)
        t.Frame.type = Image.Type.Sliced;
        t.Bg = NewImg(t.Root, "bg");
        // The mask clips the fill, lava and shine children to the plate's rounded shape while
        // still drawing the plate itself.
        t.Bg.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        t.Fill = Stretch(NewImg(t.Bg.transform, "fill"));   // banner interior, masked to the outline
        var lava = new GameObject("lava", typeof(RectTransform));
        lava.transform.SetParent(t.Bg.transform, false);
        t.Lava = lava.AddComponent<RawImage>();            // flame texture (masked)
        t.Lava.raycastTarget = false;
        Stretch(t.Lava);
        var sh = new GameObject("shine", typeof(RectTransform));
        sh.transform.SetParent(t.Bg.transform, false);
        t.ShineImg = sh.AddComponent<RawImage>();          // holographic sweep
        t.ShineImg.raycastTarget = false;
        t.ShineImg.texture = IconSet.Shine;
        Stretch(t.ShineImg);
        t.Line = NewImg(t.Root, "line");                   // underline strip
        t.LineRt = t.Line.rectTransform;
        t.Icon = NewImg(t.Root, "icon");                   // platform glyph
        t.IconRt = t.Icon.rectTransform;
        t.Dot = NewImg(t.Root, "dot");
        t.Dot.sprite = Gfx.Circle;
        t.DotRt = t.Dot.rectTransform;
        t.Name = NewText(t.Root, "name");
        t.Info = NewText(t.Root, "info");
        t.NameRt = t.Name.rectTransform;
        t.InfoRt = t.Info.rectTransform;
        return t;
    }

    /// <summary>
    /// Anchors the graphic to all four edges of its parent with zero offsets, so it fills the
    /// parent at any size.
    /// </summary>
    static T Stretch<T>(T g) where T : Graphic { var r = g.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; return g; }

    static Image NewImg(Transform parent, string n)
    {
        var go = new GameObject(n, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var im = go.AddComponent<Image>();
        im.raycastTarget = false;
        return im;
    }

    static TextMeshProUGUI NewText(Transform parent, string n)
    {
        var go = new GameObject(n, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var tm = go.AddComponent<TextMeshProUGUI>();
        tm.alignment = TextAlignmentOptions.Center;
        tm.textWrappingMode = TextWrappingModes.NoWrap;
        tm.richText = true;
        tm.raycastTarget = false;
        return tm;
    }

    /// <summary>
    /// Adds an alpha byte to the RGB hex: 0.55 gives 140, written "8C".
    /// </summary>
    static string Hex(Color c, float a) => ColorUtility.ToHtmlStringRGB(c) + Mathf.RoundToInt(Mathf.Clamp01(a) * 255f).ToString("X2");

    // one info segment: a highlighted badge or plain colored text
    static string Part(string text, Color c, bool badge)
    {
        // A badge is a 55%-opacity highlight with white text padded by a space on each side.
        if (badge) return "<mark=#" + Hex(c, 0.55f) + "> <color=#FFFFFF>" + text + "</color> </mark>";
        return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>";
    }

    // preset-aware styling applied to both lines: font + outline + optional drop shadow
    static void ApplyTextStyle(Tag t, TagTheme tt, bool lava)
    {
        // Runs only when Refresh sees a style signature change, since material setup is costlier
        // than text updates.
        var font = FontLib.Get(FontName);
        foreach (var tm in new[] { t.Name, t.Info })
        {
            if (font) tm.font = font;
            // fontMaterial gives this text its own material instance, so the underlay below
            // affects only this tag; it is read after the font is set.
            var m = tm.fontMaterial;
            // Lava tags force an outline of at least 0.22.
            tm.outlineWidth = lava ? Mathf.Max(tt.Outline, 0.22f) : tt.Outline;     // lava is too bright to read without a border
            tm.outlineColor = Color.black;
            if (tt.Glow)
            {
                bool none = tt.Bg == TagBg.None;                                   // keyword state matters, not just the colour
                m.EnableKeyword("UNDERLAY_ON");
                m.SetColor(ShaderUtilities.ID_UnderlayColor, none ? new Color(0, 0, 0, 0.8f) : Border);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, none ? 0.5f : 0.9f);
                m.SetFloat(ShaderUtilities.ID_UnderlayDilate, none ? 0.1f : 0.4f);
                // With no plate the underlay becomes an offset dark drop shadow; with a plate it
                // becomes a centred border-coloured glow.
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, none ? 0.6f : 0f);
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, none ? -0.6f : 0f);
            }
            else m.DisableKeyword("UNDERLAY_ON");
        }
    }

    // the player's current gorilla texture — the lava tag samples this
    static Texture SkinTexture(PInfo p)
    {
        var m = p.Skin;
        if (m == null) return null;
        if (m.mainTexture != null) return m.mainTexture;
        // Falls back to a "_BaseMap" texture when the material has no main texture, and returns
        // null if neither exists.
        return m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
    }

    void Refresh(Tag t, PInfo p, float dist)
    {
        var tt = TT;
        var th = Themes.Current;
        float k = S.TagSize.Value * S.TextScale.Value;
        bool badges = Badges;
        int nameMode = NameMode;
        bool lava = S.TagLava.Value && p.Tagged;
        t.LavaOn = lava;
        string styleSig = $"{S.TagPreset.Value}|{FontName}|{S.Preset.Value}|{S.Palette.Value}|{lava}";
        // Clearing TextSig forces the layout below to rerun, because a new font changes measured
        // text sizes.
        if (t.StyleSig != styleSig) { t.StyleSig = styleSig; t.TextSig = ""; ApplyTextStyle(t, tt, lava); }   // fonts swap → re-style and re-measure

        // ---- info row: colored segments, separated by dividers ----
        parts.Clear();
        var infoCol = tt.InfoCol;
        var dim = Themes.H("#6B7280");
        bool safe = Safe;

        // contact / marked note — always in your own eyes, whatever they show publicly; the text is the badge
        int noteTag = p.IsSelf ? 0 : Notes.Label(p.Id);
        if (noteTag > 0) parts.Add(Part(Notes.Labels[noteTag].ToUpperInvariant(), Themes.H(Notes.LabelColors[noteTag]), true));

        if (S.TagPlatform.Value)
            parts.Add(Part(safe ? "[" + Icons.Letter(p.Platform) + "] " + p.Platform : p.Platform,
                Themes.PlatformColor(p.Platform), badges));

        // The CHEAT segment appears if the cheat menu flag is set or any cheat is recorded.
        if (S.TagMods.Value && (p.CheatMenu || p.Cheats.Count > 0))
            parts.Add(Part((safe ? "[!] " : "") + "CHEAT", Themes.H("#FF4D4D"), badges));
        if (S.TagMods.Value && p.Mods.Count > 0)
            parts.Add(Part($"{(safe ? "[M] " : "")}{p.Mods.Count} MOD{(p.Mods.Count == 1 ? "" : "S")}",
                Themes.ModsColor, badges));

        // An FPS of 0 or less is treated as unknown and hidden.
        if (S.TagFps.Value && p.Fps > 0)
            parts.Add(Part(p.Fps + " FPS", badges ? dim : infoCol, badges));

        if (S.TagDistance.Value && !p.IsSelf)
            parts.Add(Part(dist.ToString("0") + "m", badges ? dim : infoCol, badges));

        if (S.TagStatus.Value && p.Tagged)
            parts.Add(Part((safe ? "[T] " : "") + "TAGGED", Themes.TaggedColor, badges));

        // Badges are separated by two spaces; plain text gets a translucent white " | " divider.
        string info = string.Join(badges ? "  " : "<color=#FFFFFF66>  |  </color>", parts);

        // An empty name shows as "???".
        string name = p.Name.Length > 0 ? p.Name : "???";
        if (tt.Upper) name = name.ToUpperInvariant();

        bool showIcon = S.TagIcons.Value;
        // Every input that changes text, colour or layout is in this string, so an unchanged
        // signature skips all the work below.
        string textSig = $"{name}|{info}|{k}|{nameMode}|{badges}|{showIcon}|{p.Col}|{p.Platform}|{S.IconSize.Value}|{p.Speaking}|{S.TagSpeaking.Value}|{S.HideTags.Value}|{Icons.Version}|{noteTag}|{S.ReduceMotion.Value}";
        if (textSig == t.TextSig) return;
        t.TextSig = textSig;

        t.Name.text = name;
        t.Name.fontSize = 40f * k;
        t.Name.fontStyle = FontStyles.Bold;
        if (lava && tt.Bg == TagBg.None)
        {
            t.Name.color = Color.white;                                  // drifting lava: no gradient, no solid tint
            t.Name.enableVertexGradient = true;
            t.Name.colorGradient = new VertexGradient(Themes.H("#FFD34D"), Themes.H("#FF7A1A"), Themes.H("#FF5A0A"), Themes.H("#C2410C"));
        }
        else
        {
            // Modes 1 and 3 use the vertex gradient; mode 3's colours are written each frame by
            // Draw.
            t.Name.enableVertexGradient = nameMode == 1 || nameMode == 3;
            switch (nameMode)
            {
                case 0: t.Name.color = p.Col; break;                       // their color
                case 1: t.Name.color = Color.white;                         // fixed theme gradient
                        t.Name.colorGradient = new VertexGradient(th.AccA, th.AccB, th.AccA, th.AccB); break;
                case 3: t.Name.color = Color.white; break;                  // rainbow (animated)
                case 4: t.Name.color = Themes.PlatformColor(p.Platform); break;     // by platform
                // Over a lava plate the fixed colour is swapped for white to stay readable.
                case 5: t.Name.color = lava ? Color.white : FixedName; break;       // fixed color (readable over lava)
                default: t.Name.color = Color.white; break;                 // match menu
            }
        }

        t.Info.text = info;
        t.Info.fontSize = 22f * k;
        t.Info.color = Color.white;
        bool hasInfo = parts.Count > 0;
        // With no segments the info row is hidden and measures as zero, so the plate shrinks to
        // the name row.
        t.Info.gameObject.SetActive(hasInfo);

        // ---- sizing ----
        float dotSz = 16f * k, nameGap = 10f * k;
        float iconSz = showIcon ? 34f * k * S.IconSize.Value : 0f;
        float iconGap = showIcon ? 8f * k : 0f;                          // icon ⇄ dot gap
        // Sizes are measured from the text just assigned, so the layout matches the current font
        // and size.
        var nm = t.Name.GetPreferredValues(t.Name.text);
        var inf = hasInfo ? t.Info.GetPreferredValues(t.Info.text) : Vector2.zero;
        bool round = tt.Bg == TagBg.Bubble;
        float pX = (round ? 30f : 22f) * k, pY = (round ? 14f : 10f) * k;  // Bubble: wider + rounder
        float lead = iconSz + iconGap + dotSz + nameGap; // icon ... dot ... gap ... name
        // Example at k=1 with icon size 1 on a non-bubble plate: lead is 34+8+16+10=68; a 200x50
        // name and 150x28 info give w=max(268,150)+44=312 and h=max(50,34)+28+20=98.
        float w = Mathf.Max(nm.x + lead, inf.x) + pX * 2f;
        float h = Mathf.Max(nm.y, iconSz) + inf.y + pY * 2f;
        // Continuing the example: row1Y is 49-10-25=14 and left is -134, so the name row is
        // centred on the plate.
        float row1Y = h / 2f - pY - Mathf.Max(nm.y, iconSz) / 2f;
        float left = -(nm.x + lead) / 2f;

        // ---- icon ----
        t.Icon.gameObject.SetActive(showIcon);
        if (showIcon)
        {
            t.Icon.sprite = Icons.Get(p.Platform);
            t.Icon.color = Icons.Tint(p.Platform);
            t.Icon.preserveAspect = true;
            t.IconRt.sizeDelta = new Vector2(iconSz, iconSz);
            t.IconRt.anchoredPosition = new Vector2(left + iconSz / 2f, row1Y);
        }

        // ---- dot ----
        t.DotRt.sizeDelta = new Vector2(dotSz, dotSz);
        // In the example the icon centres at x=-117, the dot at -84 and the name at 34.
        t.DotRt.anchoredPosition = new Vector2(left + iconSz + iconGap + dotSz / 2f, row1Y);     // right before the name
        t.Dot.color = S.TagSpeaking.Value && p.Speaking ? new Color(0.35f, 1f, 0.55f) : p.Col;

        // ---- texts ----
        t.NameRt.sizeDelta = nm;
        t.NameRt.anchoredPosition = new Vector2(left + lead + nm.x / 2f, row1Y);
        t.InfoRt.sizeDelta = inf;
        // The info row sits under the taller of name and icon; in the example y=49-10-50-14=-25.
        t.InfoRt.anchoredPosition = new Vector2(0, h / 2f - pY - Mathf.Max(nm.y, iconSz) - inf.y / 2f);

        // ---- backing plate ----
        var bg = t.Bg;
        bool solidPlate = tt.Bg != TagBg.None && tt.Bg != TagBg.Underline;
        // A lava tag gets a plate even for preset backgrounds that normally have none.
        bg.enabled = solidPlate || lava;
        bg.rectTransform.anchoredPosition = Vector2.zero;
        bg.rectTransform.sizeDelta = new Vector2(w, h);
        bg.type = Image.Type.Sliced;
        // Card and Banner use the preset radius, at least 0.5, times k; Glass uses 18k; the rest
        // use half the height, making fully rounded ends.
        float cr = tt.Bg == TagBg.Card || tt.Bg == TagBg.Banner ? Mathf.Max(tt.Radius, 0.5f) * k
                 : tt.Bg == TagBg.Glass ? 18f * k
                 : h / 2f;                                       // Pill/Bubble: fully round
        // A non-negative preset radius overrides the full rounding for Pill and Bubble.
        if (tt.Radius >= 0f && (tt.Bg == TagBg.Pill || tt.Bg == TagBg.Bubble)) cr = tt.Radius * k;
        bg.sprite = Gfx.Sliced(32, solidPlate ? BgA : new Color(0, 0, 0, 0.6f), lava ? 2f : tt.BorderW, lava ? Themes.H("#FFB020") : Border);  // pixelated rounded corners
        // A higher pixels-per-unit multiplier draws sliced borders smaller: a radius of 16 gives
        // 2, and tiny radii clamp to 64.
        bg.pixelsPerUnitMultiplier = Mathf.Clamp(32f / Mathf.Max(cr, 0.5f), 0.2f, 64f);

        var fill = t.Fill;
        bool banner = tt.Bg == TagBg.Banner && !lava;
        fill.enabled = banner;
        // The banner fill is used only without lava, because the lava texture takes that place
        // inside the plate.
        if (banner) fill.sprite = Gfx.Box(256, 64, 0f, BgA, BgB, 0f, Color.clear, true);

        // Lava: the interior is that player's own gorilla texture
        t.Lava.enabled = lava;
        if (lava)
        {
            var tex = SkinTexture(p);
            t.Lava.texture = tex != null ? tex : GfxExtra.Lava;
            t.Lava.color = tex != null ? new Color(0.92f, 0.92f, 0.92f, 1f) : Color.white;  // texture up to ~8% dimmer — enough to keep the text readable
            var ur = t.Lava.uvRect;
            // The texture repeats horizontally with plate aspect: in the example 312/98*0.5 gives
            // about 1.59, never below 1.
            t.Lava.uvRect = new Rect(ur.x, ur.y, Mathf.Max(1f, w / h * 0.5f), 1f);
        }

        t.ShineImg.enabled = tt.Shine && (solidPlate || lava) && !S.ReduceMotion.Value;
        // The shine repeats once per 128 units of width, so in the example it spans about 2.44
        // tiles; the scroll offset is kept.
        if (t.ShineImg.enabled) t.ShineImg.uvRect = new Rect(t.ShineImg.uvRect.x, 0f, Mathf.Max(1f, w / 128f), 1f);

        // animated gradient border (neon) — hidden unless in use, honours reduced motion
        t.AnimFrame = tt.AnimBorder;
        t.Frame.enabled = tt.AnimBorder && solidPlate;
        if (t.Frame.enabled)
        {
            float o = 4f * k;
            // The frame is a plain white sprite so its colour comes from Image.color, animated in
            // Draw or fixed below.
            t.Frame.sprite = Gfx.Sliced(32, Color.white, 0f, Color.clear);
            t.Frame.rectTransform.anchoredPosition = Vector2.zero;
            t.Frame.rectTransform.sizeDelta = new Vector2(w + o * 2f, h + o * 2f);
            // The frame extends 4k beyond the plate on every side, so its corner radius grows by
            // the same amount to stay concentric.
            t.Frame.pixelsPerUnitMultiplier = Mathf.Clamp(32f / Mathf.Max(cr + o, 0.5f), 0.2f, 64f);
            if (S.ReduceMotion.Value) t.Frame.color = Themes.Current.AccB;  // fixed colour when motion is off
        }

        var line = t.Line;
        bool underline = tt.Bg == TagBg.Underline;
        line.enabled = underline;
        if (underline)
        {
            line.sprite = Gfx.Box(256, 6, 3f, BgA, BgB, 0f, Color.clear, true);
            // The underline is 5% wider than the name and sits 3k below its bottom edge, centred
            // under it.
            t.LineRt.sizeDelta = new Vector2(nm.x * 1.05f, 5f * k);
            t.LineRt.anchoredPosition = new Vector2(t.NameRt.anchoredPosition.x, row1Y - nm.y / 2f - 3f * k);
        }

        // safety: optionally move the tags to the UI layer so in-game camera captures skip them
        int tl = S.HideTags.Value ? UiKit.UiLayer : 0;
        // Layer 0 restores the default when S.HideTags is off; a negative layer value leaves the
        // tag's layer unchanged.
        if (tl >= 0 && t.Go.layer != tl) UiKit.SetLayer(t.Go, tl);
    }
}
