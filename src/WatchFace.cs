/*
 * Places a small world-space canvas at an offset from the chosen menu hand each frame while S.Mode
 * is 1, and hides it otherwise. Update rebuilds the canvas through Build whenever a signature
 * string of display settings changes. It then refreshes the text and dial hands at most twice a
 * second. Build creates either digital text fields or an analogue dial whose ticks and hands come
 * from Hand, and registers the face as a zone that toggles ElvomexMenu.HoloOpen.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Photon.Pun;
using TMPro;
using System.Linq.Expressions;

namespace TorriFen;

// A wrist watch beside the menu hand, visible whenever the hand is visible.
// Time + date + battery (+ mic), and an analogue dial option. Tapping it opens the
// same holographic console.
public class WatchFace : MonoBehaviour
{
    public static Vector3 Pos;
    /// <summary>
    /// True while ElvomexMenu.PointerPos is within 0.2 units of Pos.
    /// </summary>
    public static bool PointerNear;
    const int Size = 120;
    GameObject root;
    RectTransform rt;
    TextMeshProUGUI time, date, info;
    RectTransform hourHand, minuteHand;
    string sig;
    float textAt;
    readonly ZoneSet zs = new();

    void Update()
    {
        if (!G.Ready) return;
        // Clearing PointerNear here keeps it from staying true from a frame before watch mode was
        // switched off.
        if (S.Mode.Value != 1) { if (root) root.SetActive(false); PointerNear = false; return; }
        bool left = S.MenuHand.Value == 0;
        var hand = G.Hand(left);
        var cam = G.Cam;
        if (hand == null || cam == null) return;

        Pos = hand.position + hand.forward * S.WatchForward.Value + hand.up * S.WatchUp.Value;
        PointerNear = Vector3.Distance(ElvomexMenu.PointerPos, Pos) < 0.2f;

        // Joins every setting that shapes the built content, so any change, such as toggling
        // WatchAnalog, differs from sig and forces a rebuild.
        var sigNow = $"{S.Preset.Value}|{S.Palette.Value}|{S.MenuFont.Value}|{S.WatchAnalog.Value}|{S.HighContrast.Value}|{S.HoloTint.Value}|{S.HideUi.Value}|{S.TextScale.Value}";
        if (root == null || sigNow != sig) { sig = sigNow; Build(); }
        root.SetActive(true);

        var lookDir = Pos - cam.transform.position;
        // The rotation's forward axis points from the camera toward the watch, keeping the face
        // turned to the viewer.
        root.transform.SetPositionAndRotation(Pos,
            Quaternion.LookRotation(lookDir, Vector3.up));
        // With WatchSize 1, the 120-unit canvas becomes 120 × 0.00035 = 0.042 world units wide.
        root.transform.localScale = Vector3.one * 0.00035f * S.WatchSize.Value;

        // Unscaled time keeps refreshes running when the time scale changes. Build resets textAt
        // to 0, so the first frame after a rebuild refreshes at once.
        if (Time.unscaledTime > textAt)
        {
            textAt = Time.unscaledTime + 0.5f;
            var now = DateTime.Now;
            if (time) time.text = Watch.Time();
            if (date) date.text = Watch.Date().ToUpperInvariant();
            if (info)
            {
                string ms = Mic.State;
                // Red when MUTED, green when TALKING, lime for any other state.
                string mc = ms == "MUTED" ? "#F87171" : ms == "TALKING" ? "#4ADE80" : "#A3E635";
                info.text = $"<color={mc}>MIC</color>  {G.Battery(UnityEngine.XR.XRNode.Head)}";
            }
            // 30 degrees per hour plus the minute fraction. At 15:30, -(3 + 0.5) × 30 = -105
            // degrees, negative so the hand turns clockwise.
            if (hourHand) hourHand.localRotation = Quaternion.Euler(0, 0, -((now.Hour % 12) + now.Minute / 60f) * 30f);
            // 6 degrees per minute. At 20 minutes 30 seconds, -(20 + 0.5) × 6 = -123 degrees.
            if (minuteHand) minuteHand.localRotation = Quaternion.Euler(0, 0, -(now.Minute + now.Second / 60f) * 6f);
        }

        zs.Tick(root.transform, true, !left);
    }

    void Build()
    {
        // Without this, each rebuild would leave the previous canvas alive, since it survives
        // scene loads.
        if (root != null) Destroy(root);
        var th = Themes.Current;
        root = new GameObject("ElvomexWatch", typeof(RectTransform));
        DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 490;
        rt = (RectTransform)root.transform;
        rt.sizeDelta = new Vector2(Size, Size);
        // Drops the zones of the old canvas, so only the new face zone is registered.
        zs.Clear();

        // Lets Update's null checks skip fields the chosen layout never creates, such as time and
        // info on the analogue dial.
        time = date = info = null;
        hourHand = minuteHand = null;
        // Glow behind the watch.
        UiKit.Img(rt, "glow", -10, -10, Size + 20, Size + 20,
            Gfx.Glow(Size, Size, Size / 2f, 10, Themes.Fade(th.AccB, 0.5f)), Color.white);
        var face = UiKit.Img(rt, "face", 0, 0, Size, Size,
            Gfx.Box(Size, Size, Size / 2f, Themes.Fade(th.BgA, 1f), Themes.Fade(th.BgB, 1f), 4f, th.AccB, false), Color.white);
        zs.Zones.Add(new Zone { Rt = face.rectTransform, Img = null, Id = "watch",
            Act = () => { ElvomexMenu.HoloOpen = !ElvomexMenu.HoloOpen; } });

        if (S.WatchAnalog.Value)
        {
            for (int h = 0; h < 12; h++)
            {
                var tick = new GameObject("tick", typeof(RectTransform));
                tick.transform.SetParent(rt, false);
                var tr = (RectTransform)tick.transform;
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
                tr.pivot = new Vector2(0.5f, 0f);
                // Ticks at 12, 3, 6 and 9 are 4 by 12; the rest are 2 by 7.
                tr.sizeDelta = new Vector2(h % 3 == 0 ? 4 : 2, h % 3 == 0 ? 12 : 7);
                tr.localRotation = Quaternion.Euler(0, 0, -h * 30f);
                // Rotating the offset places each tick on a circle of radius 120 / 2 - 16 = 44
                // around the centre.
                tr.anchoredPosition = tr.localRotation * new Vector3(0, Size / 2f - 16f, 0);
                var im = tick.AddComponent<Image>();
                im.sprite = Gfx.Box(4, 12, 1f, Color.white, Color.white, 0, Color.clear, false);
                im.color = th.Text;
            }
            hourHand = Hand(rt, 5, 28, th.Text);
            minuteHand = Hand(rt, 3, Size / 2f - 18, th.AccB);
            UiKit.Img(rt, "pin", Size/2f - 5, Size/2f - 5, 10, 10, Gfx.Circle, th.AccB);
            date = UiKit.Txt(rt, "", 20, Size/2f + 14, Size - 40, 14, 9, th.Sub, TextAlignmentOptions.Center, FontStyles.Bold, false, false);
        }
        else
        {
            time = UiKit.Txt(rt, Watch.Time(), 8, 32, Size - 16, 34, 26, th.Text, TextAlignmentOptions.Center, FontStyles.Bold, false, false);
            date = UiKit.Txt(rt, "", 8, 20, Size - 16, 14, 10, th.Sub, TextAlignmentOptions.Center, FontStyles.Bold, false, false);
            info = UiKit.Txt(rt, "", 8, 72, Size - 16, 16, 10, th.Sub, TextAlignmentOptions.Center, FontStyles.Normal, true, false);
        }
        textAt = 0;
        UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0);
    }

    /// <summary>
    /// The bottom-centre pivot at the dial centre makes a rotation sweep the hand around the centre
    /// point.
    /// </summary>
    static RectTransform Hand(RectTransform parent, float w, float len, Color c)
    {
        var h = new GameObject("hand", typeof(RectTransform));
        h.transform.SetParent(parent, false);
        var tr = (RectTransform)h.transform;
        tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
        tr.pivot = new Vector2(0.5f, 0f);
        tr.sizeDelta = new Vector2(w, len);
        tr.anchoredPosition = Vector2.zero;
        var im = h.AddComponent<Image>();
        im.sprite = Gfx.Box(6, 40, 3f, Color.white, Color.white, 0, Color.clear, false);
        im.color = c;
        return tr;
    }
}
