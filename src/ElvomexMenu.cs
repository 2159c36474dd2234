/*
 * Drives a VR hand menu drawn on a world-space canvas. Each frame Tick reads the open input for
 * the chosen mode and eases an open value, anim, toward 0 or 1. It then moves the anchor to the
 * hand or watch and rebuilds the panel only when dirty is set. Build keeps the fx effects layer
 * and replaces every other child: header, tabs for the chosen layout, the current page's items
 * split into pages, and a pager. FinishBuild then adds the overlays. Navigation is a tab index
 * plus a Page stack changed through static calls such as Push and Pop, and each of these sets
 * dirty. Live and TickFx update clocks, bound text, knobs, ripples and effects every shown frame
 * without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using BepInEx.Configuration;

namespace TorriFen
{
    /// <summary>
    /// The mod's in-game menu: a world-space canvas that follows the hand or opens as a hologram,
    /// with a tab bar, a page stack and every item type.
    /// </summary>
    public class ElvomexMenu : MonoBehaviour
    {
        /// <summary>
        /// The single live instance, set in Awake. SetTab, Push, Pop, TogglePin and ToLauncher use
        /// it without a null check, so they assume Awake has already run.
        /// </summary>
        public static ElvomexMenu I;
        /// <summary>
        /// Panel size in canvas units. Place scales the root by 0.001 * Scale * LayoutScale per
        /// unit, so at Scale 1 the panel is 0.36 by 0.43 world units.
        /// </summary>
        public const int W = 360, H = 430;
        /// <summary>
        /// Row height and gap used by the pager. An item n rows tall is drawn n * RowH + (n - 1) *
        /// Gap high, and the next item starts n * (RowH + Gap) lower.
        /// </summary>
        const float RowH = 34f, Gap = 6f;
        /// <summary>
        /// Tabs are shown five at a time, and tabSection picks the block of five. For example, tab
        /// 7 falls in section 1, which shows tabs 5 to 9.
        /// </summary>
        const int TabsPerSection = 5;

        /// <summary>
        /// Created once by the first Build and kept across scene loads. Later builds only replace
        /// its children.
        /// </summary>
        GameObject root;
        RectTransform panel;
        RectTransform fx;       // always-on effects layer (intro splash, open animation host)

        /// <summary>World half-height of the panel at the current scale, so other effects can match the menu exactly.</summary>
        public static float HalfHeightWorld => 0.215f * S.Scale.Value * LayoutScale;
        RectTransform content;
        /// <summary>
        /// Hit zones for every pressable element. Build clears them and refills them through
        /// UiKit.Button and direct Zones.Add calls.
        /// </summary>
        readonly ZoneSet zs = new ZoneSet();
        /// <summary>
        /// Pages under the current one. Push stores cur here and Pop restores it. SetTab and
        /// ToLauncher empty it, and its Count decides between the Back button and the page dots.
        /// </summary>
        readonly Stack<Page> stack = new Stack<Page>();
        /// <summary>
        /// Text fields paired with the function that produces their text. Live rereads these about
        /// twice a second, and Build clears the list so destroyed labels are not written to.
        /// </summary>
        readonly List<KeyValuePair<TextMeshProUGUI, Func<string>>> binds = new List<KeyValuePair<TextMeshProUGUI, Func<string>>>();
        Page cur;
        /// <summary>
        /// lastDepth and lastPage hold the stack depth and page of the previous build, so Build can
        /// tell forward moves from backward ones.
        /// </summary>
        int tab, tabSection, lastDepth, lastPage;
        /// <summary>
        /// Page count from the last build. StickPaging does nothing unless there is more than one
        /// page.
        /// </summary>
        int page, lastPages = 1;
        /// <summary>
        /// While true and the layout is Grid or Wheel, the body shows the app launcher instead of
        /// the current page.
        /// </summary>
        bool launcher = true;
        /// <summary>
        /// Time of the first tap in double-tap mode. The value -9 means no tap is pending, so the
        /// first press after start cannot count as the second tap of a pair.
        /// </summary>
        float lastTapAt = -9;

        /// <summary>
        /// Starts true so the first visible frame builds the panel. Any navigation call sets it
        /// again.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// anim is open progress from 0 to 1. refreshAt and bindAt are the next times Live polls a
        /// live page or refreshes bound text. openedAt starts the flicker window. slide is a
        /// horizontal content offset that decays to 0.
        /// </summary>
        float anim, refreshAt, bindAt, openedAt, slide;
        CanvasGroup group;
        CanvasGroup contentGroup;
        /// <summary>
        /// Scroll geometry captured by DrawConsent. UpdateConsentButton uses it every frame to move
        /// the document text and the thumb.
        /// </summary>
        float consentTextH, consentTrackY, consentTrackH, consentThumbH, consentThumbX;
        bool lastLeft = true;
        RawImage scan;
        RawImage bgAnim;
        /// <summary>
        /// Signature of the items at the last build. Live compares a fresh signature against it to
        /// find out whether a live page needs rebuilding.
        /// </summary>
        string lastSig = "";
        TextMeshProUGUI clock, mic;
        /// <summary>
        /// Built from tab, launcher, title, page and stack depth. A change between builds starts
        /// the page slide.
        /// </summary>
        string lastPageKey = "";
        bool palmLocked;
        /// <summary>
        /// lockPos and lockRot hold the anchor pose in the hand's local space, captured while palm
        /// lock places the panel.
        /// </summary>
        Vector3 lockPos;
        Quaternion lockRot = Quaternion.identity;
        UnityEngine.UI.Image micImg;
        Image bgShift;
        Image indicator;
        RectTransform shimmer;
        readonly List<UnityEngine.UI.Image> eqBars = new List<UnityEngine.UI.Image>();
        /// <summary>
        /// Static so the tab indicator's eased position and size survive rebuilds. Each build then
        /// glides it from where it was to the new target.
        /// </summary>
        static Vector2 indPos, indSize;
        Vector2 indTargetPos, indTargetSize;
        Intro intro;
        Pointer ptr;
        TextMeshProUGUI consentBtnTxt;
        RectTransform consentBar, consentText, consentThumb;
        Image glowImg;
        HoloBeam beam;
        /// <summary>
        /// Static, so the intro plays on its own at most once per run. PlayIntro can still replay
        /// it.
        /// </summary>
        static bool splashed;
        /// <summary>
        /// Buffer of 64 bins reused for every Music.Spectrum read. The ten visualizer bars read
        /// four bins each, so they use the first 40.
        /// </summary>
        readonly float[] spectrum = new float[64];
        /// <summary>
        /// vrOpen is the open state from controller input, and kbOpen is toggled by the Tab key.
        /// prevHeld gives press edges. snapped is false until the anchor has been placed directly
        /// once.
        /// </summary>
        bool vrOpen, kbOpen, prevHeld, snapped;
        /// <summary>
        /// Used to catch a switch between watch and holo modes, which changes the theme and forces
        /// a rebuild.
        /// </summary>
        bool lastHolo;

        /// <summary>
        /// Tablet makes the whole panel 30% larger in the world. The canvas itself stays 360 by
        /// 430.
        /// </summary>
        public static float LayoutScale => Themes.Layout == MenuLayout.Tablet ? 1.3f : 1f;
        /// <summary>
        /// Grid and Wheel have no tab bar and use a launcher home instead.
        /// </summary>
        static bool LauncherLayout => Themes.Layout == MenuLayout.Grid || Themes.Layout == MenuLayout.Wheel;
        /// <summary>
        /// Does nothing before the instance exists. Otherwise the panel is rebuilt on the next
        /// frame it is shown.
        /// </summary>
        public static void Refresh() { if (I) I.dirty = true; }
        /// <summary>
        /// True from the first frame of opening until the close animation ends.
        /// </summary>
        public static bool Visible => I != null && I.anim > 0.001f;

        /// <summary>World point the holo beam and wrist watch emanate from. Set while the menu is open.</summary>
        public static Vector3 EmitterPos { get; private set; }
        /// <summary>
        /// Target pose written by UpdateAnchor. Place poses the root from it every shown frame.
        /// </summary>
        public static Quaternion AnchorRot = Quaternion.identity;
        /// <summary>
        /// In mode 1, HoloOpen is read as the open state. In mode 2, Tick flips it itself. Every
        /// other mode forces it false.
        /// </summary>
        public static bool PointerOn, HoloOpen;
        public static Vector3 PointerPos;
        public static Vector3 AnchorPos;
        /// <summary>
        /// Keyed by item id ("i" + index + ":" + label), so a toggle at the same index with the
        /// same label continues its knob animation after a rebuild.
        /// </summary>
        static readonly Dictionary<string, float> knobX = new Dictionary<string, float>();   // persists position across Build()
        /// <summary>
        /// The index equals the S.OpenAnim value that Place switches on. Index 0 falls to Place's
        /// default overshooting pop, and holo modes always use 6.
        /// </summary>
        public static readonly string[] OpenAnimNames = { "Pop", "Fade", "Slide up", "Unfold", "Spin in", "Glitch", "Hologram build", "Paper fold" };

        /// <summary>
        /// Born is the unscaled time of the press. Live grows each ripple from 10 to 110 units and
        /// fades it out over 0.4 seconds.
        /// </summary>
        class Ripple { public RectTransform Rt; public Image Img; public float Born; }
        readonly List<Ripple> ripples = new List<Ripple>();

        void Awake()
        {
            I = this;
            // Every press reported by the zone set becomes a ripple on the fx layer.
            ZoneSet.Pressed += OnPressed;
        }

        #region Update

        void Update()
        {
            if (!G.Ready) return;
            Perf.Begin();
            // Perf.End sits in finally, so the timing still closes if Tick throws.
            try { Tick(); } finally { Perf.End(); }
        }

        /// <summary>
        /// OpenButton 1 reads the primary button on the menu hand. Any other value reads the
        /// secondary button.
        /// </summary>
        bool OpenInput(bool left) => S.OpenButton.Value == 1 ? G.Primary(left) : G.Secondary(left);

        void Tick()
        {
            // With no page yet, SetTab(0) loads tab 0's root page. SetTab clears launcher, so it
            // is set back to start on the launcher home.
            if (cur == null) { SetTab(0); launcher = true; }

            bool left = S.MenuHand.Value == 0;
            // Clearing snapped makes UpdateAnchor jump to the new hand instead of smoothing across
            // the body from the old one.
            if (left != lastLeft) { snapped = false; palmLocked = false; lastLeft = left; }   // palm hand changed -> re-place next frame
            int mode = S.Mode.Value;
            bool held = OpenInput(left);
            // True only on the frame the button goes down. The toggle, double-tap and palm-read
            // modes all act on this edge.
            bool pressed = held && !prevHeld;
            prevHeld = held;

            // The keyboard toggle is separate from the VR open state, and either one opens the
            // menu.
            if (Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame) kbOpen = !kbOpen;

            // compute open state per mode
            switch (mode)
            {
                case 1: // holo
                    vrOpen = HoloOpen || held;         // holding the button is a fallback so the menu is never stuck closed
                    break;
                case 2: // read: flip the hand up to show, flip down to hide (or press the button)
                    if (pressed)
                    {
                        // A press while the holo is open closes it. A press while it is closed
                        // opens it only if the palm faces up, and is ignored otherwise.
                        if (HoloOpen) HoloOpen = false;
                        else if (Palm.IsUp(left)) { HoloOpen = true; openedAt = Time.unscaledTime; }   // restart the open animation
                    }
                    // Turning the palm down closes the holo without any press.
                    if (HoloOpen && Palm.IsDown(left)) HoloOpen = false;
                    vrOpen = HoloOpen;
                    break;
                default: // watch
                    // Double-tap example: a tap at 10.0 s is recorded. A tap at 10.3 s is within
                    // 0.35 s, so it toggles and resets lastTapAt to -9, and a third tap at 10.5 s
                    // starts a new pair.
                    if (S.OpenMode.Value == 0) vrOpen = held;                      // hold
                    else if (S.OpenMode.Value == 1) { if (pressed) vrOpen = !vrOpen; }   // toggle
                    else { if (pressed) { if (Time.unscaledTime - lastTapAt < 0.35f) { vrOpen = !vrOpen; lastTapAt = -9; } else lastTapAt = Time.unscaledTime; } }   // doubletap
                    break;
            }
            // Watch mode clears HoloOpen, so switching back to a holo mode later does not reopen
            // the menu at once.
            if (mode != 1 && mode != 2) HoloOpen = false;
            // Pinning overrides every input. TogglePin clears vrOpen again when unpinning.
            if (S.Pinned) vrOpen = true;

            // Any mode other than 0 counts as holo, which changes the open animation, the beam and
            // the flicker.
            bool holo = mode != 0;
            if (holo != lastHolo) { lastHolo = holo; Themes.Holo = holo; dirty = true; }
            // Speed of anim per second. Holo modes open in 0.32 s and watch mode in 0.22 s. With
            // animations off, 1000 reaches the end within one frame.
            float step = S.Anim ? 1f / (holo ? 0.32f : 0.22f) : 1000f;
            bool anyOpen = vrOpen || kbOpen;
            if (anyOpen && anim <= 0.001f && Trainer.Focus) Trainer.Focus = false;
            // Runs only on the first frame of opening. It restarts the open animation clock and
            // the consent countdown, so the two-second wait counts from when the page can be seen.
            if (anyOpen && anim <= 0.001f) { openedAt = Time.unscaledTime; if (Consent.Needed) Consent.PageAt = Time.unscaledTime; }     // restart the open animation + the page countdown
            // Unscaled time keeps the open animation running while the game's time scale is zero.
            anim = Mathf.MoveTowards(anim, anyOpen ? 1f : 0f, Time.unscaledDeltaTime * step);

            bool show = anim > 0.001f;

            // While pinned the anchor is left where it was, so the panel stays put in the world.
            if (!S.Pinned) UpdateAnchor(left, mode);
            UpdatePointer(left);

            if (ptr == null) ptr = new Pointer();
            // The pointer is wanted whenever the menu is visible, the info panel is open, or the
            // hand nears the watch face in holo mode. ShowPointer only controls whether it is
            // drawn, while PointerOn reports the wish.
            bool pointerWanted = show || InfoPanel.IsOpen || (mode == 1 && WatchFace.PointerNear);
            ptr.Update(pointerWanted && S.ShowPointer.Value, PointerPos, G.Hand(!left));
            PointerOn = pointerWanted;

            // A closed menu is never rebuilt, even when dirty. The first opening creates the root
            // here.
            if (show && (root == null || dirty)) Build();
            // splashed is set even when the splash or animations are off. The intro therefore
            // never plays on a later opening, and it waits until launch consent is done.
            if (show && !splashed && root != null && !Consent.LaunchNeeded) { splashed = true; if (S.Splash.Value && S.Anim) MakeSplash(); }
            // The root is hidden only once the close animation has fully finished.
            if (root) root.SetActive(show);

            if (beam == null) beam = gameObject.AddComponent<HoloBeam>();
            // The beam shows only in holo modes with the setting on, and fades with anim.
            beam.Show(show && holo && S.HoloBeam.Value, anim);

            // Everything below needs a built, visible root.
            if (!show) return;

            StickPaging();
            Place(holo);
            // Input counts only once anim passes 0.95, so presses are not taken mid-animation. The
            // pointer is on the other hand, and a true result marks the page for rebuild.
            if (zs.Tick(root.transform, anim > 0.95f, !left)) dirty = true;
            Live(holo);
        }

        public static void TogglePin()
        {
            S.Pinned = !S.Pinned;
            // Unpinning also drops the VR open state, so the menu closes unless the open button is
            // still held.
            if (!S.Pinned) I.vrOpen = false;
            Refresh();
        }

        /// <summary>
        /// An easing curve that overshoots past 1 before settling. With s = 1.5 and t = 0.8: 1 +
        /// 2.5 * (-0.008) + 1.5 * 0.04 = 1.04.
        /// </summary>
        static float EaseOutBack(float t)
        {
            const float s = 1.5f;
            return 1 + (s + 1) * Mathf.Pow(t - 1, 3) + s * Mathf.Pow(t - 1, 2);
        }
        /// <summary>
        /// Cubic ease out. For example, t = 0.5 gives 1 - 0.125 = 0.875.
        /// </summary>
        static float EaseOut(float t) => 1 - Mathf.Pow(1 - t, 3);

        void Place(bool holo)
        {
            // World metres per canvas unit.
            float baseUnit = 0.001f * S.Scale.Value * LayoutScale;
            // The panel's local up axis in world space. The slide, hologram and fold styles move
            // along it.
            Vector3 fwd = AnchorRot * Vector3.up;
            // Once fully open, or with animations off, the pose is exact with no easing.
            if (!S.Anim || anim >= 1f) { root.transform.SetPositionAndRotation(AnchorPos, AnchorRot); root.transform.localScale = Vector3.one * baseUnit; }
            else
            {
                // Holo modes always use the hologram build, whatever OpenAnim is set to.
                int style = holo ? 6 : S.OpenAnim.Value;
                float e = EaseOut(anim);
                Vector3 pos = AnchorPos; Quaternion rot = AnchorRot; Vector3 sc = Vector3.one * baseUnit;
                switch (style)
                {
                    // Styles 1, 2 and 5 drive the group's alpha here. Live leaves alpha alone for
                    // these styles until anim reaches 1.
                    case 1: group.alpha = e; break;
                    case 2: pos -= fwd * 0.12f * (1 - e); group.alpha = e; break;
                    // Unfold keeps the full width and grows the height from 2%. The minimum keeps
                    // the scale from reaching zero.
                    case 3: sc = new Vector3(baseUnit, baseUnit * Mathf.Max(0.02f, e), baseUnit); break;
                    // Spins in about the panel's vertical axis from 100 degrees while scaling up
                    // from 5%.
                    case 4: rot = AnchorRot * Quaternion.Euler(0, 100f * (1 - e), 0); sc *= Mathf.Max(0.05f, e); break;
                    case 5: // glitch
                        // The jitter reaches at most 0.012 * (1 - anim) world units and stops once
                        // anim reaches 0.9.
                        if (anim < 0.9f) pos += AnchorRot * new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-.5f, .5f), 0) * 0.012f * (1 - anim);
                        // Flickers to 30% alpha with a chance of 0.3 * (1 - anim) per frame, so
                        // the flicker dies out as the panel opens.
                        group.alpha = UnityEngine.Random.value < 0.3f * (1 - anim) ? 0.3f : 1f;
                        break;
                    case 6: // hologram: projected from the floor behind you, riding up to the watch. Full width from the off.
                        { float alongE = Mathf.Max(0.02f, e); pos = AnchorPos - fwd * HalfHeightWorld * (1 - alongE); sc = new Vector3(baseUnit * Mathf.Lerp(0.6f, 1f, e), baseUnit * alongE, baseUnit); } break;
                    case 7: // fold: inverts and lays over the wrist, then pivots up and unfolds out of the screen
                        // At e = 0 the panel is tilted 90 degrees about its x axis and lifted half
                        // a panel height, so it pivots down into place.
                        rot = AnchorRot * Quaternion.Euler(-90f * (1 - e), 0, 0);
                        pos += fwd * HalfHeightWorld * (1 - e);
                        break;
                    // Default pop: scales in with an overshoot, never below 2% of full size.
                    default: sc *= Mathf.Max(0.02f, EaseOutBack(anim)); break;
                }
                root.transform.SetPositionAndRotation(pos, rot);
                root.transform.localScale = sc;
            }
        }

        /// <summary>
        /// Works out where the panel should float for the current mode and turns it toward the
        /// head. Palm lock freezes the pose relative to the hand; otherwise the position follows
        /// with optional smoothing.
        /// </summary>
        void UpdateAnchor(bool left, int mode)
        {
            Transform hand = G.Hand(left);
            Transform head = G.Head;
            // Until both the hand and the head exist, the last anchor is kept.
            if (hand == null || head == null) return;

            // where the menu wants to be
            Vector3 want;
            switch (mode)
            {
                // Holo: the panel is emitted from the watch face, and its centre floats HoloHeight
                // plus half a panel above. Its bottom edge therefore sits HoloHeight above the
                // emitter.
                case 1: EmitterPos = WatchFace.Pos; want = EmitterPos + Vector3.up * (S.HoloHeight.Value + HalfHeightWorld); break;
                // Palm read: the emitter sits 3 cm out from the palm along its normal.
                case 2: EmitterPos = hand.position + Palm.Normal(left) * 0.03f; want = EmitterPos + Vector3.up * (S.HoloHeight.Value + HalfHeightWorld); break;
                // Watch: the panel floats Height above the hand. The Tablet layout adds 0.3 of a
                // half height, and the term is zero for every other layout.
                default: EmitterPos = hand.position; want = hand.position + Vector3.up * (S.Height.Value + (LayoutScale - 1) * HalfHeightWorld); break;
            }

            // palm mode freezes the panel where it opened, so you can read it without holding your hand up to your face
            if (mode == 0 && S.PalmLock.Value && palmLocked && anim > 0.001f)
            {
                // While locked and visible, the panel rides along in the hand-local pose captured
                // when it opened.
                AnchorPos = hand.TransformPoint(lockPos);
                AnchorRot = hand.rotation * lockRot;
                return;
            }

            Vector3 toward = want - head.position;
            // When the target is at the head there is no direction, so the previous rotation is
            // kept.
            Quaternion wantRot = toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward, Vector3.up) : AnchorRot;

            // Palm lock: snap the panel to its spot and freeze it there relative to the hand until the menu closes.
            if (mode == 0 && S.PalmLock.Value)
            {
                // Until palmLocked is set, each frame snaps to the target and captures the pose in
                // hand space. Once the menu is open or opening, palmLocked turns true and the
                // locked branch above takes over until the panel has fully closed.
                AnchorPos = want; AnchorRot = wantRot; snapped = true;
                lockPos = hand.InverseTransformPoint(want);
                lockRot = Quaternion.Inverse(hand.rotation) * wantRot;
                palmLocked = (anim > 0.001f) || vrOpen || kbOpen;   // stays pinned through the close, only re-grabs next time it opens
                return;
            }

            // Smoothing only applies when palm lock is off.
            palmLocked = false;
            // The first placement, and any placement with smoothing off, jumps straight to the
            // target.
            if (!snapped || !S.Smooth.Value) { AnchorPos = want; AnchorRot = wantRot; snapped = true; }
            else
            {
                // A frame-rate independent blend. At 90 fps, dt is about 0.011, so k is about 0.2
                // and about a fifth of the gap closes each frame.
                float k = 1f - Mathf.Exp(-20f * Time.unscaledDeltaTime);
                AnchorPos = Vector3.Lerp(AnchorPos, want, k);
                AnchorRot = Quaternion.Slerp(AnchorRot, wantRot, k);
            }
        }

        void UpdatePointer(bool left)
        {
            Transform ptrHand = G.Hand(!left);
            // The pointer sits Reach ahead of the other hand. Without that hand the last position
            // is kept.
            if (ptrHand) PointerPos = ptrHand.position + ptrHand.forward * S.Reach.Value;
        }

        /// <summary>
        /// Fingerprint of a page's labels and current values. '\x01' separates a label from its
        /// value and a newline ends each item. Only toggles, cycles, buttons, chips and action rows
        /// add values, and a button also adds its platform and the icon version.
        /// </summary>
        static string Sig(List<Item> items)
        {
            var sb = new StringBuilder();
            foreach (var it in items)
            {
                sb.Append(it.Label).Append('\x01');
                switch (it)
                {
                    case ToggleItem t: sb.Append(t.Get()); break;
                    case CycleItem c: sb.Append(c.Get()); break;
                    case BtnItem b: if (b.Active != null) sb.Append(b.Active()); sb.Append(b.Platform).Append(Icons.Version); break;
                    case ChipsItem ch: sb.Append(ch.Get()); break;
                    // A failing getter in one action button is skipped, so the rest of the
                    // signature is still built.
                    case ActionsItem a: foreach (var tb in a.Btns) { try { sb.Append(tb.Item1()).Append(tb.Item3 != null && tb.Item3()); } catch { } } break;
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
        #endregion

        // ------------------------------------------------------------------
        // Actions: things that only fire one way into the game
        // ------------------------------------------------------------------

        public static void SetTab(int i) { I.tab = i; I.tabSection = i / TabsPerSection; I.stack.Clear(); I.cur = Tabs.All[i].Root(); I.page = 0; I.dirty = true; I.launcher = false; if (Tabs.All[i].Name == "Mods") Consent.StartMoveFlow(); }
        /// <summary>
        /// The new page always opens on its first page of items.
        /// </summary>
        public static void Push(Page p) { I.stack.Push(I.cur); I.cur = p; I.page = 0; I.dirty = true; }
        /// <summary>
        /// Does nothing at the tab's root page.
        /// </summary>
        public static void Pop() { if (I.stack.Count > 0) { I.cur = I.stack.Pop(); I.page = 0; I.dirty = true; } }
        public static void ResetPage() { if (I) { I.page = 0; I.dirty = true; } }
        /// <summary>
        /// Only returns to the launcher home. cur and tab keep their values.
        /// </summary>
        public static void ToLauncher() { I.launcher = true; I.stack.Clear(); I.dirty = true; }
        /// <summary>
        /// SetTab empties the stack first, so Back from the report page leads to the report tab's
        /// root page.
        /// </summary>
        public static void OpenReport(int actor) { SetTab(Tabs.ReportTab); Push(Tabs.ReportPlayer(actor)); }

        void OnPressed(RectTransform rt, Vector2 local)
        {
            // Ignores presses outside this menu's tree, presses before the fx layer exists, and
            // all presses when animations are off.
            if (root == null || fx == null || rt == null || !rt.IsChildOf(root.transform) || !S.Anim) return;
            Vector3 world = rt.TransformPoint(local);
            // Converted through world space, so the ripple lands on the fx layer exactly where the
            // press happened.
            Vector2 lp = fx.InverseTransformPoint(world);
            var go = new GameObject("ripple", typeof(RectTransform));
            go.transform.SetParent(fx, false);
            var r = (RectTransform)go.transform; r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.anchoredPosition = lp; r.sizeDelta = new Vector2(10, 10);
            var img = go.AddComponent<Image>(); img.sprite = Gfx.Circle; img.raycastTarget = false;
            // The ripple colour is the theme's second accent mixed halfway to white, at 45% alpha.
            img.color = Themes.Fade(Color.Lerp(Themes.Current.AccB, Color.white, 0.5f), 0.45f);
            ripples.Add(new Ripple { Rt = r, Img = img, Born = Time.unscaledTime });
        }

        /// Called from Update: up/down on the stick turns the page.
        void StickPaging()
        {
            // No stick paging during consent, launch consent or license screens, or when there is
            // only one page.
            if (Consent.Needed || Consent.LaunchNeeded || License.Needed || lastPages <= 1) { stickHeld = false; return; }
            float y = Consent.Stick();
            // Deflections under 0.6 release the hold, so the next push counts as a fresh first
            // press.
            if (Mathf.Abs(y) < 0.6f) { stickHeld = false; return; }
            if (stickHeld && Time.unscaledTime < stickNext) return;     // repeat rate while held
            // A fresh push waits 0.45 s before repeating. Held repeats then come every 0.22 s.
            stickNext = Time.unscaledTime + (stickHeld ? 0.22f : 0.45f);
            stickHeld = true;
            // Stick down (negative) moves to the next page. Unlike the pager buttons this clamps
            // rather than wrapping: on the last page, down changes nothing and plays no click.
            int pg = Mathf.Clamp(page + (y < 0 ? 1 : -1), 0, lastPages - 1);
            if (pg != page) { page = pg; dirty = true; Sounds.Click(); }
        }
        #region Live updates (per frame, no rebuild)

        /// <summary>
        /// Per-frame updates on the built panel, run from Tick after Place. None of them rebuilds
        /// the panel except the live-page signature check, which can only set dirty.
        /// </summary>
        void Live(bool holo)
        {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            if (clock) clock.text = Watch.Time();

            if (mic)
            {
                string m = Mic.State;
                // Any state other than MUTED or PTT shows "MIC". TALKING only changes the colour
                // below.
                mic.text = m == "MUTED" ? "MIC OFF" : m == "PTT" ? "PTT" : "MIC";
                micImg.color = m == "MUTED" ? new Color(0.95f, 0.30f, 0.35f, 0.9f)
                             : m == "TALKING" ? new Color(0.30f, 0.9f, 0.50f, 0.95f)
                             : new Color(0.30f, 0.7f, 0.45f, 0.6f);
            }

            if (now > bindAt)   // ~2/s, not per frame
            {
                bindAt = now + 0.5f;
                foreach (var b in binds)
                {
                    // A binding that throws shows as empty text. Text is assigned only on change,
                    // so unchanged labels are not laid out again.
                    if (b.Key == null) continue; string v;
                    try { v = Lang.T(b.Value() ?? ""); } catch { v = ""; }
                    if (b.Key.text != v) b.Key.text = v;
                }
            }

            // Live pages are polled once a second by building their items and comparing
            // signatures. The poll is skipped on the launcher and within 0.4 s of a press, and
            // errors are ignored.
            if (cur != null && cur.Live && !(launcher && LauncherLayout) && now > refreshAt && (now - zs.LastPress) > 0.4f)
            {
                refreshAt = now + 1f;
                try { if (Sig(cur.Build()) != lastSig) dirty = true; } catch { }
            }

            // The same blend as the anchor at rate 14. At 60 fps, k is about 0.21.
            float k = 1f - Mathf.Exp(-14f * dt);
            // With animations off the indicator jumps straight to its target.
            if (indicator) { indPos = Vector2.Lerp(indPos, indTargetPos, S.Anim ? k : 1); indSize = Vector2.Lerp(indSize, indTargetSize, S.Anim ? k : 1);
                indicator.rectTransform.anchoredPosition = indPos; indicator.rectTransform.sizeDelta = indSize; }
            // The content is re-centred every frame with the current slide. Alpha fades with the
            // offset: at slide 46, 1 - 0.92 * 0.85 gives about 0.22. Offsets under half a unit
            // snap to 0.
            if (content) { slide = Mathf.Lerp(slide, 0f, S.Anim ? k : 1); if (Mathf.Abs(slide) < 0.5f) slide = 0; content.anchoredPosition = new Vector2(W / 2f + slide, -H / 2f); contentGroup.alpha = 1f - Mathf.Min(1f, Mathf.Abs(slide) / 50f) * 0.85f; }

            foreach (var kn in knobs)
            {
                if (kn.Rt == null) continue;
                // A knob with no stored position starts at its target.
                float kx = knobX.TryGetValue(kn.Id, out var prev) ? prev : kn.Target;
                kx = S.Anim ? Mathf.Lerp(kx, kn.Target, k) : kn.Target;
                // Stored back so the next build starts the knob from where it visibly was.
                knobX[kn.Id] = kx;
                kn.Rt.anchoredPosition = new Vector2(kx, kn.Rt.anchoredPosition.y);
            }

            // ripples expand and fade
            for (int i = ripples.Count - 1; i >= 0; i--)
            {
                var r = ripples[i];
                // t runs from 0 to 1 over the 0.4-second life.
                float t = (now - r.Born) / 0.4f;
                // The loop runs backwards, so removing a finished or destroyed ripple does not
                // skip the next one.
                if (t >= 1f || r.Rt == null) { if (r.Rt) Destroy(r.Rt.gameObject); ripples.RemoveAt(i); continue; }
                float s = Mathf.Lerp(10f, 110f, EaseOut(t));
                r.Rt.sizeDelta = new Vector2(s, s);
                var c = r.Img.color; c.a = 0.45f * (1f - t); r.Img.color = c;
            }

            // Reduce Motion freezes the tiled background scroll and the colour shift.
            if (!S.ReduceMotion.Value)
            {
                if (bgAnim)   // scroll the background tile
                {
                    // Scroll velocity in UV units per second: style 5 drifts vertically, 6 moves
                    // fast vertically, 3 moves horizontally, and every other style drifts
                    // diagonally.
                    Vector2 v = Themes.Current.BgAnim == 5 ? new Vector2(0f, -.05f)
                              : Themes.Current.BgAnim == 6 ? new Vector2(.02f, .9f)
                              : Themes.Current.BgAnim == 3 ? new Vector2(0.03f, 0f) : new Vector2(0.01f, 0.015f);
                    var uv = bgAnim.uvRect;
                    // Repeat keeps the offset in 0..1, so it wraps forever without the float
                    // growing.
                    bgAnim.uvRect = new Rect(Mathf.Repeat(uv.x + v.x * dt, 1), Mathf.Repeat(uv.y - v.y * dt, 1), uv.width, uv.height);
                }
                if (bgShift)
                {
                    // Alpha swings between 0 and the panel opacity, a full cycle about every 10.5
                    // seconds (2π / 0.6).
                    var c = bgShift.color; c.a = (Mathf.Sin(now * 0.6f) * 0.5f + 0.5f) * S.Opacity.Value; bgShift.color = c;
                }
            }
            TickFx(now);
            float flicker = 1f;
            if (holo && S.HoloFlicker.Value && !S.ReduceMotion.Value)
            {
                float ot = now - openedAt;
                // The steady holo level wanders between 0.9 and 0.96 with Perlin noise.
                flicker = 0.9f + 0.06f * Mathf.PerlinNoise(now * 9f, 0.3f);
                // For the first 0.35 s after opening, each frame has a 35% chance to drop to
                // 30–80% brightness. After that, 0.4% of frames dip to 60%.
                if (ot < 0.35f && UnityEngine.Random.value < 0.35f) flicker *= UnityEngine.Random.Range(0.3f, 0.8f);
                else if (UnityEngine.Random.value < 0.004f) flicker *= 0.6f;
            }
            // Skipped while a fade, slide or glitch open animation is still running, because Place
            // writes alpha then. In watch mode with no flicker this puts alpha back to 1.
            if (anim >= 1f || (S.OpenAnim.Value != 1 && S.OpenAnim.Value != 2 && S.OpenAnim.Value != 5) || holo) group.alpha = flicker;

            if (scan)
            {
                // Scanlines show only in holo modes with the setting on.
                scan.gameObject.SetActive(holo && S.HoloScan.Value);
                // A height of H / 7 repeats the scanline texture about 61 times down the panel.
                // The offset scrolls 0.6 of a tile per second.
                if (!S.ReduceMotion.Value) scan.uvRect = new Rect(0, -(now * .6f) % 1f, 1, H / 7f);
            }
        }
        #endregion

        /// <summary>
        /// stickHeld and stickNext carry StickPaging's hold state and repeat timer between frames.
        /// </summary>
        bool stickHeld;
        float stickNext;
        /// <summary>
        /// Target is the knob's resting x: 29 when on, 9 when off.
        /// </summary>
        class Knob { public RectTransform Rt; public string Id; public float Target; }
        readonly List<Knob> knobs = new List<Knob>();

        // ------------------------------------------------------------------
        // Build the panel DOM
        // ------------------------------------------------------------------

        #region Build
        void MakeSplash()
        {
            // Creates a new intro on the fx layer. TickFx ticks it each frame and drops it once
            // Tick returns false.
            intro = new Intro(fx, W, H);
        }

        /// <summary>Replays the app intro.</summary>
        public static void PlayIntro()
        {
            // Needs the fx layer, so it does nothing until the panel has been built once.
            if (I != null && I.fx != null) I.MakeSplash();
        }

        void TickFx(float now)
        {
            // While consent is pending, the accept button countdown and the document scrolling
            // update every frame.
            if (Consent.Needed) UpdateConsentButton();
            if (intro != null && !intro.Tick(now)) intro = null;

            // Shimmer: finite passes with a cooldown, so it is seen but never distracting
            if (shimmer)
            {
                // One sweep lasting 1.1 s every 7 s. For example, at t = 0.55, EaseOut(0.5) =
                // 0.875 gives x = -160 + 0.875 * 540 = 312.5. Between sweeps the shine is parked
                // off the left edge.
                float per = 1.1f, gap = 7f;
                float t = now % gap;
                float x = t < per ? Mathf.Lerp(-160f, W + 20f, EaseOut(t / per)) : -160f;
                shimmer.anchoredPosition = new Vector2(x + 70, -H / 2f);
            }

            // Music visualizer: tiny per-frame scan, no GC (reads into a reused array)
            if (eqBars.Count > 0 && Music.Spectrum(spectrum))
            {
                float total = 0f;
                int bands = eqBars.Count;
                for (int i = 0; i < bands; i++)
                {
                    float v = 0f;
                    // Bar i sums bins 4i to 4i + 3.
                    for (int k = i * 4; k < i * 4 + 4; k++) v += spectrum[k];
                    // The square root lifts quiet levels. For example, a sum of 0.04 gives 0.2 *
                    // 2.5 = 0.5, clamped to at most 1.
                    v = Mathf.Clamp01(Mathf.Sqrt(v) * 2.5f);
                    total += v;
                    var bar = eqBars[i].rectTransform;
                    // The target height runs from 2 to 16, and each frame covers half the
                    // remaining distance, which smooths spikes.
                    bar.sizeDelta = new Vector2(4, Mathf.Lerp(bar.sizeDelta.y, 2f + v * 14f, 0.5f));
                }
                if (glowImg)   // the panel pulses with the beat
                {
                    // The glow's alpha is 0.55 plus 0.9 times the average bar level, clamped to 1
                    // and scaled by opacity.
                    var c = glowImg.color; c.a = Mathf.Clamp01(0.55f + total / bands * 0.9f) * S.Opacity.Value;
                    glowImg.color = c;
                }
            }

            // Parallax: the content layer drifts against your gaze.
            if (content && S.Parallax.Value && !S.ReduceMotion.Value && G.Cam != null)
            {
                // The camera position in the panel's local units.
                Vector3 off = panel.InverseTransformPoint(G.Cam.transform.position);
                float px = Mathf.Clamp(-off.x * 0.012f, -5f, 5f);
                float py = Mathf.Clamp(-off.y * 0.012f, -5f, 5f);
                // This adds to the position Live has just reset from slide earlier in the same
                // frame, so the offset does not pile up across frames. z of -8 lifts the content
                // slightly off the panel.
                content.localPosition = new Vector3(content.localPosition.x + px, content.localPosition.y + py, -8f);
            }
        }

        /// <summary>
        /// Returns the same text so calls can be chained. Live refreshes it about twice a second.
        /// </summary>
        TextMeshProUGUI Bind(TextMeshProUGUI t, Func<string> f) { binds.Add(new KeyValuePair<TextMeshProUGUI, Func<string>>(t, f)); return t; }
        /// <summary>
        /// A square icon-only button of side s with no label.
        /// </summary>
        Zone IconBtn(Transform parent, string id, float x, float y, float s, string icon, Action act, bool active = false)
            => UiKit.Button(zs, parent, id, x, y, s, s, null, active, act, TextAlignmentOptions.Center, 10f, 0f, IconSet.Get(icon));

        void Build()
        {
            // Cleared first, so a Refresh raised while building still triggers one more build on
            // the next frame.
            dirty = false;
            var th = Themes.Current;
            var layout = Themes.Layout;

            // ---------------------------------------------------------- root
            if (root == null)
            {
                root = new GameObject("EldeRa", typeof(RectTransform));
                DontDestroyOnLoad(root);
                var c = root.AddComponent<Canvas>();
                c.renderMode = RenderMode.WorldSpace;
                // World-space canvas with a high sorting order so it draws over other world UI.
                c.sortingOrder = 500;
                group = root.AddComponent<CanvasGroup>();
                panel = (RectTransform)root.transform;
                panel.sizeDelta = new Vector2(W, H);
                // Always-on effects host that no page Build() touches, so the intro and open animation can live on it.
                var fxg = new GameObject("fx", typeof(RectTransform));
                fxg.transform.SetParent(panel, false);
                fx = (RectTransform)fxg.transform;
                // fx spans the whole panel and is never destroyed by later builds.
                UiKit.Place(fx, 0, 0, W, H);
            }
            // Every other child is torn down, walking backwards so indices stay valid while the
            // loop runs.
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                var ch = panel.GetChild(i);
                if (ch == fx) continue;   // keep the effects layer, it is rebuilt by nothing
                // SetActive(false) right now, not "soon". Destroy alone leaves the old childCount in place until a
                // frame end, and FinishBuild's SetAsLastSibling would then park the FX layer at a stale index.
                ch.gameObject.SetActive(false);
                Destroy(ch.gameObject);
            }
            // References into the old tree are dropped, so Live and TickFx do not animate
            // destroyed objects.
            zs.Clear();
            binds.Clear();
            knobs.Clear();
            indicator = null;
            bgAnim = null;
            bgShift = null;

            string newKey = $"{tab}|{launcher}|{cur?.Title}|{page}|{stack.Count}";
            // No slide on the first build, when there is no previous key yet.
            if (newKey != lastPageKey && lastPageKey.Length > 0 && S.PageSlide.Value && S.Anim)
                slide = stack.Count > lastDepth || page > lastPage || !launcher && lastPageKey.Contains("|True|") ? 46f : -46f;
            lastPageKey = newKey;
            lastDepth = stack.Count;
            lastPage = page;

            // ------------------------------------------------------ background
            UiKit.Background(panel, W, H);
            // Background style 1 is a gradient overlay whose alpha Live pulses. Styles above 1 use
            // a tiled animated texture clipped to the rounded panel.
            if (th.BgAnim == 1)
                bgShift = UiKit.Img(panel, "bgShift", 0, 0, W, H, Gfx.Box(W, H, th.Radius, Themes.Fade(th.BgB, 1), Themes.Fade(th.BgA, 1), 0, Color.clear, th.HorizontalBg), new Color(1, 1, 1, 0));
            else if (th.BgAnim > 1)
            {
                var mask = UiKit.Img(panel, "animMask", 0, 0, W, H, Gfx.Box(W, H, th.Radius, Color.white, Color.white, 0, Color.clear, false), Color.white);
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var go = new GameObject("anim", typeof(RectTransform));
                go.transform.SetParent(mask.transform, false);
                UiKit.Place((RectTransform)go.transform, 0, 0, W, H);
                bgAnim = go.AddComponent<RawImage>();
                bgAnim.texture = IconSet.AnimTile(th.BgAnim);
                // Tiles the 128-unit texture about 2.5 times across and 3 times down.
                bgAnim.uvRect = new Rect(0, 0, 324 / 128f, 387 / 128f);
                bgAnim.raycastTarget = false;
                // Style 3 tints with the first accent, style 6 stays white, and every other style
                // uses the second accent lightened 40%.
                Color tint = th.BgAnim == 3 ? th.AccA : th.BgAnim == 6 ? Color.white : Color.Lerp(th.AccB, Color.white, 0.4f);
                bgAnim.color = Themes.Fade(tint, (th.Light ? 0.35f : 0.5f) * S.Opacity.Value);
            }

            // Consent comes before the license, and each replaces the whole body. FinishBuild
            // still runs so the overlays and the fx order stay correct.
            if (Consent.Needed) { DrawConsent(); FinishBuild(); return; }
            if (License.Needed) { DrawLicense(); FinishBuild(); return; }

            // In Grid and Wheel layouts an open tab gets a button back to the launcher.
            bool launcherButton = LauncherLayout && !launcher;

            bool slim = layout == MenuLayout.Topbar || layout == MenuLayout.Dock || layout == MenuLayout.Pills || layout == MenuLayout.Minimal;
            bool banner = layout == MenuLayout.Banner;
            // Header metrics: Banner is tallest at 84, the slim layouts use 52 and the rest 58.
            float headerH = banner ? 84 : slim ? 52 : 58;
            float titleY = banner ? 12 : slim ? 6 : 8;
            float titleH = banner ? 36 : 26;
            float titleFontSize = banner ? 27 : 18;
            float secondY = banner ? 51 : slim ? 31 : 33;
            float iconY = banner ? 52 : slim ? 28 : 31;
            // The title shifts right to make room for the launcher button.
            float titleX = launcherButton ? 48 : 18;

            if (launcherButton) IconBtn(panel, "launcher", 14, 12, 28, "grid", ToLauncher);
            var title = UiKit.Title(panel, "Elvomex's Utility Menu", titleX, titleY, 210 - titleX, titleH, titleFontSize);
            title.enableAutoSizing = true;
            title.fontSizeMin = 11;
            // Auto-size only shrinks long titles, down to 11.
            title.fontSizeMax = titleFontSize;   // grow only up to the standard size, so the title matches the other main titles
            // Stack enumeration runs from the top down, so Last() is the oldest entry, the tab's
            // root page. The breadcrumb reads "root / current" whenever the two titles differ.
            string sub = launcher && LauncherLayout ? "Apps"
                       : stack.Count > 0 && stack.Last() != null && stack.Last().Title != cur.Title
                         ? UiKit.Cap(stack.Last().Title) + "  /  " + UiKit.Cap(cur.Title)
                         : UiKit.Cap(cur.Title);
            // The suffix after the subtitle is dimmed to 40% alpha with a TMP alpha tag.
            UiKit.Txt(panel, sub + "   <alpha=#66>v2.5.6", titleX, secondY, 188 - titleX, 16, 11, th.Sub, TextAlignmentOptions.Left);

            // The pin icon shows as active while pinned.
            IconBtn(panel, "pin", 202, iconY, 22, "pin", TogglePin, S.Pinned);
            IconBtn(panel, "undo", 228, iconY, 22, "undo", Undo.Pop);
            // Search opens with an empty query on top of the current page.
            IconBtn(panel, "search", 254, iconY, 22, "search", delegate { Search.Query = ""; Push(Search.Page()); });
            clock = UiKit.Txt(panel, Watch.Time(), 216, titleY + 3, 126, 20, banner ? 15 : 13, th.Sub, TextAlignmentOptions.Right);
            micImg = UiKit.Img(panel, "mic", 288, iconY + 3, 54, 16, Gfx.Box(54, 16, 8, Color.white, Color.white, 0, Color.clear, false), Color.white);
            mic = UiKit.Txt(micImg.transform, "MIC", 0, 0, 54, 16, 9, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);

            // top accent line
            if (th.Flat) UiKit.Img(panel, "divider", 0, headerH - 1, W, 1, Gfx.Box(8, 1, 0, th.Border, th.Border, 0, Color.clear, false), Color.white);
            else UiKit.Img(panel, "accent", titleX, headerH - 5, 64, 3, Gfx.Box(64, 3, 1.5f, th.AccA, th.AccB, 0, Color.clear, true), Color.white);

            // The body goes into its own container so Live can slide and fade it as one piece.
            var cgo = new GameObject("content", typeof(RectTransform));
            cgo.transform.SetParent(panel, false);
            content = (RectTransform)cgo.transform;
            UiKit.Place(content, 0, 0, W, H);
            contentGroup = cgo.AddComponent<CanvasGroup>();

            // Defaults for layouts without side tabs: 12-unit margins, the body starting under the
            // header, and 48 units kept at the bottom for the pager.
            float left = 12, top = headerH + 6, body = W - 24, bottom = H - 48;

            switch (layout)
            {
                // Sidebar and Tablet put labelled tabs 88 wide on the left. The body then starts
                // at 110 and is 238 wide.
                case MenuLayout.Sidebar:
                case MenuLayout.Tablet:
                    DrawTabsVertical(12, headerH + 6, 88, 38, true);
                    left = 12 + 88 + 10;
                    body = W - left - 12;
                    break;

                // Compact uses icon-only tabs 40 wide, so the body is 290 wide.
                case MenuLayout.Compact:
                    DrawTabsVertical(10, headerH + 6, 40, 40, false);
                    left = 10 + 40 + 8;
                    body = W - left - 12;
                    break;

                case MenuLayout.Topbar:
                    DrawTabsHorizontal(12, headerH + 6, W - 24, 28, false);
                    top = headerH + 6 + 28 + 8;
                    break;

                // Dock places larger tabs along the bottom and raises the pager above them.
                case MenuLayout.Dock:
                    DrawTabsHorizontal(12, H - 52, W - 24, 42, true);
                    bottom = H - 52 - 42;
                    break;

                // Rail puts icon tabs on the right edge. The body keeps its left margin and
                // shrinks to 290.
                case MenuLayout.Rail:
                    DrawTabsVertical(W - 50, headerH + 6, 40, 40, false);
                    body = W - 12 - 8 - 40 - 10;
                    break;

                case MenuLayout.Mirror:
                    DrawTabsVertical(W - 100, headerH + 6, 88, 38, true);
                    body = W - 12 - 88 - 10 - 12;
                    break;

                // Pills takes two rows of tabs, so the body starts two rows plus gaps lower.
                case MenuLayout.Pills:
                    DrawPills(12, headerH + 6, W - 24, 26);
                    top = headerH + 6 + 26 * 2 + 12;
                    break;

                case MenuLayout.Banner:
                    DrawTabsHorizontal(12, headerH + 6, W - 24, 28, false);
                    top = headerH + 6 + 28 + 8;
                    break;

                case MenuLayout.Minimal:
                    DrawSwitcher(12, headerH + 6, W - 24, 28);
                    top = headerH + 6 + 28 + 8;
                    break;

                default:
                    // Any other layout has no tab bar. On the launcher it draws the app grid or
                    // wheel and ends the build there.
                    if (launcher) { DrawLauncher(layout == MenuLayout.Wheel, headerH); FinishBuild(); return; }
                    break;
            }

            // Default example: header 58, so top = 64 and bottom = 382, giving bodyH = 382 - 8 -
            // 64 = 310.
            float bodyH = bottom - 8 - top;

            if (cur.Strip != null)
            {
                List<StripBtn> strip;
                // A strip that throws is drawn empty rather than breaking the page.
                try { strip = cur.Strip(); } catch { strip = new List<StripBtn>(); }
                // Layouts with side tabs put the strip in a 66-wide column on the right and narrow
                // the body by 72.
                if (layout == MenuLayout.Sidebar || layout == MenuLayout.Tablet || layout == MenuLayout.Compact || layout == MenuLayout.Rail || layout == MenuLayout.Mirror)
                {
                    DrawStrip(strip, left + body - 66, top, 66, bodyH, false);
                    body -= 72;
                }
                else
                {
                    // Layouts with top or bottom tabs place it as a 26-high row and push the items
                    // down by 32.
                    DrawStrip(strip, left, top, body, 26, true);
                    top += 32;
                    bodyH -= 32;
                }
            }

            List<Item> items;
            // A page that throws shows a single error row, and the exception goes to the log.
            try { items = cur.Build(); }
            catch (Exception e) { Plugin.Log.LogError(e); items = new List<Item> { new InfoItem("Error", "see BepInEx log") }; }

            // The baseline that Live's once-a-second check compares against.
            lastSig = Sig(items);

            // For example, with bodyH 310: (310 + 6) / 40 = 7.9, so 7 rows fit on a page. At least
            // one row always fits.
            int capacity = Mathf.Max(1, Mathf.FloorToInt((bodyH + Gap) / (RowH + Gap)));
            var starts = new List<int> { 0 };
            int used = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // An item taller than a page is clamped to the page height.
                int rows = Mathf.Clamp(items[i].Rows, 1, capacity);
                // A new page starts when the next item would overflow and the current page already
                // holds something. With 7 rows and items of 3, 3 and 2 rows, the third item starts
                // page 2.
                if (used + rows > capacity && used > 0) { starts.Add(i); used = 0; }
                used += rows;
            }
            int pages = starts.Count;
            lastPages = pages;
            // The page is clamped because a page can lose items between builds.
            page = Mathf.Clamp(page, 0, pages - 1);
            // end is exclusive: the next page's first item, or the item count on the last page.
            int end = page + 1 < pages ? starts[page + 1] : items.Count;

            float y = top;
            for (int i = starts[page]; i < end; i++)
            {
                int rows = Mathf.Clamp(items[i].Rows, 1, capacity);
                // An item spanning n rows also covers the n - 1 gaps between them. A 2-row item is
                // 2 * 34 + 6 = 74 tall.
                DrawItem(items[i], left, y, body, rows * RowH + (rows - 1) * Gap, i);
                y += (rows * (RowH + Gap));
            }

            // pager
            int pc = pages;
            // When a strip column has narrowed the body under 230, the pager gets the 72 units
            // back so it spans the full width.
            float arrowX = left, rightE = left + (cur.Strip != null && body < 230 ? body + 72 : body);
            // With more than 6 pages, outer buttons jump 10 pages, clamped at the ends. pc holds
            // this build's count for the closures.
            if (pages > 6)   // jump pages both ways
            {
                // These delegates only change page. The rebuild comes from Tick setting dirty when
                // zs.Tick returns true.
                UiKit.Button(zs, content, "first", arrowX, bottom, RowH, RowH, "<<", false, delegate { page = Mathf.Max(0, page - 10); });
                UiKit.Button(zs, content, "last", rightE - RowH, bottom, RowH, RowH, ">>", false, delegate { page = Mathf.Min(pc - 1, page + 10); });
                arrowX += RowH + 4; rightE -= RowH + 4;
            }
            // Prev and next wrap around: previous from page 0 goes to the last page.
            UiKit.Button(zs, content, "prev", arrowX, bottom, RowH, RowH, "<", false, delegate { page = (page - 1 + pc) % pc; }, TextAlignmentOptions.Center, 16);
            UiKit.Button(zs, content, "next", rightE - RowH, bottom, RowH, RowH, ">", false, delegate { page = (page + 1) % pc; }, TextAlignmentOptions.Center, 16);
            // The space between the arrows holds the Back button, the dots or the counter.
            float midX = arrowX + RowH + 5, midW = rightE - RowH - 5 - midX;
            string counter = $"{page + 1} / {pages}";
            // Inside a sub-page, Back with the page counter takes the place of the dots.
            if (stack.Count > 0)
                UiKit.Button(zs, content, "back", midX, bottom, midW, RowH, UiKit.Cap("Back") + "  " + counter, false, Pop, TextAlignmentOptions.Center, 11);
            else if (pages > 1 && pages <= 9)
            {
                float dot = 6, activeW = 18, gapW = 6;
                // For example, with 5 pages: 4 * (6 + 6) + 18 = 66 units wide, centred between the
                // arrows.
                float totalW = (pages - 1) * (dot + gapW) + activeW;
                float dx = midX + (midW - totalW) / 2f;
                for (int i = 0; i < pages; i++)
                {
                    bool on = i == page;
                    float w = on ? activeW : dot;
                    // The current page's dot is wider and accented; the others are dimmed.
                    Color col = on ? (th.Flat ? th.Text : th.AccB) : Themes.Fade(th.Sub, 0.45f);
                    UiKit.Img(content, "dot" + i, dx, bottom + 14, w, 6, Gfx.Box((int)w, 6, 3, col, col, 0, Color.clear, false), Color.white);
                    dx += w + gapW;
                }
            }
            else UiKit.Txt(content, pages > 1 ? counter : "", midX, bottom, midW, RowH, 12, th.Sub, TextAlignmentOptions.Center);

            FinishBuild();
        }

        void DrawConsent()
        {
            var th = Themes.Current;
            // Called on every consent build.
            Consent.Start();
            // Cleared so UpdateConsentButton leaves the scroll alone on welcome pages that have no
            // document.
            consentText = null; consentThumb = null;
            int p = Consent.Page, n = Consent.Count;

            // Welcome screens plus one scrollable sheet per document
            bool doc = Consent.IsDocument(p);
            // The title and the "p of n" counter sit above a divider line at y 52.
            UiKit.Title(panel, Consent.TitleAt(p), 22, 18, W - 44, 26, 19);
            UiKit.Txt(panel, $"{p + 1} of {n}", W - 90, 22, 68, 18, 11, th.Sub, TextAlignmentOptions.Right);
            UiKit.Img(panel, "divider", 0, 52, W, 1, Gfx.Box(8, 1, 0, th.Border, th.Border, 0, Color.clear, false), Color.white);

            // Welcome pages show a warning icon, a headline and a note instead of a scrollable
            // sheet.
            if (!doc)
            {
                UiKit.Img(panel, "warnIcon", W / 2f - 24, 100, 48, 48, IconSet.Get("alerts"), th.Text);
                var headline = UiKit.Txt(panel, Consent.Headline(p), 30, 166, W - 60, 110, 22, th.Text, TextAlignmentOptions.Center, FontStyles.Bold, false, true);
                headline.enableWordWrapping = true;
                var note = UiKit.Txt(panel, Consent.Note(p), 34, 266, W - 68, 76, 10.5f, th.Sub, TextAlignmentOptions.Center);
                note.enableWordWrapping = true;
            }
            else
            {
                // ---- A real, scrollable terms sheet ---------------------------
                float cx = 18, cy = 60, cw = W - 36, ch = H - 162;
                // The card is 324 by 268.
                UiKit.Img(panel, "card", cx, cy, cw, ch, UiKit.CardSprite((int)cw, (int)ch), Color.white);

                // Inside the card: viewport + scrollbar on the right
                float px = cx + 12, py = cy + 10, pw = cw - 52, ph = ch - 20;
                var vp = UiKit.Img(panel, "consentView", px, py, pw, ph,
                    Gfx.Box((int)pw, (int)ph, 4, Color.white, Color.white, 0, Color.clear, false), Color.white);
                // The mask clips the long text to the viewport, which is 52 units narrower than
                // the card to leave room for the arrows and scrollbar.
                vp.gameObject.AddComponent<Mask>().showMaskGraphic = false;

                string body = "<color=#" + ColorUtility.ToHtmlStringRGB(th.Sub) + "><size=85%>Last updated: November 26, 2026</size></color>\n\n" + Consent.Bodies[p];
                // Placed with a provisional height and resized once the wrapped height is known.
                var tmp = UiKit.Txt(vp.transform, body, 0, 0, pw, 10, 10.5f, th.Text, TextAlignmentOptions.TopLeft, FontStyles.Normal, true);
                tmp.enableWordWrapping = true;
                tmp.lineSpacing = 2f;
                tmp.paragraphSpacing = 5f;
                // The height the text needs when wrapped to the viewport width, plus 8 units of
                // padding.
                float textH = tmp.GetPreferredValues(body, pw, 0).y + 8;
                UiKit.Place(tmp.rectTransform, 0, 0, pw, textH);
                consentText = tmp.rectTransform; consentTextH = textH;
                // MaxScroll is how far the text overflows the viewport. Scroll is re-clamped in
                // case the text is now shorter.
                Consent.MaxScroll = Mathf.Max(0, textH - ph);
                Consent.Scroll = Mathf.Clamp(Consent.Scroll, 0, Consent.MaxScroll);

                // Arrows stacked on the right inside the card so they never look detached from it
                float sx = cx + cw - 32;
                // Each arrow press scrolls 90 units.
                Arrow("consentUp", panel, sx, cy + 10, 24, 28, true, delegate { Consent.ScrollBy(-90f); });
                Arrow("consentDown", panel, sx, cy + ch - 38, 24, 28, false, delegate { Consent.ScrollBy(90f); });
                float tracky = cy + 44, trackh = ch - 88;
                UiKit.Img(panel, "track", sx + 10, tracky, 4, trackh, Gfx.Box(4, (int)trackh, 2, Themes.Fade(th.Text, 0.15f), Themes.Fade(th.Text, 0.15f), 0, Color.clear, false), Color.white);
                // The thumb is proportional to the visible fraction, with a floor of 24. For
                // example, text three times the viewport height on the 180-unit track gives a
                // 60-unit thumb.
                float thumbH = Mathf.Max(24, trackh * Mathf.Clamp01(ph / Mathf.Max(ph, textH)));
                var thumb = UiKit.Img(panel, "thumb", sx + 9, tracky, 6, thumbH, Gfx.Box(6, (int)thumbH, 3, th.AccA, th.AccB, 0, Color.clear, false), Color.white);
                consentThumb = thumb.rectTransform; consentTrackY = tracky; consentTrackH = trackh; consentThumbH = thumbH; consentThumbX = sx + 9;

                // A hint line under the card.
                UiKit.Txt(panel, "Scroll with the arrows or thumbstick. Reading to the end isn't required.", cx, cy + ch + 4, cw, 14, 9, th.Sub, TextAlignmentOptions.Center);
            }

            // ----------------------------------------------------- buttons
            float bx = 22, by = 360, bw = W - 44, bh = 42;
            // The move flow adds a "Not now" button and narrows the accept button by 104.
            if (Consent.IsMoveFlow)
            {
                UiKit.Button(zs, panel, "consentCancel", bx, by, 96, bh, "Not now", false, Consent.CancelMoveFlow, TextAlignmentOptions.Center, 13);
                bx += 104; bw -= 104;
            }
            var btn = UiKit.Button(zs, panel, "consentAccept", bx, by, bw, bh, "", false, delegate
            {
                // Read before Accept, so the toast matches the flow that was open when the button
                // was pressed.
                bool launchFlow = Consent.IsMoveFlow;
                // Nothing happens unless Accept reports success. The countdown decides when the
                // button can be used.
                if (Consent.Accept())
                {
                    Sounds.Click();
                    dirty = true;
                    // The thank-you toast appears only after the last consent page.
                    if (!Consent.Needed)
                        Toasts.Show(launchFlow ? "Mods unlocked" : "Welcome", launchFlow
                            ? "Movement and sandbox work in private and modded lobbies"
                            : "Thanks for accepting. Enjoy the menu!", "check");
                }
            }, TextAlignmentOptions.Center, 14);

            // countdown fill + label, updated in TickFx
            var bar = UiKit.Img(btn.Img.transform, "progress", 0, bh - 4, bw, 4, Gfx.Box((int)bw, 4, 2, th.AccA, th.AccB, 0, Color.clear, true), Color.white);
            // The progress bar spans the bottom of the button. UpdateConsentButton sets its x
            // scale to Consent.Progress.
            consentBar = bar.rectTransform;
            // The label is filled in by UpdateConsentButton, which switches between countdown and
            // action text.
            consentBtnTxt = UiKit.Txt(btn.Img.transform, "", 0, 0, bw, bh - 2, 14, th.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            // Called once here so the first frame already shows the correct label.
            UpdateConsentButton();
        }

        void DrawLicense()
        {
            var th = Themes.Current;
            // While a check is running, the icon and the paste button change to show it.
            bool busy = License.Now == License.State.Checking;
            UiKit.Title(panel, "Activate TUM", 22, 18, W - 44, 26, 19);
            UiKit.Img(panel, "divider", 0, 52, W, 1, Gfx.Box(8, 1, 0, th.Border, th.Border, 0, Color.clear, false), Color.white);

            // A license is required, so this screen is honest instead of cheerful.
            UiKit.Img(panel, "keyIcon", W / 2f - 24, 84, 48, 48, IconSet.Get(busy ? "search" : "star"), th.Text);
            var msg = UiKit.Txt(panel, License.Message, 30, 146, W - 60, 96, 17, th.Text, TextAlignmentOptions.Center, FontStyles.Bold, false, true);
            msg.enableWordWrapping = true;
            var info = UiKit.Txt(panel, "Buy at keyshop.example and copy your key on your PC. Then press Paste key here, or use the window on your monitor.",
                34, 246, W - 68, 52, 10.5f, th.Sub, TextAlignmentOptions.Center);
            info.enableWordWrapping = true;

            // Once a key exists, its masked form is shown above the buttons.
            if (License.Key.Length > 0)
                UiKit.Txt(panel, License.Masked, 22, 300, W - 44, 18, 11, th.Sub, TextAlignmentOptions.Center);

            // Same calm flow as the consent screen: a full-width button, with the optional ones underneath it
            float rowX = 22, width = 316, bh = 42, gapr = (width - 8) / 2f;
            UiKit.Button(zs, panel, "licPaste", rowX, 308, width, bh, busy ? "Checking..." : "Paste key", false,
                delegate { Sounds.Click(); License.PasteFromClipboard(); }, TextAlignmentOptions.Center, 14);
            // The two secondary buttons split the 316-unit row: (316 - 8) / 2 = 154 each.
            UiKit.Button(zs, panel, "licRetry", rowX, 360, gapr, bh, "Check again", false,
                delegate { Sounds.Click(); License.Verify(); }, TextAlignmentOptions.Center, 13);
            // Opens the purchase page in the system browser and confirms with a toast.
            UiKit.Button(zs, panel, "licBuy", rowX + gapr + 8, 360, gapr, bh, "Get a key", false,
                delegate { Sounds.Click(); Application.OpenURL("https://keyshop.example/#buy"); Toasts.Show("Opened on your PC", "keyshop.example", "check"); }, TextAlignmentOptions.Center, 13);
        }

        /// <summary>Pulses the button, fills the bar and flips to the action words when it is ready.</summary>
        void UpdateConsentButton()
        {
            // Keep the document scrolling with the stick while the sheet is up
            if (consentText != null)
            {
                // Stick input above a 0.25 dead zone scrolls at up to 260 units per second.
                // Pushing up (positive) moves toward the top.
                var stick = Consent.Stick();
                if (Mathf.Abs(stick) > 0.25f) Consent.ScrollBy((-stick) * 260f * Time.unscaledDeltaTime);
                // The text moves up by Scroll from its resting spot.
                consentText.anchoredPosition = new Vector2(consentText.anchoredPosition.x, -consentTextH / 2f + Consent.Scroll);
                if (consentThumb != null)
                {
                    // The thumb travels the track minus its own height. Halfway through the text
                    // it sits halfway down.
                    float frac = Consent.MaxScroll > 0 ? Consent.Scroll / Consent.MaxScroll : 0;
                    UiKit.Place(consentThumb, consentThumbX, consentTrackY + frac * (consentTrackH - consentThumbH), 6, consentThumbH);
                }
            }

            // There is nothing more to update when the consent button is not on screen.
            if (consentBtnTxt == null) return;
            bool last = Consent.Page == Consent.Count - 1;
            // A two-second wait from when the page appeared. The countdown rounds up, so at 0.3 s
            // elapsed it still reads 2.
            float wait = 2f - (Time.unscaledTime - Consent.PageAt);
            string label = last ? "I understand" : "Accept", countdown = $"{label} in {Mathf.CeilToInt(Mathf.Max(0, wait))}";
            // Consent.Ready decides when the action words replace the countdown, and the label is
            // dimmed to half alpha until then.
            consentBtnTxt.text = Consent.Ready ? label : countdown;
            consentBtnTxt.alpha = Consent.Ready ? 1f : 0.5f;
            if (consentBar != null) consentBar.localScale = new Vector3(Consent.Progress, 1, 1);
        }

        /// <summary>
        /// Adds the overlays above whatever body was drawn, then moves the fx layer to the top.
        /// Every Build path, including consent, license and launcher, ends here.
        /// </summary>
        void FinishBuild()
        {
            var th = Themes.Current;

            // Scanlines, masked to the panel's rounded shape
            var scanMask = UiKit.Img(panel, "scanMask", 0, 0, W, H, Gfx.Box(W, H, th.Radius, Color.white, Color.white, 0, Color.clear, false), Color.white);
            // The scanline layer is always created. Live shows it only in holo modes with the
            // setting on.
            scanMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var sgo = new GameObject("scan", typeof(RectTransform));
            sgo.transform.SetParent(scanMask.transform, false);
            UiKit.Place((RectTransform)sgo.transform, 0, 0, W, H);
            scan = sgo.AddComponent<RawImage>();
            scan.texture = GfxExtra.Scanlines;
            // Holo colour at 22% alpha.
            scan.color = Themes.Fade(Themes.HoloColor, 0.22f);
            scan.raycastTarget = false;

            // The shimmer is created only with its setting on, Reduce Motion off and a non-flat
            // theme. Otherwise shimmer is null and TickFx skips it.
            if (S.Shimmer.Value && !S.ReduceMotion.Value && !th.Flat)
            {
                var shimMask = UiKit.Img(panel, "shimmerMask", 0, 0, W, H, Gfx.Box(W, H, th.Radius, Color.white, Color.white, 0, Color.clear, false), Color.white);
                shimMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var shimGo = new GameObject("shimmer", typeof(RectTransform));
                shimGo.transform.SetParent(shimMask.transform, false);
                shimmer = (RectTransform)shimGo.transform;
                UiKit.Place(shimmer, -160, 0, 140, H);
                var sh = shimGo.AddComponent<RawImage>();
                sh.texture = IconSet.Shine;
                sh.uvRect = new Rect(0, 0, 1, 1);
                // Light themes get a brighter shine.
                sh.color = new Color(1, 1, 1, th.Light ? 0.35f : 0.22f);
                sh.raycastTarget = false;
            }
            else shimmer = null;

            // Music visualizer floats under the header, driven by the music spectrum in TickFx
            eqBars.Clear();
            // Bars exist only if music is playing when the panel is built. Starting music later
            // needs a rebuild to show them.
            if (S.Visualizer.Value && Music.Playing)
            {
                for (int i = 0; i < 10; i++)
                {
                    var bar = UiKit.Img(panel, "eq" + i, 224 + i * 6, 36, 4, 14, Gfx.Box(4, 14, 2, th.AccA, th.AccB, 0, Color.clear, false), Color.white);
                    // A bottom pivot makes height changes grow the bars upward from a common
                    // baseline.
                    bar.rectTransform.pivot = new Vector2(0.5f, 0f);
                    // This position replaces the one given at creation, so every bar stands on the
                    // same baseline 50 units below the top.
                    bar.rectTransform.anchoredPosition = new Vector2(226 + i * 6, -50);
                    eqBars.Add(bar);
                }
            }

            // The glow is looked up by name among the panel's children. Without one, TickFx skips
            // the beat pulse.
            var glow = panel.Find("glow");
            glowImg = glow != null ? glow.GetComponent<UnityEngine.UI.Image>() : null;

            // The guided tour is drawn on top of the panel until it is marked done.
            if (!S.TourDone.Value) Tour.Draw(panel, zs);
            Menu3D.Apply(panel, zs, W, H);

            // Effects sit above the real UI.
            fx.SetAsLastSibling();

            // Screenshot mode hides the whole UI from the world camera and the render texture, leaving the device one
            int layer = S.HideUi.Value ? UiKit.UiLayer : 0;
            // Screenshot mode moves the root and the pointer to the UI layer; otherwise both use
            // layer 0.
            UiKit.SetLayer(root, layer);
            ptr?.SetLayer(layer);
        }
        #endregion

        #region Tabs
        /// <summary>
        /// Draws one tab and records where the shared indicator should go when this tab is active.
        /// TabStyle 3, or labels off, gives icon-only tabs. Style 0 fills inactive tabs with the
        /// button sprite. Style 1 uses an accent colour and a thin bar.
        /// </summary>
        void TabButton(Transform parent, int i, float x, float y, float w, float h, bool labels, bool vertical)
        {
            var th = Themes.Current;
            var def = Tabs.All[i];
            bool active = i == tab && !launcher;
            int ts = S.TabStyle.Value;
            // iconOnly is true for TabStyle 3 or when labels are off.
            bool iconOnly = ts == 3 || !labels;
            // primary is true only for inactive tabs in style 0.
            bool primary = ts == 0 && !active;      // primary fill only for inactive pills, never the active one

            var bg = UiKit.Img(parent, "tab" + i, x, y, w, h,
                primary ? UiKit.BtnSprite((int)w, (int)h, false) : Gfx.Box(8, 8, 0, Color.white, Color.white, 0, Color.clear, false),
                primary ? UiKit.Dim : new Color(0, 0, 0, 0));
            // In style 1 the active tab's colour is lightened on dark themes and uses the first
            // accent on light ones.
            Color fg = active ? (ts == 1 ? th.AccB : th.ActiveText) : th.Text;
            if (active && ts == 1) fg = th.Light ? th.AccA : Color.Lerp(th.AccB, Color.white, 0.3f);
            // Icons are at most 20 units and keep 6 units of padding on each side in short tabs.
            float iconSize = Mathf.Min(h - 12, 20);
            if (iconOnly)
                UiKit.Img(bg.transform, "icon", (w - iconSize) / 2f, (h - iconSize) / 2f, iconSize, iconSize, IconSet.Get(def.Icon), fg);
            else
            {
                UiKit.Img(bg.transform, "icon", 8, (h - iconSize) / 2f, iconSize, iconSize, IconSet.Get(def.Icon), fg);
                // Vertical tabs show the full name; horizontal ones use the short name.
                UiKit.Txt(bg.transform, UiKit.Cap(vertical ? def.Name : def.Short), 12 + iconSize, 0, w - 16 - iconSize, h,
                    vertical ? 11 : 9, fg, TextAlignmentOptions.Left, active ? FontStyles.Bold : FontStyles.Normal);
            }
            // A local copy, so each tab's closure selects its own index.
            int idx = i;
            zs.Zones.Add(new Zone { Rt = bg.rectTransform, Act = () => SetTab(idx), Img = primary ? bg : null, Id = "tab" + i });

            if (active)   // indicator slides to this tab
            {
                // UiKit y grows downward, while the indicator's anchored y is negative from the
                // top-left corner.
                var center = new Vector2(x + w / 2f, -(y + h / 2f));
                if (ts == 1)
                {
                    // Style 1 uses a 3-unit bar: down the left edge of a vertical tab, or under a
                    // horizontal tab, inset 7 on each side.
                    indTargetPos = vertical ? new Vector2(x + 2, center.y) : new Vector2(center.x, -(y + h) + 2);
                    indTargetSize = vertical ? new Vector2(3, h - 10) : new Vector2(w - 14, 3);
                }
                else
                {
                    // Other styles cover the whole tab rectangle.
                    indTargetPos = center;
                    indTargetSize = new Vector2(w, h);
                }
            }
        }

        void MakeIndicator(Transform parent)
        {
            var th = Themes.Current;
            int ts = S.TabStyle.Value;
            var go = new GameObject("indicator", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Anchored top-left to match the coordinates that TabButton computes.
            var rt = (RectTransform)go.transform; rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            indicator = go.AddComponent<Image>();
            indicator.raycastTarget = false;
            // Style 1 gets a thin gradient bar; other styles get a highlighted button sprite.
            indicator.sprite = ts == 1 ? Gfx.Box(8, 3, 1.5f, th.AccA, th.AccB, 0, Color.clear, true) : UiKit.BtnSprite(80, 34, true);
            indicator.type = Image.Type.Simple;
            // On the very first build there is no previous indicator, so it starts at its target
            // instead of growing from zero.
            if (indSize == Vector2.zero) { indPos = indTargetPos; indSize = indTargetSize; }
        }

        void DrawTabsVertical(float x, float y, float w, float tabH, bool labels)
        {
            var tabs = Tabs.All;
            // Section count rounds up. For example, 12 tabs give 3 sections, and the last one
            // holds tabs 10 and 11.
            int sections = (tabs.Length + TabsPerSection - 1) / TabsPerSection;
            // Clamped in case the number of tabs has shrunk.
            tabSection = Mathf.Clamp(tabSection, 0, sections - 1);
            int first = tabSection * TabsPerSection;
            int last = Mathf.Min(tabs.Length, first + TabsPerSection);
            var th = Themes.Current;

            // The segment background is sized for a full section of five, even when fewer tabs are
            // shown.
            if (S.TabStyle.Value == 2) UiKit.Img(panel, "segBg", x - 3, y + 25, w + 6, TabsPerSection * (tabH + 5) + 1, UiKit.CardSprite((int)w + 6, (int)(TabsPerSection * (tabH + 5) + 1)), Color.white);

            // Section arrows wrap: up from the first section goes to the last.
            Arrow("tabUp", panel, x, y, w, 22, true, delegate { tabSection = (tabSection - 1 + sections) % sections; });
            float dy = y + 28;
            // Reset so the indicator is only created when the active tab is in the visible
            // section.
            indTargetSize = Vector2.zero;
            for (int i = first; i < last; i++) { TabButton(panel, i, x, dy, w, tabH, labels, true); dy += tabH + 5; }
            // The indicator is created last, then moved in front of this section's tab buttons
            // (each adds one panel child), so it draws beneath them.
            if (indTargetSize != Vector2.zero) { MakeIndicator(panel); indicator.transform.SetSiblingIndex(panel.childCount - (last - first) - 1); }
            // The down arrow sits after five full slots, so the arrows do not move when a section
            // holds fewer tabs.
            float by = y + 28 + TabsPerSection * (tabH + 5);
            Arrow("tabDown", panel, x, by, w, 22, false, delegate { tabSection = (tabSection + 1) % sections; });
            UiKit.Txt(panel, $"{tabSection + 1}/{sections}", x, by + 24, w, 14, 9, th.Sub, TextAlignmentOptions.Center);
        }

        void DrawTabsHorizontal(float x, float y, float w, float h, bool dock)
        {
            var tabs = Tabs.All;
            int sections = (tabs.Length + TabsPerSection - 1) / TabsPerSection;
            tabSection = Mathf.Clamp(tabSection, 0, sections - 1);
            int first = tabSection * TabsPerSection;
            int last = Mathf.Min(tabs.Length, first + TabsPerSection);
            // Five tabs share the width left after two 26-unit arrows and 6-unit gaps. For
            // example, w = 336 gives (336 - 52 - 30) / 5 = 50.8.
            float tabW = (w - 52 - 6 * 5) / TabsPerSection;

            if (dock)
                UiKit.Img(panel, "dockBg", x - 4, y - 4, w + 8, h + 8,
                    UiKit.Shape((int)w + 8, (int)h + 8, Themes.Fade(Themes.Current.Card, 1.6f), Themes.Fade(Themes.Current.Card, 1.6f), 1, Themes.Current.Border, false, 14), Color.white);
            else if (S.TabStyle.Value == 2)
                UiKit.Img(panel, "segBg", x + 26 + 2, y - 2, w - 52 - 4, h + 4, UiKit.CardSprite((int)(w - 52 - 4), (int)h + 4), Color.white);

            Arrow("tabUp", panel, x, y, 26, h, true, delegate { tabSection = (tabSection - 1 + sections) % sections; });
            indTargetSize = Vector2.zero;
            for (int i = first; i < last; i++)
                TabButton(panel, i, x + 26 + 6 + (i - first) * (tabW + 6), y, tabW, h, !dock, false);
            if (indTargetSize != Vector2.zero) { MakeIndicator(panel); indicator.transform.SetSiblingIndex(panel.childCount - (last - first) - 1); }
            Arrow("tabDown", panel, x + w - 26, y, 26, h, false, delegate { tabSection = (tabSection + 1) % sections; });
        }

        /// Two rows of tabs, pairs of sections, arrows scroll between the pairs
        void DrawPills(float x, float y, float w, float h)
        {
            // Shows two sections at once, one per row. The arrows step by pairs, so tabSection
            // always lands on an even section.
            var tabs = Tabs.All;
            int sections = (tabs.Length + TabsPerSection - 1) / TabsPerSection;
            int pairs = (sections + 1) / 2;
            // The pair is computed from tabSection before it is clamped.
            int pair = Mathf.Clamp(tabSection / 2, 0, pairs - 1);
            tabSection = Mathf.Clamp(tabSection, 0, sections - 1);
            // Each row fits five tabs in the width minus one arrow and gaps.
            float tabW = (w - 26 - 6 - 20) / TabsPerSection, rh = h;
            indTargetSize = Vector2.zero;
            int made = 0;
            for (int row = 0; row < 2; row++)
            {
                int first = (pair * 2 + row) * TabsPerSection;
                int last = Mathf.Min(tabs.Length, first + TabsPerSection);
                float ry = y + row * (rh + 6);
                // The top row is shifted right to leave room for the left arrow. The right arrow
                // sits at the end of the second row.
                float rx = row == 0 ? x + 26 + 6 : x;
                for (int i = first; i < last; i++, made++)
                    TabButton(panel, i, rx + (i - first) * (tabW + 5), ry, tabW, rh, true, false);
            }
            if (indTargetSize != Vector2.zero) { MakeIndicator(panel); indicator.transform.SetSiblingIndex(panel.childCount - made - 1); }
            // Wrapping works on pairs. % and * apply left to right, so the result is the wrapped
            // pair times 2. For example, with 3 sections (2 pairs), up from section 0 goes to
            // section 2.
            Arrow("tabUp", panel, x, y, 26, rh, true, delegate { tabSection = ((tabSection / 2) - 1 + pairs) % pairs * 2; });
            // For example, with 2 pairs, down from section 2 (pair 1) wraps to (1 + 1) % 2 * 2 =
            // 0.
            Arrow("tabDown", panel, x + w - 26, y + rh + 6, 26, rh, false, delegate { tabSection = ((tabSection / 2) + 1) % pairs * 2; });
        }

        void DrawSwitcher(float x, float y, float w, float h)
        {
            var tabs = Tabs.All;
            int n = tabs.Length;
            // Shows one tab at a time. Both arrows wrap around the full tab list.
            int t = Mathf.Clamp(tab, 0, n - 1);
            UiKit.Button(zs, panel, "tabPrev", x, y, 40, h, "<", false, delegate { SetTab((t - 1 + n) % n); }, TextAlignmentOptions.Center, 15);
            UiKit.Button(zs, panel, "tabNext", x + w - 40, y, 40, h, ">", false, delegate { SetTab((t + 1) % n); }, TextAlignmentOptions.Center, 15);
            // the tab name itself is the button: tap to jump tabs
            UiKit.Button(zs, panel, "tabName", x + 40 + 6, y, w - 80 - 12, h, UiKit.Cap(tabs[t].Name) + $"   {t + 1}/{n}", true, delegate { SetTab(t); }, TextAlignmentOptions.Center, 12, 0, IconSet.Get(tabs[t].Icon));
        }
        #endregion

        #region Launcher

        void DrawLauncher(bool wheel, float hh)
        {
            var th = Themes.Current;
            var tabs = Tabs.All;
            // The grid uses tiles of a fixed size, so adding apps adds rows instead of shrinking
            // tiles.
            if (!wheel)   // 4-column grid. Tile size is fixed so the number of apps doesn't change how big each one is.
            {
                float size = 70, gap = 10;
                // Four 70-unit columns with 10-unit gaps, centred: (360 - 280 - 30) / 2 = 25. Rows
                // are 82 apart.
                float startX = (W - 4 * size - 3 * gap) / 2f, startY = hh + 14;
                for (int i = 0; i < tabs.Length; i++)
                    LauncherTile(i, startX + (i % 4) * (size + gap), startY + (i / 4) * (size + 12), size);
            }
            else
            {
                // The wheel is centred in the space under the header. For example, with a header
                // of 58 the centre is at y 244, with a radius of 148 and 38-unit icons.
                float cx = W / 2f, cy = hh + (H - hh) / 2f, rad = 148, r = 38;
                UiKit.Img(content, "hub", cx - 46, cy - 46, 92, 92, Gfx.Box(92, 92, 46, th.AccA, th.AccB, 0, Color.clear, true), Color.white);
                UiKit.Txt(content, Watch.Time(), cx - 46, cy - 16, 92, 20, 14, th.ActiveText, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Txt(content, Watch.Date(), cx - 46, cy + 4, 92, 14, 9, th.ActiveText, TextAlignmentOptions.Center);
                for (int i = 0; i < tabs.Length; i++)
                {
                    // Starts at the top (-π/2). Because UiKit y grows downward, increasing angles
                    // go clockwise on screen.
                    float ang = -Mathf.PI / 2f + i * Mathf.PI * 2f / tabs.Length;
                    // The vertical radius is shrunk to 98% so the bottom icon stays clear of the
                    // panel edge.
                    float ix = cx + Mathf.Cos(ang) * rad - r / 2f, iy = cy + Mathf.Sin(ang) * rad * 0.98f - r / 2f;
                    var b = UiKit.Button(zs, content, "app" + i, ix, iy, r, r, null, false, null, TextAlignmentOptions.Center, 10, 0, IconSet.Get(tabs[i].Icon));
                    // The button is created without an action, and the action is attached
                    // afterwards with a copied index.
                    int idx = i; b.Act = () => SetTab(idx);
                }
            }
        }

        void LauncherTile(int i, float x, float y, float s)
        {
            var th = Themes.Current;
            var tab = Tabs.All[i];
            UiKit.ShadowUnder(content, x, y, s, s - 14, 16);
            // The tile is 14 units shorter than it is wide, leaving room for the name underneath.
            var bg = UiKit.Img(content, "app" + i, x, y, s, s - 14, UiKit.Shape((int)s, (int)s - 14, th.Btn, Themes.Fade(th.Btn, 1.5f), 1, th.Border, false, 16), UiKit.Dim);
            float isz = 26;
            UiKit.Img(bg.transform, "icon", (s - isz) / 2, 9, isz, isz, IconSet.Get(tab.Icon), Color.Lerp(th.AccB, th.Text, 0.3f));
            UiKit.Txt(content, UiKit.Cap(tab.Name), x - 6, y + s - 12, s + 12, 14, 9, th.Text, TextAlignmentOptions.Center);
            int idx = i;
            zs.Zones.Add(new Zone { Rt = bg.rectTransform, Act = () => SetTab(idx), Img = bg, Id = "app" + i });
        }
        #endregion

        #region Generic bits
        void Arrow(string id, Transform parent, float x, float y, float w, float h, bool upArrow, Action act)
        {
            var b = UiKit.Button(zs, parent, id, x, y, w, h, null, false, act);
            // The arrow glyph is 8 units smaller than the button's shorter side and centred in it.
            float s = Mathf.Min(w, h) - 8;
            UiKit.Img(b.Img.transform, "arrow", (w - s) / 2, (h - s) / 2, s, s, GfxExtra.Arrow(upArrow), Themes.Current.Text);
        }

        // Buttons the page supplies at the top of its body, so a sub-menu doesn't burn a tab just to be reachable.
        readonly Dictionary<string, int> stripOffset = new Dictionary<string, int>();

        void DrawStrip(List<StripBtn> strip, float x, float y, float w, float h, bool horizontal)
        {
            // The strip scroll offset is remembered per page title, so pages that share a title
            // share an offset.
            string key = cur.Title;
            stripOffset.TryGetValue(key, out int off);
            // How many buttons fit. For example, horizontal with w = 336: (336 - 48) / 74 = 3.9,
            // so 3. At least one is always shown.
            int shown = horizontal ? Mathf.Max(1, Mathf.FloorToInt((w - 52 + 4) / 74f)) : Mathf.Max(1, Mathf.FloorToInt((h - 52 + 4) / 30f));
            // The arrows store o + 1 without a bound, so the offset is clamped here on the next
            // build.
            off = Mathf.Clamp(off, 0, Mathf.Max(0, strip.Count - shown));
            stripOffset[key] = off;
            int o = off;

            if (horizontal)   // Topbar / Dock: a row above the content
            {
                // Arrow presses only write the stored offset. The visible strip changes on the
                // next rebuild.
                Arrow("stripL", content, x, y, 22, 26, true, delegate { stripOffset[key] = Mathf.Max(0, o - 1); });
                // The shown buttons share the width left between two 22-unit arrows, with 4-unit
                // gaps.
                float sw = (w - 52 - (shown - 1) * 4) / shown;
                for (int k = 0; k < shown && o + k < strip.Count; k++)
                {
                    var b = strip[o + k];
                    UiKit.Button(zs, content, "strip" + (o + k), x + 22 + 4 + k * (sw + 4), y, sw, 26, b.Label, b.Active, b.Press, TextAlignmentOptions.Center, 9);
                }
                Arrow("stripR", content, x + w - 22, y, 22, 26, false, delegate { stripOffset[key] = o + 1; });
            }
            else              // Sidebar / Compact / Rail: a column of small buttons down the left or right edge
            {
                Arrow("stripU", content, x, y, w, 22, true, delegate { stripOffset[key] = Mathf.Max(0, o - 1); });
                for (int k = 0; k < shown && o + k < strip.Count; k++)
                {
                    var b = strip[o + k];
                    // The vertical strip stacks buttons 30 units apart below the up arrow.
                    UiKit.Button(zs, content, "strip" + (o + k), x, y + 22 + 4 + k * 30, w, 26, b.Label, b.Active, b.Press, TextAlignmentOptions.Center, 9);
                }
                Arrow("stripD", content, x, y + h - 22, w, 22, false, delegate { stripOffset[key] = o + 1; });
            }
        }
        #endregion

        #region Items
        void DrawItem(Item it, float x, float y, float w, float h, int idx)
        {
            var th = Themes.Current;
            // The id combines index and label, so zones and knob positions keep their identity
            // across rebuilds while the item stays in place.
            string id = "i" + idx + ":" + it.Label;

            switch (it)
            {
                case HeaderItem hd:
                    {
                        // Headers are translated, uppercased and letter-spaced, and sit on the
                        // row's bottom edge with an underline.
                        var t = UiKit.Txt(content, Lang.T(hd.Label).ToUpperInvariant(), x + 4, y + 12, w - 8, h - 14, 10.5f, th.Sub, TextAlignmentOptions.BottomLeft, FontStyles.Bold);
                        t.characterSpacing = 6;
                        // Flat themes get a plain line; others get a gradient from the first
                        // accent to transparent.
                        if (th.Flat) UiKit.Img(content, "line", x + 4, y + h - 2, w - 8, 1, Gfx.Box(8, 1, 0, th.Border, th.Border, 0, Color.clear, false), Color.white);
                        else UiKit.Img(content, "line", x + 4, y + h - 2, w - 8, 1, Gfx.Box((int)w - 8, 1, 0, Themes.Fade(th.AccA, 0.6f), Themes.Fade(th.AccB, 0), 0, Color.clear, true), Color.white);
                        break;
                    }

                case InfoItem inf:
                    {
                        string v = "";
                        // A value getter that throws shows as empty.
                        try { v = inf.Value() ?? ""; } catch { }
                        bool hasLabel = inf.Label.Length > 0;
                        // Without a label, the wrapped value text fills the whole row. It
                        // auto-sizes from 8.5 up to 11 times the text scale.
                        if (!hasLabel)   // the whole row is the text
                        {
                            var t = UiKit.Txt(content, v, x + 6, y, w - 12, h, 11, th.Sub, TextAlignmentOptions.Left);
                            t.enableWordWrapping = true;
                            t.enableAutoSizing = true;
                            t.fontSizeMin = 8.5f;
                            t.fontSizeMax = 11 * S.TextScale.Value;
                            Bind(t, inf.Value);
                            break;
                        }
                        // With a label: a card with the label on the left and the bound value,
                        // bold and right-aligned, on the right.
                        var bg = UiKit.Img(content, id, x, y, w, h, UiKit.CardSprite((int)w, (int)h), Color.white);
                        if (hasLabel) UiKit.Txt(bg.transform, inf.Label, 12, 0, w * 0.45f, h, 12, th.Sub, TextAlignmentOptions.Left);
                        var valueText = UiKit.Txt(bg.transform, v, hasLabel ? w * 0.38f : 12, 0, hasLabel ? w * 0.62f - 12 : w - 24, h, hasLabel ? 13 : 11,
                            hasLabel ? th.Text : th.Sub, hasLabel ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, hasLabel ? FontStyles.Bold : FontStyles.Italic);
                        Bind(valueText, inf.Value);
                        break;
                    }

                case BtnItem b:
                    {
                        bool tbActive = b.Active != null && b.Active();
                        string right = b.Right?.Invoke();
                        // A platform icon takes precedence over the item's own icon and brings its
                        // own tint.
                        Sprite tbGlyph = b.Platform != null ? Icons.Get(b.Platform) : IconSet.Get(b.Icon);
                        Color tbTint = b.Platform != null ? Icons.Tint(b.Platform) : default(Color);
                        // 96 units are kept on the right when there is a right-side label.
                        var zone = UiKit.Button(zs, content, id, x, y, w, h, b.Label, tbActive, b.Press, TextAlignmentOptions.Left, 13, right != null ? 96 : 0, tbGlyph, tbTint);
                        if (right != null)
                        {
                            // a short right label sits in a soft capsule so it reads as a chip, not loose text.
                            bool badge = right.Length > 0 && right.Length <= 9 && b.Platform == null;
                            if (badge)
                            {
                                // The badge width grows with the text. For example, 5 characters
                                // give 5 * 6.6 + 16 = 49 units, capped at 96.
                                float bw = Mathf.Min(96f, right.Length * 6.6f + 16f);
                                Color bg = tbActive ? Themes.Fade(th.ActiveText, 0.18f) : th.Flat ? th.Border : Themes.Fade(th.AccB, 0.22f);
                                UiKit.Img(zone.Img.transform, "badge", w - 12 - bw, (h - 18) / 2f, bw, 18, Gfx.Box((int)bw, 18, 9f, bg, bg, 0, Color.clear, false), Color.white);
                                Bind(UiKit.Txt(zone.Img.transform, right, w - 12 - bw, 0, bw, h, 10, tbActive ? th.ActiveText : th.Text, TextAlignmentOptions.Center, FontStyles.Bold), b.Right);
                            }
                            else
                                Bind(UiKit.Txt(zone.Img.transform, right, w - 108, 0, 96, h, 11, tbActive ? th.ActiveText : th.Sub, TextAlignmentOptions.Right), b.Right);
                        }
                        break;
                    }

                case ToggleItem tg:
                    DrawToggle(tg, id, x, y, w, h);
                    break;

                case CycleItem cy:
                    {
                        // The shown index is clamped so a value out of range cannot index past
                        // Opts.
                        int cyShow = Mathf.Clamp(cy.Get(), 0, cy.Opts.Length - 1);
                        // A press advances the index and wraps from the last option back to 0.
                        var cb = UiKit.Button(zs, content, id, x, y, w, h, cy.Label, false, delegate { cy.Set((cy.Get() + 1) % cy.Opts.Length); }, TextAlignmentOptions.Left, 13, 120);
                        UiKit.Txt(cb.Img.transform, cy.Opts[cyShow] + "  >", w - 132, 0, 120, h, 12, th.Light ? th.AccA : Color.Lerp(th.AccB, Color.white, 0.25f), TextAlignmentOptions.Right, FontStyles.Bold);
                        break;
                    }

                case StepItem st:
                    DrawSlider(st, id, x, y, w, h);
                    break;

                case ProfileItem:
                    DrawProfile(x, y, w, h);
                    break;

                case ColorItem col:
                    {
                        var bg = UiKit.Img(content, id, x, y, w, h, UiKit.CardSprite((int)w, (int)h), Color.white);
                        UiKit.Txt(bg.transform, col.Label, 12, 0, w * 0.4f, h, 12, th.Sub, TextAlignmentOptions.Left);
                        UiKit.Img(bg.transform, "swatch", w - 46, 5, 36, h - 10, Gfx.Box(36, 24, 6, Color.white, Color.white, 1.5f, new Color(1, 1, 1, 0.6f), false), col.Col());
                        var t = UiKit.Txt(bg.transform, col.Value(), w * 0.4f, 0, w * 0.6f - 56, h, 13, th.Text, TextAlignmentOptions.Right, FontStyles.Bold);
                        Bind(t, col.Value);
                        break;
                    }

                case ChipsItem ch:
                    {
                        int n = ch.Opts.Length;
                        int chSel = ch.Get();
                        // Chips share the row equally with 4-unit gaps. For example, 3 chips in
                        // 336 units are each about 109 wide.
                        float cw = (w - (n - 1) * 4) / n;
                        for (int k = 0; k < n; k++)
                        {
                            int opt = k;
                            // opt copies k so each chip's closure sets its own option.
                            UiKit.Button(zs, content, id + k, x + k * (cw + 4), y + 3, cw, h - 6, ch.Opts[k], k == chSel, delegate { ch.Set(opt); }, TextAlignmentOptions.Center, 12);
                        }
                        break;
                    }

                case ActionsItem ac:
                    {
                        int n = ac.Btns.Length;
                        float aw = (w - (n - 1) * 4) / n;
                        for (int k = 0; k < n; k++)
                        {
                            var tb = ac.Btns[k];
                            string label = ""; bool active = false;
                            // Item1 is the label, Item2 the press action and Item3 the optional
                            // active state. A failing getter leaves a blank, inactive button.
                            try { label = tb.Item1(); active = tb.Item3 != null && tb.Item3(); } catch { }
                            UiKit.Button(zs, content, id + k, x + k * (aw + 4), y, aw, h, label, active, tb.Item2, TextAlignmentOptions.Center, 11.5f);
                        }
                        break;
                    }

                // A row of tiles: thumbnail up top, name below each picture.
                case TileRowItem tr:
                    {
                        // At most Cols tiles are drawn, and null tiles leave their slot empty.
                        int cols = Mathf.Max(1, tr.Cols);
                        float tile = (w - (cols - 1) * 6f) / cols;
                        for (int k = 0; k < tr.Tiles.Length && k < cols; k++)
                        {
                            Tile tt = tr.Tiles[k];
                            if (tt == null) continue;
                            float tx = x + k * (tile + 6f);
                            Zone z = UiKit.Button(zs, content, id + k, tx, y, tile, h, null, false, tt.Press);

                            // thumbnail above a name footer, so the name can never overlap the picture at any aspect.
                            float tileH = h - 20 - 6;
                            var art = new GameObject("thumb", typeof(RectTransform));
                            art.transform.SetParent(z.Img.transform, false);
                            UiKit.Place((RectTransform)art.transform, 6, 5, tile - 12, tileH);
                            var raw = art.AddComponent<RawImage>();
                            raw.raycastTarget = false;

                            var glyph = UiKit.Img(z.Img.transform, "ph", tile / 2f - 12, 5 + tileH / 2f - 12, 24, 24, IconSet.Get(tt.Icon ?? "grid") ?? IconSet.Get("grid"), Themes.Fade(th.Sub, 0.45f));
                            Texture tex = null;
                            // Thumb receives the RawImage. When it returns a texture, the
                            // placeholder glyph is hidden; otherwise the RawImage is made
                            // invisible so only the glyph shows.
                            try { tex = tt.Thumb != null ? tt.Thumb(raw) : null; } catch { }
                            if (tex != null) { raw.texture = tex; raw.color = Color.white; glyph.gameObject.SetActive(false); }
                            else raw.color = Color.clear;

                            var name = UiKit.Txt(z.Img.transform, tt.Label, 5, h - 20 - 3, tile - 10, 20, 10, th.Text, TextAlignmentOptions.Center, FontStyles.Bold);
                            name.enableWordWrapping = false;
                            // Long names are cut with an ellipsis instead of wrapping.
                            name.overflowMode = TextOverflowModes.Ellipsis;
                        }
                        break;
                    }

                // Bindable keys: rebind right there.
                case KeysItem kb:
                    {
                        int keys = kb.Keys.Length;
                        float kw = (w - (keys - 1) * 3) / keys;
                        for (int k = 0; k < keys; k++)
                        {
                            string key = kb.Keys[k];
                            // key is a per-iteration copy, so each button reports its own key.
                            var zone = UiKit.Button(zs, content, id + k, x + k * (kw + 3), y, kw, h, null, false, delegate { kb.On(key); });
                            // Multi-character key names use a smaller font.
                            UiKit.Txt(zone.Img.transform, key, 0, 0, kw, h, key.Length > 1 ? 10 : 13, th.Text, TextAlignmentOptions.Center, FontStyles.Bold);
                        }
                        break;
                    }
            }
        }

        void DrawToggle(ToggleItem tg, string id, float x, float y, float w, float h)
        {
            var th = Themes.Current;
            bool on = tg.Get();
            int ts = S.ToggleStyle.Value;

            // ToggleStyle 2 is a text button with ON or OFF. Style 1 is a checkbox, and any other
            // value is a sliding switch.
            if (ts == 2)
            {
                var textBtn = UiKit.Button(zs, content, id, x, y, w, h, tg.Label, on, () => tg.Set(!tg.Get()), TextAlignmentOptions.Left, 13, 46);
                UiKit.Txt(textBtn.Img.transform, on ? "ON" : "OFF", w - 56, 0, 44, h, 11, on ? th.ActiveText : th.Sub, TextAlignmentOptions.Right, FontStyles.Bold);
                return;
            }

            var b = UiKit.Button(zs, content, id, x, y, w, h, tg.Label, false, null, TextAlignmentOptions.Left, 13, 46);
            RectTransform brt = b.Rt;
            b.Act = () => {
                // The state is read before flipping, so sparks appear only when a feature turns
                // on.
                bool wasOn = tg.Get();
                tg.Set(!wasOn);
                // a glittering pop when a feature switches ON, toggleable.
                if (!wasOn && brt != null && S.Bursts.Value && !Themes.Current.Flat)
                    Confetti.Sparks(brt.TransformPoint(new Vector3(w / 2f - 30, 0, 0)), Themes.Current.AccB, 10);
            };

            if (ts == 1)
            {
                var box = UiKit.Img(b.Img.transform, "box", w - 38, (h - 20) / 2f, 20, 20,
                    on ? Gfx.Box(20, 20, 5, th.AccA, th.AccB, 0, Color.clear, true) : Gfx.Box(20, 20, 5, th.Card, th.Card, 1.5f, th.Border, false), Color.white);
                if (on) UiKit.Img(box.transform, "check", 2, 2, 16, 16, IconSet.Get("check"), th.ActiveText);
            }
            else
            {
                var track = UiKit.Img(b.Img.transform, "track", w - 50, (h - 18) / 2f, 38, 18,
                    on ? Gfx.Box(38, 18, 9, th.AccA, th.AccB, 0, Color.clear, true) : Gfx.Box(38, 18, 9, th.Card, th.Card, 1, th.Border, false), Color.white);
                // The knob is drawn at its final place first.
                var knob = UiKit.Img(track.transform, "knob", on ? 22 : 2, 2, 14, 14, Gfx.Circle, on ? (th.Flat ? th.ActiveText : Color.white) : th.Sub);
                // Live eases this knob toward 29 when on or 9 when off.
                knobs.Add(new Knob { Rt = knob.rectTransform, Id = id, Target = on ? 29 : 9 });
                // If this id has an animated position from the last build, the knob is moved back
                // there so Live continues the slide.
                if (knobX.TryGetValue(id, out var kx)) knob.rectTransform.anchoredPosition = new Vector2(kx, knob.rectTransform.anchoredPosition.y);
            }
        }
        #endregion

        void DrawProfile(float x, float y, float w, float h)
        {
            var th = Themes.Current;
            var me = Players.Self;
            bool flatCard = th.Flat;
            // Non-flat themes draw on a gradient card, so the text uses ActiveText for contrast.
            Color nameCol = flatCard ? th.Text : th.ActiveText;
            Color subCol = flatCard ? th.Sub : th.ActiveText;

            // card
            if (flatCard)
                UiKit.Img(content, "profile", x, y, w, h, UiKit.Shape((int)w, (int)h, th.Card, th.Card, 1, th.Border, false, th.Radius - 4), Color.white);
            else
            {
                UiKit.ShadowUnder(content, x, y, w, h, 18);
                UiKit.Img(content, "profile", x, y, w, h, UiKit.Shape((int)w, (int)h, th.AccA, th.AccB, 0, Color.clear, true, 18), Color.white);
                UiKit.Img(content, "profileGloss", x, y, w, h / 2f, UiKit.Shape((int)w, (int)(h / 2f), new Color(1, 1, 1, 0.18f), new Color(1, 1, 1, 0), 0, Color.clear, false, 18), Color.white);
            }

            // avatar: ring plus a disc in the player's colour
            Color c = me != null ? me.Col : Color.white;
            UiKit.Img(content, "avatarRing", x + 12, y + 14, 56, 56, Gfx.Box(56, 56, 28, Color.white, Color.white, 0, Color.clear, false), flatCard ? Themes.Fade(th.Text, 0.18f) : new Color(1, 1, 1, 0.9f));
            UiKit.Img(content, "avatar", x + 16, y + 18, 48, 48, Gfx.Box(48, 48, 24, c, Color.Lerp(c, Color.black, 0.35f), 0, Color.clear, false), Color.white);
            // platform logo on the avatar's corner
            if (me != null) { UiKit.Img(content, "plat", x + 50, y + 52, 20, 20, Icons.Get(me.Platform), Icons.IsCustom(me.Platform) ? Color.white : nameCol); }

            // title + subline
            int ach = Achievements.Count;
            // Rank from the badge count. For example, 10 badges is at least 6 but under 15, giving
            // "Regular".
            string rank = ach >= 25 ? "Legend" : ach >= 15 ? "Veteran" : ach >= 6 ? "Regular" : "Rookie";
            UiKit.Txt(content, me != null ? me.Name : "You", x + 78, y + 14, w - 90, 24, 18, nameCol, TextAlignmentOptions.Left, FontStyles.Bold, false, true);
            UiKit.Txt(content, $"{rank} · {ach} badges · {Tracker.Fmt(Tracker.TodaySeconds)} today", x + 78, y + 38, w - 90, 16, 10, subCol);

            // showcased badges
            var shown = Achievements.Showcase;
            // Three badge slots are always drawn. An icon appears only where the showcase has an
            // entry and its id resolves.
            for (int k = 0; k < 3; k++)
            {
                float bx = x + 78 + k * 34, by = y + 62;
                UiKit.Img(content, "badgeBg" + k, bx, by, 28, 28,
                    flatCard ? Gfx.Box(28, 28, 14, Color.clear, Color.clear, 1, th.Border, false)
                             : Gfx.Box(28, 28, 14, new Color(0, 0, 0, 0.25f), new Color(0, 0, 0, 0.25f), 1.5f, new Color(1, 1, 1, 0.5f), false), Color.white);
                var a = k < shown.Count ? Achievements.ById(shown[k]) : null;
                if (a != null) UiKit.Img(content, "badge" + k, bx + 6, by + 6, 16, 16, IconSet.Get(a.Icon), flatCard ? th.Text : new Color(1f, 0.9f, 0.45f));
            }

            // Empty with no friends present, singular for one, and the count otherwise.
            UiKit.Txt(content, Social.FriendsHere.Count > 0 ? Social.FriendsHere.Count == 1 ? "1 friend here" : $"{Social.FriendsHere.Count} friends here" : "", x + 186, y + 66, w - 196, 18, 10, subCol, TextAlignmentOptions.Right);
        }

        void DrawSlider(StepItem st, string id, float x, float y, float w, float h)
        {
            var th = Themes.Current;
            var bg = UiKit.Img(content, id, x, y, w, h, UiKit.CardSprite((int)w, (int)h), Color.white);
            UiKit.Txt(bg.transform, st.Label, 10, 0, w * 0.4f, h, 12, th.Text, TextAlignmentOptions.Left);
            var val = UiKit.Txt(bg.transform, st.Get().ToString(st.Fmt), w - 52, 0, 44, h, 11, th.Light ? th.AccA : th.AccB, TextAlignmentOptions.Right, FontStyles.Bold);

            // The track runs from 42% of the width to 58 units short of the right edge, leaving
            // room for the value.
            float trackX = w * 0.42f, trackW = w - 58 - trackX;
            var track = UiKit.Img(bg.transform, "track", trackX, h / 2f - 3, trackW, 6, Gfx.Box(Mathf.Max(8, (int)trackW), 6, 3, Themes.Fade(th.Text, 0.15f), Themes.Fade(th.Text, 0.15f), 0, Color.clear, false), Color.white);
            // frac is the value's position between Min and Max, from 0 to 1.
            float frac = Mathf.InverseLerp(st.Min, st.Max, st.Get());
            var fill = UiKit.Img(bg.transform, "fill", trackX, h / 2f - 3, Mathf.Max(6, trackW * frac), 6, Gfx.Box(64, 6, 3, th.AccA, th.AccB, 0, Color.clear, true), Color.white);
            // The knob is centred on the end of the fill.
            var knob = UiKit.Img(bg.transform, "knob", trackX + trackW * frac - 8, h / 2f - 8, 16, 16, Gfx.Box(16, 16, 8, Color.white, Color.white, 1.5f, th.AccB, false), Color.white);
            // The invisible hit area reaches 8 units past each end of the track, so the extremes
            // are easy to grab.
            var drag = UiKit.Img(bg.transform, "hit", trackX - 8, 0, trackW + 16, h, Gfx.Box(8, 8, 0, Color.white, Color.white, 0, Color.clear, false), new Color(0, 0, 0, 0));

            zs.Zones.Add(new Zone { Rt = drag.rectTransform, Id = id + "drag", Drag = delegate (float u) {
                // u, taken as a fraction across the hit area, maps back onto the track. For
                // example, with trackW 100 and u 0.5: (58 - 8) / 100 = 0.5. Near the padded ends
                // it clamps to 0 or 1.
                float p = Mathf.Clamp01((u * (trackW + 16) - 8) / trackW);
                float raw = Mathf.Lerp(st.Min, st.Max, p);
                // For example, Min 0, Max 1 and Step 0.25 with raw 0.6 gives Round(2.4) * 0.25 =
                // 0.5.
                float quant = st.Step > 0 ? Mathf.Round(raw / st.Step) * st.Step : raw;   // settings round to the step
                // Drag frames that do not change the stepped value skip Set and the redraw.
                if (Mathf.Abs(quant - st.Get()) < 0.00001f) return;
                st.Set(quant);
                // Reads the value back through Get, so the fill, knob and label show the value Get
                // reports after Set.
                float newFrac = Mathf.InverseLerp(st.Min, st.Max, st.Get());
                // The fill and knob are moved in place; the slider is not rebuilt while dragging.
                UiKit.Place(fill.rectTransform, trackX, h / 2f - 3, Mathf.Max(6, trackW * newFrac), 6);
                UiKit.Place(knob.rectTransform, trackX + trackW * newFrac - 8, h / 2f - 8, 16, 16);
                val.text = st.Get().ToString(st.Fmt);
            } });
        }
    }
}
