/*
 * Aims a laser from the menu hand at other players and, on a fresh trigger press, opens a detailed
 * panel for the one hit. While its setting is on and the grip is held, InfoGun picks the player
 * whose head lies at the narrowest angle to the hand ray, draws the beam and a pulsing marker
 * there, and keeps a floating name card over that head. The press hands the player's actor number
 * to InfoPanel.Show, which only sets static state. InfoPanel's own Update reads that state,
 * animates open and rebuilds its canvas when marked dirty or every half second, beside the menu
 * anchor.
 */
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen;

/// <summary>Laser from the menu hand. Point at a player to see a floating info card.</summary>
public class InfoGun : MonoBehaviour
{
    private LineRenderer line;
    private GameObject marker;
    /// <summary>
    /// Trigger state from the previous active frame, so a held trigger opens the panel once instead
    /// of every frame.
    /// </summary>
    private bool prevTrigger;
    private PInfo target;

    private GameObject card;
    private TextMeshProUGUI cardTxt;

    private void Update()
    {
        if (!G.Ready) return;
        // MenuHand value 1 selects the left hand; any other value uses the right.
        var left = S.MenuHand.Value == 1;
        var active = S.InfoGun.Value && G.Grip(left);
        if (!active)
        {
            Hide();
            Hover(null);
            // Clearing this means a trigger already held when the grip is pressed again counts as
            // a new press.
            prevTrigger = false;
            return;
        }

        // Builds the beam and marker on the first active frame only; later calls return at once.
        Ensure();
        var hand = G.Hand(left);
        var start = hand.position;
        var dir = hand.forward;

        target = null;
        // best holds the lowest perp/along seen, the tangent of the angle off the ray, so the
        // narrowest angle wins rather than the nearest player.
        var best = float.MaxValue;
        foreach (var p in Players.All)
        {
            var toP = p.HeadPos - start;
            var along = Vector3.Dot(toP, dir);
            // Skips heads behind the hand, closer than 0.2 along the ray, or farther than 80.
            if (along < 0.2f || along > 80f) continue;
            // Distance from the head to the ray line itself.
            var perp = (toP - dir * along).magnitude;
            // Generous, distance-scaled cone so a far target is still reachable.
            if (perp > 0.3f + along * 0.035f) continue;
            if (perp / along < best) { best = perp / along; target = p; }
        }

        Vector3 end;
        // With no player, the beam stops at the first non-trigger surface within 60 units, cast
        // from 0.3 ahead of the hand, or else ends 30 units out.
        if (target != null) end = target.HeadPos;
        else if (Physics.Raycast(start + dir * 0.3f, dir, out var hit, 60f, -1, QueryTriggerInteraction.Ignore)) end = hit.point;
        else end = start + dir * 30f;

        var t = Themes.Current;
        line.gameObject.SetActive(true);
        line.SetPosition(0, start + dir * 0.05f);
        line.SetPosition(1, end);
        line.startColor = t.AccA;
        // The far end switches to the second accent on a target and to a faded first accent
        // otherwise.
        line.endColor = target != null ? t.AccB : Themes.Fade(t.AccA, 0.3f);

        marker.SetActive(target != null);
        if (target != null)
        {
            marker.transform.position = end;
            // Pulses the size between 0.045 and 0.075.
            marker.transform.localScale = Vector3.one * (0.06f + 0.015f * Mathf.Sin(Time.time * 10f));
            marker.GetComponent<Renderer>().material.color = t.AccB;
        }

        Hover(target);

        var trig = G.Trigger(left) > 0.6f;
        // Fires only on the frame the trigger crosses 0.6 while a player is targeted.
        if (trig && !prevTrigger && target != null)
        {
            InfoPanel.Show(target.Actor);
            G.Buzz(left, 0.3f, 0.06f);
        }
        prevTrigger = trig;
    }

