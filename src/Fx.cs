/*
 * Draws two world-space canvas effects, each built lazily and repositioned every LateUpdate from
 * the camera and the settings in S. HoloBeam draws a beam from the arm emitter to the bottom edge
 * of the menu panel, turned to face the viewer around the beam axis. Its visibility and reveal
 * amount come only from the last Show call. Hud measures smoothed FPS in Update into a ring
 * buffer. In LateUpdate it rebuilds its objects whenever a style-related setting changes, keeps
 * itself in a corner of the view, and refreshes its text and graph four times a second.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TorriFen {
    /// <summary>A holographic beam from the arm emitter to the bottom of the menu panel,
    /// grown by the reveal amount and tinted with the theme's holo colour, with a
    /// pulsing emitter spot.</summary>
    public class HoloBeam : MonoBehaviour {
        /// <summary>
        /// Created on the first visible frame, then only hidden and shown, never destroyed.
        /// </summary>
        GameObject root;
        RectTransform beamRt;
        Image beam, emitter;
        bool show;
        float amount;   // 0..1 reveal animation
        bool hideUi;    // the HideUi value the layer was last set for

        /// <summary>
        /// Only stores the values. LateUpdate applies them every frame.
        /// </summary>
        public void Show(bool on, float anim) { show = on; amount = anim; }

        void LateUpdate() {
            Camera cam = G.Cam;
            if (!show || cam == null) { if (root) root.SetActive(false); return; }
            if (root == null) Create();
            // Reapplies the layer only when the HideUi setting has changed since the last time it
            // was set.
            if (hideUi != S.HideUi.Value) { hideUi = S.HideUi.Value; UiKit.SetLayer(root, hideUi ? UiKit.UiLayer : 0); }
            root.SetActive(true);

            Vector3 from = ElvomexMenu.EmitterPos;
            // The panel's bottom-centre: the anchor point moved down along the panel's own up axis
            // by half its height.
            Vector3 bottom = ElvomexMenu.AnchorPos -
                ElvomexMenu.AnchorRot * Vector3.up * ElvomexMenu.HalfHeightWorld;
            Vector3 axis = bottom - from;
            float len = axis.magnitude;
            // Hides the beam when the emitter and the panel bottom coincide, which also avoids a
            // LookRotation with a zero-length up axis.
            if (len < 0.001f) { root.SetActive(false); return; }

            // Removes the beam-axis part of the direction from camera to emitter, so the flat beam
            // turns toward the viewer while its up stays along the beam.
            Vector3 face = Vector3.ProjectOnPlane(from - cam.transform.position, axis).normalized;
            // Fallback for when the camera lies on the beam's line and the projection is near
            // zero.
            if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
            root.transform.SetPositionAndRotation(from, Quaternion.LookRotation(face, axis / len));
            root.transform.localScale = Vector3.one * (0.001f);   // 1 px = 1 mm

            // The beam is 90% of the menu width, times the Scale setting.
            float w = ElvomexMenu.W * S.Scale.Value * 0.9f;
            // Height in canvas pixels is length in millimetres times the reveal amount. For
            // example, 0.3 m at amount 0.5 gives 150 px, a 15 cm beam growing from the emitter.
            beamRt.sizeDelta = new Vector2(w, len * 1000f * amount);
            Color holo = Themes.HoloColor;
            // Flicker varies brightness between 0.85 and 1 using Perlin noise. It is fixed at 1
            // when flicker is off or reduce motion is on.
            float flick = (S.HoloFlicker.Value && !S.ReduceMotion.Value)
                ? 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 7f, 1.7f) : 1f;
            beam.color = Themes.Fade(holo, 0.55f * amount * flick);
            emitter.color = Themes.Fade(Color.Lerp(holo, Color.white, 0.5f), amount);
            // The emitter spot pulses between 20 and 32 mm, about once a second.
            float pulse = 26f + 6f * Mathf.Sin(Time.time * 6f);
            emitter.rectTransform.sizeDelta = new Vector2(pulse, pulse);
        }

        void Create() {
            root = new GameObject("ElvomexHoloBeam", typeof(RectTransform));
            DontDestroyOnLoad(root);
            Canvas c = root.AddComponent<Canvas>();
            // Sorting order 480 draws the beam above the HUD canvas, which uses 450.
            c.renderMode = RenderMode.WorldSpace; c.sortingOrder = 480;
            ((RectTransform)root.transform).sizeDelta = new Vector2(10f, 10f);

            GameObject beamGo = new GameObject("beam", typeof(RectTransform));
            beamGo.transform.SetParent(root.transform, false);
            beamRt = (RectTransform)beamGo.transform;
            beamRt.anchorMin = beamRt.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot at the bottom-centre, the height set in LateUpdate extends from the
            // emitter along root's up, which LookRotation aims at the panel.
            beamRt.pivot = new Vector2(0.5f, 0f);
            beamRt.anchoredPosition = Vector2.zero;
            beam = beamGo.AddComponent<Image>();
            beam.sprite = GfxExtra.BeamFade;
            beam.raycastTarget = false;

            GameObject sp = new GameObject("emitter", typeof(RectTransform));
            sp.transform.SetParent(root.transform, false);
            RectTransform spRt = (RectTransform)sp.transform;
            spRt.anchorMin = spRt.anchorMax = new Vector2(0.5f, 0.5f);
            spRt.anchoredPosition = Vector2.zero;
            emitter = sp.AddComponent<Image>();
            emitter.sprite = Gfx.Glow(16, 16, 8f, 12, Color.white);
            emitter.raycastTarget = false;

            UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0);
        }
    }

    /// <summary>World-space HUD in front of the camera: FPS, ping, clock, mic, room, battery,
    /// music and timers, drawn in one of six styles painted by the current theme, with an
    /// optional frame-rate graph.</summary>
    public class Hud : MonoBehaviour {
        public static readonly string[] Styles = { "Pill bar", "Minimal", "Card", "Neon", "Glass", "Stacked" };
        public static readonly string[] Positions = { "Top left", "Top right", "Bottom left", "Bottom right" };

        /// <summary>
        /// An exponential average giving each new frame a 5% weight. The first frame seeds it
        /// directly.
        /// </summary>
        public static float Fps; // smoothed
        public static float FrameMs { get { return Fps > 0 ? 1000f / Fps : 0f; } }

        // recent FPS samples for the graph
        static float[] history = new float[48];
        /// <summary>
        /// The next slot to overwrite, which also makes it the oldest sample.
        /// </summary>
        static int histIdx;
        float histAt;

        void Update() {
            float dt = Time.unscaledDeltaTime;
            // For example, at an average of 60 FPS, a 20 ms frame (50 FPS) moves it to 59.5.
            if (dt > 0f) Fps = Fps <= 0f ? 1f / dt : Mathf.Lerp(Fps, 1f / dt, 0.05f);
            if (Time.unscaledTime > histAt) {
                histAt = Time.unscaledTime + 0.25f;
                history[histIdx] = Fps;
                histIdx = (histIdx + 1) % history.Length;
            }
        }

        GameObject go;
        Image bg;
        TextMeshProUGUI txt;
        RectTransform graph;
        System.Collections.Generic.List<Image> bars = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// The settings that Make depends on, joined into one string. Any change triggers a
        /// rebuild.
        /// </summary>
        string sig;
        float nextText;

        void LateUpdate() {
            Camera cam = G.Cam;
            // Hidden when the HUD setting is off, there is no camera, the game isn't ready, or
            // Trainer.Focus is set.
            bool visible = S.HudOn.Value && cam != null && G.Ready && !Trainer.Focus;
            if (!visible) { if (go) go.SetActive(false); return; }
            Theme th = Themes.Current;
            string sigNow = S.HudStyle.Value + "|" + S.HudGraph.Value + "|" + S.Preset.Value + "|" +
                S.Palette.Value + "|" + S.MenuFont.Value + "|" + S.HideUi.Value;
            if (go == null || sigNow != sig) { sig = sigNow; Make(); }
            go.SetActive(true);
            Transform t = cam.transform;
            // anchored to a corner by the setting
            int pos = Mathf.Clamp(S.HudPos.Value, 0, 3);
            // Even positions sit on the left and odd on the right, 0 and 1 at the top, 2 and 3 at
            // the bottom. For example, position 3 sits 0.7 m ahead, 0.13 m right and 0.17 m down.
            float side = (pos % 2 == 0) ? -0.13f : 0.13f;
            float vert = (pos < 2) ? 0.20f : -0.17f;
            go.transform.SetPositionAndRotation(
                t.position + t.forward * 0.7f + t.up * vert + t.right * side, t.rotation);

            // Position follows the camera every frame, but text and graph update only every 0.25
            // s.
            if (Time.unscaledTime < nextText) return;
            nextText = Time.unscaledTime + 0.25f;
            int style = S.HudStyle.Value;
            // The Stacked style puts each part and each meta entry on its own line.
            bool stack = style == 5;
            string sep = stack ? "\n" : "   ";
            var parts = new System.Collections.Generic.List<string> {
                "<color=#" + C(th.AccB) + "><b>ELVOMEX</b></color>"
            };
            if (S.HudFps.Value) parts.Add(Mathf.RoundToInt(Fps) + " FPS <color=#FFFFFF88>" + FrameMs.ToString("0.0") + "ms</color>");
            if (S.HudPing.Value && G.InRoom) parts.Add(G.Ping + " ms");
            if (S.HudClock.Value) parts.Add(Watch.Time());
            if (S.HudMic.Value) {
                string m = Mic.State;
                // Each known mic state gets its own colour, with a fallback colour for any other
                // state.
                string col = m == "MUTED" ? "F87171" : m == "TALKING" ? "4ADE80" : m == "PTT" ? "FACC15" : "A3E635";
                parts.Add("<color=#" + col + ">MIC " + m + "</color>");
            }

            var meta = new System.Collections.Generic.List<string>();
            if (S.HudRoom.Value) meta.Add(G.InRoom ? G.RoomCode + "  " + G.PlayerCount + "/" + G.MaxPlayers + "  " + G.Region + "  " + G.Queue : "Not in a room");
            if (S.HudBattery.Value) meta.Add(G.BatteryLine);
            if (Music.Playing) meta.Add("Music: " + Music.Current);
            if (Tracker.TimerEnd > 0f) meta.Add("Timer " + Tracker.TimerLeft);
            if (Tracker.SwRunning) meta.Add("SW " + Tracker.Fmt(Tracker.Stopwatch));

            string line = string.Join(sep, parts);
            // Meta entries go on a second line at 80% size. In the stacked style they continue one
            // per line at full size.
            if (meta.Count > 0)
                line += (stack ? "\n" : "\n<size=80%>") + "<color=#FFFFFFBB>" +
                        string.Join(stack ? "\n" : "   ", meta) + "</color>" + (stack ? "" : "</size>");
            txt.text = line;
            txt.fontSize = (stack ? 20 : 24) * S.TextScale.Value;
            txt.alignment = stack
                ? (pos % 2 == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right)
                : TextAlignmentOptions.Center;
            Vector2 pref = txt.GetPreferredValues(txt.text);
            float gh = S.HudGraph.Value ? 40f : 0f;
            // Width is at least 220 when the 192-wide graph is shown, plus 40 padding. Height adds
            // 16 padding and 40 for the graph.
            Vector2 size = new Vector2(Mathf.Max(pref.x, S.HudGraph.Value ? 220 : 0f) + 40f,
                pref.y + 16f + gh);
            txt.rectTransform.sizeDelta = pref;
            // Shifts the text up by half the graph height, leaving room for the graph below it.
            txt.rectTransform.anchoredPosition = new Vector2(0f, gh / 2f);
            ((RectTransform)bg.transform).sizeDelta = size;
            // Scales the sliced sprite's border so corners draw at 6 units for Neon or 18 for the
            // others, capped at half the height. For example, a 60-tall box gives 32 / 18, about
            // 1.78.
            bg.pixelsPerUnitMultiplier = 32f / Mathf.Min(style == 3 ? 6f : 18f, size.y / 2f);
            if (graph) {
                graph.anchoredPosition = new Vector2(0f, -size.y / 2f + gh / 2f + 6f);
                float hi = 0f;
                foreach (float h in history) hi = Mathf.Max(hi, h);
                // Bars scale to the highest sample but never below 60, so a steady low frame rate
                // doesn't fill the graph.
                hi = Mathf.Max(hi, 60f);
                for (int i = 0; i < bars.Count; i++) {
                    // Reading from histIdx onward goes from the oldest sample to the newest, left
                    // to right.
                    float v = history[(histIdx + i) % history.Length];
                    RectTransform brt = (RectTransform)bars[i].transform;
                    // Bars are up to 30 px tall and at least 1. They are coloured one way below 60
                    // FPS, another below 85, and with the theme accent above that.
                    brt.sizeDelta = new Vector2(3f, Mathf.Max(1f, v / hi * 30f));
                    bars[i].color = v < 60f ? new Color(0.97f, 0.44f, 0.44f)
                        : v < 85f ? new Color(0.98f, 0.8f, 0.3f) : Themes.Fade(th.AccB, 1f);
                }
            }
        }

        /// <summary>
        /// Hex RGB with no leading "#", as the rich-text tags above expect.
        /// </summary>
        static string C(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

        /// <summary>
        /// Rebuilds the whole HUD from scratch, destroying the previous object and bar list, so
        /// style changes take effect without patching.
        /// </summary>
        void Make() {
            if (go) Destroy(go);
            bars.Clear();
            Theme th = Themes.Current;
            go = new GameObject("ElvomexHud", typeof(RectTransform));
            DontDestroyOnLoad(go);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace; c.sortingOrder = 450;
            go.transform.localScale = Vector3.one * 0.0007f;

            GameObject bgo = new GameObject("bg", typeof(RectTransform));
            bgo.transform.SetParent(go.transform, false);
            bg = bgo.AddComponent<Image>();
            bg.type = Image.Type.Sliced; bg.raycastTarget = false;
            Color fill = Themes.Fade(th.BgA, 0.78f / Mathf.Max(0.01f, th.BgA.a));
            // Minimal (1) has no background and outlined text instead. Styles 0 and 5 use the
            // default sprite.
            switch (S.HudStyle.Value) {
                case 1: bg.enabled = false; break;
                case 2: bg.sprite = Gfx.Sliced(32, fill, 2f, Themes.Fade(th.Border, 1.5f)); break;
                case 3: bg.sprite = Gfx.Sliced(32, new Color(0f, 0f, 0f, 0.75f), 3f, th.AccB); break;
                case 4: bg.sprite = Gfx.Sliced(32, new Color(1f, 1f, 1f, 0.14f), 2f, new Color(1f, 1f, 1f, 0.5f)); break;
                default: bg.sprite = Gfx.Sliced(32, fill, 2f, Themes.Fade(th.AccB, 0.6f)); break;
            }
            GameObject to = new GameObject("txt", typeof(RectTransform));
            to.transform.SetParent(go.transform, false);
            txt = to.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset hf = FontLib.Get(th.Font);
            if (hf) txt.font = hf;
            txt.color = Color.white; txt.textWrappingMode = TextWrappingModes.NoWrap; txt.richText = true;
            txt.raycastTarget = false;
            if (S.HudStyle.Value == 1) { txt.outlineWidth = 0.22f; txt.outlineColor = Color.black; }

            graph = null;
            if (S.HudGraph.Value) {
                GameObject graphGo = new GameObject("graph", typeof(RectTransform));
                graphGo.transform.SetParent(go.transform, false);
                graph = (RectTransform)graphGo.transform;
                // 4 px per sample: 192 wide for 48 bars.
                graph.sizeDelta = new Vector2(history.Length * 4, 32);
                for (int i = 0; i < history.Length; i++) {
                    GameObject b = new GameObject("bar", typeof(RectTransform));
                    b.transform.SetParent(graph, false);
                    RectTransform brt = (RectTransform)b.transform;
                    brt.anchorMin = brt.anchorMax = new Vector2(0, 0);
                    brt.pivot = new Vector2(0.5f, 0);
                    // Bars are anchored bottom-left with a bottom pivot and centred in 4 px slots,
                    // so changing their height grows them upward.
                    brt.anchoredPosition = new Vector2(i * 4 + 2, 0);
                    Image bi = b.AddComponent<Image>();
                    bi.sprite = Gfx.Box(4, 8, 1.5f, Color.white, Color.white, 0f, Color.clear, false);
                    bi.raycastTarget = false;
                    bars.Add(bi);
                }
            }
            UiKit.SetLayer(go, S.HideUi.Value ? UiKit.UiLayer : 0);
        }
    }
}
