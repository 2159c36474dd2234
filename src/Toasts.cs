using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TorriFen;

/// <summary>
/// World-space toast cards on a canvas of their own, held in front of and just
/// below the player's view. Queued by Toasts.Show from anywhere.
/// </summary>
public class Toasts : MonoBehaviour
{
    static Toasts I;
    /// <summary>
    /// Static so Show works before any instance wakes; each entry holds title, body, icon, colour
    /// and a sound flag in that order.
    /// </summary>
    static readonly Queue<string[]> pending = new();
    readonly List<Toast> live = new();
    GameObject root;
    RectTransform rt;
    const int TW = 320;
    const int TH = 58;

    class Toast
    {
        public RectTransform Rt;
        public CanvasGroup Group;
        public float Born, Life, Y;
    }

    void Awake() => I = this;

    /// <summary>
    /// The colour is stored as an empty string when null, so Spawn can test its length.
    /// </summary>
    public static void Show(string title, string body, string icon = "alerts", string colorHex = null, bool sound = true)
        => pending.Enqueue(new[] { title, body, icon, colorHex ?? "", sound ? "1" : "0" });

    void LateUpdate()
    {
        // Nothing is drawn until the game is ready and has a camera; queued toasts wait until
        // then.
        var cam = G.Cam; if (cam == null || !G.Ready) return;
        if (root == null)
        {
            root = new GameObject("ElvomexToasts", typeof(RectTransform));
            DontDestroyOnLoad(root);
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace; c.sortingOrder = 700;
            rt = (RectTransform)root.transform;
            rt.sizeDelta = new Vector2(320, 400);
        }
        // card follows the head: a little in front of and below the view
        var t = cam.transform;
        Vector3 f = t.forward;
        root.transform.SetPositionAndRotation(
            t.position + f * 0.75f - t.up * 0.22f,
            Quaternion.LookRotation(f, t.up));
        // 0.0007 world units per canvas pixel: a 320-wide card is about 0.22 m across.
        root.transform.localScale = Vector3.one * 0.0007f;

        while (pending.Count > 0 && live.Count < 4) Spawn(pending.Dequeue());

        float now = Time.unscaledTime;
        // Frame-rate independent easing: at 60 fps about 18% of the gap closes each frame.
        float sp = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
        // Walks backwards so RemoveAt doesn't skip an entry.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var toast = live[i];
            float age = now - toast.Born;
            if (age > toast.Life || toast.Rt == null)
            {
                if (toast.Rt) Destroy(toast.Rt.gameObject);
                live.RemoveAt(i); continue;
            }
            // The newest card, last in the list, sits at 0; each older card is placed 66 lower.
            float target = -(live.Count - 1 - i) * 66; // packed hard against the anchor
            toast.Y = S.Anim ? Mathf.Lerp(toast.Y, target, sp) : target;
            // animate position/alpha only - never scale
            float inA = Mathf.Clamp01(age / 0.25f);
            // The card fades in over 0.25 s and out over the last 0.3 s of its life; alpha takes
            // the smaller of the two.
            float outA = Mathf.Clamp01((toast.Life - age) / 0.3f);
            float slide = S.Anim ? (1f - inA) * 60f : 0f;
            toast.Rt.anchoredPosition = new Vector2(slide, toast.Y);
            toast.Group.alpha = Mathf.Min(inA, outA);
        }
        UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0); // on the menu layer when the UI is hidden
    }

    void Spawn(string[] d)
    {
        var th = Themes.Current;
        Color bar = th.AccB;
        // If the hex fails to parse, TryParseHtmlString overwrites bar, so the theme accent is not
        // kept.
        if (d[3].Length > 0) ColorUtility.TryParseHtmlString(d[3], out bar);
        var go = new GameObject("toast", typeof(RectTransform));
        go.transform.SetParent(rt, false);
        var c = (RectTransform)go.transform;
        c.anchorMin = c.anchorMax = new Vector2(0.5f, 0f); c.pivot = new Vector2(0.5f, 0f); // bottom centre: every frame sits on the same spot; the stack grows up from it
        c.sizeDelta = new Vector2(TW, TH);
        var grp = go.AddComponent<CanvasGroup>();

        UiKit.Img(c, "shadow", -10, -6, 340, 78, Gfx.Shadow(TW, TH, 16, 10), new Color(1, 1, 1, .7f));
        // Backgrounds under 0.6 alpha are boosted so the card stays readable in world space.
        var topC = th.BgA.a < .6f ? Themes.Fade(th.BgA, 2.2f) : th.BgA;
        var botC = th.BgB.a < .6f ? Themes.Fade(th.BgB, 2.2f) : th.BgB;
        UiKit.Img(c, "bg", 0, 0, TW, TH, Gfx.Box(TW, TH, 16, topC, botC, 1.5f, Themes.Fade(bar, .7f), true), Color.white);
        UiKit.Img(c, "bar", 0, 10, 4, 38, Gfx.Box(4, 38, 2, bar, bar, 0, Color.clear, false), Color.white);
        UiKit.Img(c, "iconBg", 14, 11, 36, 36, Gfx.Box(36, 36, 11, Themes.Fade(bar, .25f), Themes.Fade(bar, .25f), 0, Color.clear, false), Color.white);
        UiKit.Img(c, "icon", 22, 19, 20, 20, IconSet.Get(d[2]) ?? IconSet.Get("alerts"), bar);
        UiKit.Txt(c, d[0], 60, 9, 248, 20, 14, th.Text, TextAlignmentOptions.Left, FontStyles.Bold);
        if (d[1].Length > 0) UiKit.Txt(c, d[1], 60, 29, 248, 18, 11, th.Sub, TextAlignmentOptions.Left, FontStyles.Normal);

        // the stack packs flush at the anchor - each toast just shifts up by its own height
        live.Add(new Toast { Rt = c, Group = grp, Born = Time.unscaledTime, Life = 4f,
            Y = -20 }); // start just under its resting slot, then slide up

        // Only this exact red hex plays the error sound.
        if (d[4] == "1" && S.AlertSound.Value) Sounds.Play(d[3] == "#F87171" ? "error" : "alert", .5f, true);
    }
}