    /// <summary>A small name card that floats a few inches above the targeted player's head.</summary>
    private void Hover(PInfo t)
    {
        // The card is hidden when the setting is off or nothing is targeted; it is built once and
        // then repositioned every call.
        var want = S.HoverCard.Value && t != null;
        if (!want)
        {
            if (card) card.SetActive(false);
            return;
        }

        if (card == null)
        {
            card = new GameObject("ElvomexHoverCard", typeof(RectTransform));
            DontDestroyOnLoad(card);
            var c = card.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.sortingOrder = 470;
            card.GetComponent<RectTransform>().sizeDelta = new Vector2(260, 70);
            var bg = new GameObject("bg", typeof(RectTransform));
            bg.transform.SetParent(card.transform, false);
            bg.GetComponent<RectTransform>().sizeDelta = new Vector2(260, 70);
            var bgImg = bg.AddComponent<Image>();
            bgImg.raycastTarget = false;
            bgImg.sprite = Gfx.Box(260, 70, 18f, new Color(0.05f, 0.03f, 0.09f, 0.88f), new Color(0.02f, 0.01f, 0.04f, 0.88f), 2f, Themes.Current.AccB);
            var txtGo = new GameObject("txt", typeof(RectTransform));
            txtGo.transform.SetParent(card.transform, false);
            txtGo.GetComponent<RectTransform>().sizeDelta = new Vector2(244, 64);
            cardTxt = txtGo.AddComponent<TextMeshProUGUI>();
            var font = FontLib.Get(Themes.Current.Font);
            if (font) cardTxt.font = font;
            cardTxt.fontSize = 18f;
            cardTxt.alignment = TextAlignmentOptions.Center;
            cardTxt.richText = true;
            cardTxt.raycastTarget = false;
            cardTxt.textWrappingMode = TextWrappingModes.NoWrap;
            // The layer is chosen only when the card is first built.
            UiKit.SetLayer(card, S.HideUi.Value ? UiKit.UiLayer : 0);
        }

        card.SetActive(true);
        var camT = G.Cam.transform;
        var pos = t.HeadPos + Vector3.up * (S.TagHeight.Value + 0.25f);
        // Forward points from the camera to the card, the orientation a world-space canvas needs
        // for its face to read toward the viewer.
        card.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(pos - camT.position, Vector3.up));
        // Scale rises from 0.001 at 3 m or closer to 0.002 at 25 m or farther; at 14 m InverseLerp
        // gives 0.5 and the scale is 0.0015.
        card.transform.localScale = Vector3.one * 0.001f * Mathf.Lerp(1f, 2f, Mathf.InverseLerp(3f, 25f, t.Dist));

        var label = Notes.LabelName(t.Id);
        // The label segment appears only when the label is non-empty.
        cardTxt.text = $"<b>{t.Name}</b>  <color=#{ColorUtility.ToHtmlStringRGB(Themes.PlatformColor(t.Platform))}>{t.Platform}</color>\n" +
                       $"<size=80%>{(t.Mods.Count > 0 ? t.Mods.Count + " mods" : "no mods")}  |  {t.ColorCode}{(label.Length > 0 ? "  |  " + label : "")}  |  pull trigger for more</size>";
    }

    private void Ensure()
    {
        if (line != null) return;
        var go = new GameObject("ElvomexInfoGun");
        DontDestroyOnLoad(go);
        line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.startWidth = 0.007f;
        line.endWidth = 0.004f;
        var sh = Shader.Find("Sprites/Default");
        line.material = sh != null ? new Material(sh) : Gfx.Unlit(Color.white);
        line.useWorldSpace = true;
        marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        marker.name = "ElvomexInfoGunMarker";
        Destroy(marker.GetComponent<Collider>());
        marker.GetComponent<Renderer>().material = Gfx.Unlit(Color.white);
        DontDestroyOnLoad(marker);
    }

    private void Hide()
    {
        if (line) line.gameObject.SetActive(false);
        if (marker) marker.SetActive(false);
    }
}

/// <summary>Full player info card with actions: copy ID, mute, report.</summary>
public class InfoPanel : MonoBehaviour
{
    /// <summary>
    /// Actor number of the shown player; -1 means closed. Being static lets InfoGun open it without
    /// a reference.
    /// </summary>
    private static int actor = -1;
    /// <summary>
    /// Set by Show and by zone input to force a rebuild on the next visible frame.
    /// </summary>
    private static bool dirty;
    private const int PW = 300, PH = 472;

    private GameObject root;
    private RectTransform panel;
    private float anim;
    private float refreshAt;

    private readonly ZoneSet zs = new ZoneSet();

    public static bool IsOpen => actor != -1;

    public static void Show(int a) { actor = a; dirty = true; }
    public static void Close() { actor = -1; }

    private void Update()
    {
        if (!G.Ready) return;

        // With animation off, a speed of 1000 finishes the open or close within about one frame.
        var animSpeed = S.Anim ? 5f : 1000f;
        anim = Mathf.MoveTowards(anim, IsOpen ? 1f : 0f, Time.unscaledDeltaTime * animSpeed);
        var vis = anim > 0.001f;
        // Rebuilds when first needed, when dirty, or when the half-second refresh lapses, so live
        // rows such as distance and status stay current.
        if (vis && (root == null || dirty || Time.unscaledTime > refreshAt)) Build();
        // The root stays shown through the closing animation until anim reaches zero.
        if (root) root.SetActive(vis);
        if (!vis) return;

        var scale = 0.001f * S.Scale.Value;
        var sign = S.MenuHand.Value == 0 ? 1f : -1f;
        // Shifts the panel 344 canvas units to the right for MenuHand 0 and to the left otherwise;
        // at Scale 1 that is 0.344 in world units.
        var offset = 344f * scale * sign;
        var pos = ElvomexMenu.AnchorPos + ElvomexMenu.AnchorRot * (Vector3.right * offset);
        root.transform.SetPositionAndRotation(pos, ElvomexMenu.AnchorRot);
        // Ease-out cubic: at anim 0.5 the factor is 1 - 0.125 = 0.875; the 0.02 floor keeps the
        // scale above zero.
        var k = S.Anim ? Mathf.Max(0.02f, 1f - Mathf.Pow(1f - anim, 3f)) : 1f;
        root.transform.localScale = Vector3.one * scale * k;
        // zs.Tick gets true for its second argument only once the panel is nearly fully open; a
        // true return marks the panel for rebuild.
        if (zs.Tick(root.transform, anim > 0.95f, S.MenuHand.Value == 1)) dirty = true;
    }

    private void Build()
    {
        // Clears dirty and schedules the next timed refresh half a second out.
        dirty = false;
        refreshAt = Time.unscaledTime + 0.5f;
        var th = Themes.Current;

        if (root == null)
        {
            root = new GameObject("ElvomexInfoPanel", typeof(RectTransform));
            DontDestroyOnLoad(root);
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.sortingOrder = 501;
            panel = (RectTransform)root.transform;
            panel.sizeDelta = new Vector2(PW, PH);
        }
        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            var ch = panel.GetChild(i).gameObject;
            // Destroy takes effect only after the current frame, so deactivating first stops the
            // old children drawing under the new ones.
            ch.SetActive(false);
            Destroy(ch);
        }
        // Old button zones are dropped here because their buttons were just destroyed.
        zs.Clear();

        UiKit.Background(panel, PW, PH);
        UiKit.Title(panel, "Player Info");
        zs.Button(panel, "close", PW - 52, 10, 42, 30, "X", false, () => Close(), size: 14f);

        var p = Players.ByActor(actor);
        // The player may have left between Show and this build, so a message replaces the rows.
        if (p == null)
        {
            UiKit.Txt(panel, "Player left the room", 18, 60, 264, 30, 14f, th.Sub);
            UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0);
            return;
        }

        UiKit.Img(panel, "swatch", 18, 48, 30, 30, Gfx.Box(30, 30, 8f, p.Col, p.Col, 2f, new Color(1, 1, 1, 0.5f)));
        UiKit.Txt(panel, p.Name + (p.Master ? "  (host)" : ""), 58, 46, 224, 22, 17f, th.Text, TextAlignmentOptions.Left, FontStyles.Bold);

        // Platform chip + tinted logo
        var pc = Themes.PlatformColor(p.Platform);
        UiKit.Img(panel, "plat", 58, 68, 92, 16, Gfx.Box(92, 16, 8f, Themes.Fade(pc, 0.35f), Themes.Fade(pc, 0.35f), 1f, pc));
        UiKit.Txt(panel, p.Platform, 58, 68, 92, 16, 10f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        var logo = UiKit.Img(panel, "icon", 156, 64, 24, 24, Icons.Get(p.Platform), Icons.Tint(p.Platform));
        logo.preserveAspect = true;

        float y = 94;
        // Each row is 26 tall and advances y by 30, leaving a 4-unit gap, starting at 94.
        void Row(string label, string value)
        {
            var row = UiKit.Img(panel, "row", 14, y, PW - 28, 26, UiKit.CardSprite(PW - 28, 26));
            UiKit.Txt(row.transform, label, 10, 0, 110, 26, 11f, th.Sub, TextAlignmentOptions.Left);
            UiKit.Txt(row.transform, value, 110, 0, PW - 148, 26, 12f, th.Text, TextAlignmentOptions.Right, FontStyles.Bold);
            y += 30;
        }
        Row("Started playing", G.AccountCreated(p.Id));
        Row("Color code", p.ColorCode);
        Row("FPS", p.Fps > 0 ? p.Fps.ToString() : "?");
        Row("Status", (p.Tagged ? "Tagged" : "Not tagged") + (p.Speaking ? ", talking" : ""));
        Row("Distance", p.Dist.ToString("0.0") + " m");
        // Longer IDs are cut to their first 16 characters plus an ellipsis.
        Row("Player ID", p.Id.Length > 16 ? p.Id.Substring(0, 16) + "..." : p.Id);
        Row("Mods / cheats", p.Mods.Count == 0 ? "None detected" : p.Mods.Count.ToString());
        // Lists at most three mod names; with 5 mods, three are named and the next row reads "+2
        // more".
        for (int i = 0; i < Mathf.Min(3, p.Mods.Count); i++) Row("  -", p.Mods[i]);
        if (p.Mods.Count > 3) Row("  -", $"+{p.Mods.Count - 3} more");

        // Actions
        float bw = (PW - 28 - 12) / 3f, ay = PH - 48;
        // Locals let the button callbacks capture the ID and actor number as of this build rather
        // than the player object.
        var pid = p.Id; var pactor = p.Actor;
        zs.Button(panel, "copy", 14, ay, bw, 34, "Copy ID", false, () => G.Copy(pid), size: 11f);
        // Label and highlight show the mute state at build time and update with the next rebuild.
        zs.Button(panel, "mute", 14 + bw + 6, ay, bw, 34, Voice.IsMuted(pid) ? "Unmute" : "Mute", Voice.IsMuted(pid), () => Voice.ToggleMute(pid), size: 11f);
        zs.Button(panel, "report", 14 + (bw + 6) * 2, ay, bw, 34, "Report", false, () => ElvomexMenu.OpenReport(pactor), size: 11f);
        UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0);
    }
}
