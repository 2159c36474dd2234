/*
 * Drives the menu shell end to end the way a player would, with Unity, TextMeshPro, the Input
 * System and xUnit. The static Do helpers move the pointer hand, toggle pad buttons, step frames
 * through Driver, and find live scene objects by name, root and visible text. Each ShellTests fact
 * first reaches an unlocked game with Game.Unlocked, Game.Start or Do.Go. It then changes settings
 * through S, acts, and asserts on menu state, settings or scene objects. Most facts end with
 * Game.NoErrors. Helpers that touch a zone step the pointer away and wait afterwards, so the next
 * touch counts as a fresh entry rather than a stay.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests
{
    /// <summary>Hands, buttons and finds for the shell tests: all through the scene, as a player reaches the menu.</summary>
    static class Do
    {
        /// <summary>
        /// Read fresh on each access, so every helper and test sees the current poller instance.
        /// </summary>
        public static ControllerInputPoller Pad => ControllerInputPoller.instance;
        /// <summary>
        /// Visibility flag that every open and close assertion reads.
        /// </summary>
        public static bool Open => ElvomexMenu.Visible;

        /// <summary>Behind the gates, on a tab.</summary>
        public static void Go(string tab = null)
        {
            // Unlocking always comes first, because a tab can only be chosen once the gates are
            // passed; a null tab leaves the menu wherever unlocking put it.
            Game.Unlocked();
            if (tab != null) Menu.Tab(tab);
        }

        /// <summary>
        /// The button is held for 2 frames and then released for 2, so one Tap spans 4 frames; two
        /// Taps back to back put their presses 4 frames apart.
        /// </summary>
        public static void Tap(Action<bool> button) { button(true); Driver.Frames(2); button(false); Driver.Frames(2); }

        /// <summary>
        /// Matches a case-insensitive substring of Menu.Plain's form of each visible text, then
        /// takes the shortest raw text, so a bare label beats a longer sentence containing it. With
        /// no match, First throws, which fails the test at once.
        /// </summary>
        public static TMP_Text Text(string words) => Menu.Visible().Where(t => Menu.Plain(t.text).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => t.text.Length).First();

        /// <summary>
        /// Unity returns world corners in the order bottom-left, top-left, top-right, bottom-right.
        /// Lerping c[0] to c[3] slides along the bottom edge by fx, and half of the left edge (c[1]
        /// - c[0]) lifts the point to mid-height. fx 0.5 gives the centre; fx 0.97 gives a point
        /// near the right end of the vertical middle.
        /// </summary>
        public static Vector3 At(RectTransform rt, float fx = 0.5f)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Vector3.Lerp(c[0], c[3], fx) + (c[1] - c[0]) * 0.5f;
        }

        /// <summary>Puts the pointer (Reach ahead of the hand that doesn't hold the menu) on a point.</summary>
        public static void Point(Vector3 at) { var h = G.Hand(S.MenuHand.Value != 0); h.position = at - h.forward * S.Reach.Value; }
        /// <summary>
        /// A point one unit above the head lies outside every menu zone, so this ends any contact.
        /// </summary>
        public static void Away() => Point(G.Head.position + Vector3.up);

        /// <summary>
        /// Null when no active match exists or the match has no RectTransform, because of the as
        /// cast.
        /// </summary>
        public static RectTransform Obj(string name, string root = "EldeRa") => Find(name, root) as RectTransform;
        /// <summary>
        /// Only active objects whose top-level root has the given name are considered. With
        /// FindObjectsSortMode.None, duplicate names give whichever match is enumerated first.
        /// </summary>
        public static Transform Find(string name, string root = "EldeRa") => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .FirstOrDefault(r => r.name == name && r.gameObject.activeInHierarchy && r.root.name == root);

        /// <summary>
        /// Contact lasts 2 frames, then the pointer leaves and 12 frames pass so the next press
        /// starts outside any zone.
        /// </summary>
        public static void Press(RectTransform rt) { Point(At(rt)); Driver.Frames(2); Away(); Driver.Frames(12); }
        public static void Press(string name) => Press(Obj(name));

        /// <summary>Turns pages with the pager's next arrow until the words show.</summary>
        public static void Seek(string words) { for (int i = 0; i < 12 && !Menu.Texts().Contains(words); i++) Menu.Touch(">"); }

        /// <summary>Holds the finger on a slider's track at a fraction of its hit area.</summary>
        public static void Slide(string label, float fx)
        {
            // The track is the "hit" child of the label's parent row, and fx picks the point along
            // it that sets the value. A single frame of contact is held before leaving.
            Point(At((RectTransform)Text(label).transform.parent.Find("hit"), fx));
            Driver.Frame();
            Away(); Driver.Frames(12);
        }

        /// <summary>The header's subtitle: the page title or breadcrumb.</summary>
        public static string Sub => Menu.Texts().FirstOrDefault(t => t.EndsWith("v2.5.6") && !t.StartsWith("v")) ?? "";

        /// <summary>
        /// Joins the texts of every active label under the ElvomexToasts root with " | ", giving an
        /// empty string when no toast shows, so Contains and DoesNotContain checks can be run on
        /// it.
        /// </summary>
        public static string Toasted => string.Join(" | ", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == "ElvomexToasts").Select(t => t.text));
    }

    /// <summary>
    /// Each fact runs on its own, and the settings it changes through S are written directly before
    /// the menu is driven.
    /// </summary>
    public class ShellTests
    {
        /// <summary>
        /// Shorthand so the tests can set controller buttons and sticks directly.
        /// </summary>
        static ControllerInputPoller Pad => Do.Pad;

        // ------------------------------------------------------------ opening and closing

        [Fact]
        public void ClassicOpensByHoldTapOrDoubleTapOnTheChosenButtonAndHand()
        {
            // No tab is given, so the menu stays wherever unlocking leaves it.
            Do.Go();
            Action<bool> y = v => Pad.leftControllerSecondaryButton = v;
            // In the starting mode, holding the secondary button keeps the menu open for as long
            // as it is held, and releasing it closes the menu.
            y(true); Driver.Frames(20);
            Assert.True(Do.Open);
            y(false); Driver.Frames(20);
            Assert.False(Do.Open);

            S.OpenMode.Value = 1;                                   // tap toggles
            Do.Tap(y); Driver.Frames(20); Assert.True(Do.Open);
            Do.Tap(y); Driver.Frames(20); Assert.False(Do.Open);

            S.OpenMode.Value = 2;                                   // two taps within 0.35 s
            Do.Tap(y); Driver.Frames(30); Assert.False(Do.Open);   // too slow for a double tap
            // Two Taps back to back put their presses 4 frames apart, close enough to count as a
            // double tap.
            Do.Tap(y); Do.Tap(y); Driver.Frames(20); Assert.True(Do.Open);
            Do.Tap(y); Do.Tap(y); Driver.Frames(20); Assert.False(Do.Open);

            S.OpenMode.Value = 0; S.OpenButton.Value = 1;           // X / A
            // Once the open button is switched, the secondary button no longer opens the menu; it
            // is released only after the check.
            y(true); Driver.Frames(20); Assert.False(Do.Open); y(false);
            Pad.leftControllerPrimaryButton = true; Driver.Frames(20); Assert.True(Do.Open);
            Pad.leftControllerPrimaryButton = false; Driver.Frames(20);

            S.MenuHand.Value = 1;                                   // right hand holds the menu
            Pad.rightControllerPrimaryButton = true; Driver.Frames(20);
            Assert.True(Do.Open);
            // With the right hand holding it, the anchor sits on the positive x side and above
            // G.Hand(false)'s position.
            Assert.True(ElvomexMenu.AnchorPos.x > 0.1f && ElvomexMenu.AnchorPos.y > G.Hand(false).position.y);
            Game.NoErrors();
        }

        /// <summary>
        /// Watch mode replaces the button gesture: the menu opens only by pressing the watch's
        /// "face" object.
        /// </summary>
        [Fact]
        public void WatchModeOpensAndClosesByTouchingTheWatch()
        {
            Do.Go();
            S.Mode.Value = 1; Driver.Frames(5);
            Assert.False(Do.Open);
            var watch = Do.Obj("face", "ElvomexWatch");
            Assert.NotNull(watch);
            Do.Press(watch); Driver.Frames(20);
            Assert.True(Do.Open);
            // The menu projects from exactly the watch face, and its anchor rises more than
            // HoloHeight above it.
            Assert.Equal(WatchFace.Pos, ElvomexMenu.EmitterPos);
            Assert.True(ElvomexMenu.AnchorPos.y > WatchFace.Pos.y + S.HoloHeight.Value);
            Do.Press(watch); Driver.Frames(30);
            Assert.False(Do.Open);
            Game.NoErrors();
        }

        [Fact]
        public void HoloProjectorOpensPalmUpWithTheButtonAndClosesPalmDown()
        {
            Do.Go("Modes");
            Do.Seek("Calibrate palm");
            Menu.Touch("Calibrate palm");                           // palm held flat: the hand's up axis
            Assert.Equal("0,1,0", S.PalmAxis.Value);
            Menu.Touch("<");
            // Two touches on "Mode" must leave the setting at 2, the projector mode asserted next.
            Menu.Touch("Mode"); Menu.Touch("Mode");
            Assert.Equal(2, S.Mode.Value);
            // Closed with the Tab key so that the palm checks below start from a hidden menu.
            Menu.Key(Key.Tab); Driver.Frames(30);
            Assert.False(Do.Open);

            Action<bool> y = v => Pad.leftControllerSecondaryButton = v;
            var hand = G.Hand(true);
            // A 170 degree roll about z turns the calibrated up axis almost straight down.
            hand.rotation = Quaternion.Euler(0, 0, 170);            // palm down: the button does nothing
            Do.Tap(y); Driver.Frames(30); Assert.False(Do.Open);
            hand.rotation = Quaternion.Euler(0, 0, 30);             // within the 50 degree tilt
            Do.Tap(y); Driver.Frames(30); Assert.True(Do.Open);
            Assert.True(Vector3.Distance(ElvomexMenu.EmitterPos, hand.position) < 0.05f);
            Do.Tap(y); Driver.Frames(30); Assert.False(Do.Open);   // pressing again closes
            Do.Tap(y); Driver.Frames(30); Assert.True(Do.Open);
            // Turning the palm down closes the menu on its own, without any button.
            hand.rotation = Quaternion.Euler(0, 0, 170); Driver.Frames(30);
            Assert.False(Do.Open);
            Game.NoErrors();
        }

        [Fact]
        public void TabKeyTogglesAndPinKeepsTheMenuWhereItIs()
        {
            // Tab opens the menu without a controller gesture.
            Do.Go();
            Menu.Key(Key.Tab); Driver.Frames(20);
            Assert.True(Do.Open);
            Do.Press("pin");
            Assert.True(S.Pinned);
            var at = ElvomexMenu.AnchorPos;
            // The hand moves in the same step as the Tab key, so a menu that followed the hand
            // would change AnchorPos; exact equality proves it stayed put.
            Menu.Key(Key.Tab); G.Hand(true).position += Vector3.right; Driver.Frames(20);
            Assert.True(Do.Open);                                   // pinned: stays, where it was
            Assert.Equal(at, ElvomexMenu.AnchorPos);
            Do.Press("pin");
            Assert.False(S.Pinned);
            Driver.Frames(20);
            Assert.False(Do.Open);                                  // unpinning closes it
            Game.NoErrors();
        }

        // ------------------------------------------------------------ input

        [Fact]
        public void FingerPressesOnEnteringAZoneAfterTheCooldownAndDragsSliders()
        {
            // Presses are made purely by moving the pointer into a zone; there is no button.
            Do.Go("Accessibility");
            var buzz = GorillaTagger.Instance.vibrations;
            buzz.Clear();
            // One frame inside the row is enough to register the press.
            Do.Point(Do.At(Do.Text("Type").rectTransform)); Driver.Frame();
            Assert.Equal(1, S.ColorBlind.Value);
            Assert.Contains(buzz, v => !v.left);                    // the pointer hand buzzes
            Driver.Frames(20);
            Assert.Equal(1, S.ColorBlind.Value);                    // staying inside presses once
            // Leaving and re-entering is required before the same zone can fire again.
            Do.Away(); Driver.Frame();
            Do.Point(Do.At(Do.Text("Color-blind-safe").rectTransform)); Driver.Frame();
            Assert.True(S.SafeBadges.Value);
            // This zone is entered only one frame after the previous press, so it is ignored.
            Do.Point(Do.At(Do.Text("High contrast").rectTransform)); Driver.Frame();
            Assert.False(S.HighContrast.Value);                     // 0.18 s cooldown
            Do.Away(); Driver.Frames(12);
            Do.Point(Do.At(Do.Text("High contrast").rectTransform)); Driver.Frame();
            Assert.True(S.HighContrast.Value);
            Do.Away(); Driver.Frames(12);

            // Judging by the asserts, the track maps 0 to 1.5: fx 0.97 gives about 1.455, which
            // rounds to the 0.1 step at the top, 1.5.
            Do.Slide("Strength", 0.97f);
            Assert.Equal(1.5f, S.CbStrength.Value, 3);
            // The pointer is not taken away, so the finger stays on the track for the rest of the
            // test.
            Do.Point(Do.At((RectTransform)Do.Text("Strength").transform.parent.Find("hit"), 0.5f)); Driver.Frames(2);
            Assert.Equal(0.8f, S.CbStrength.Value, 3);              // 0.75 rounded to the 0.1 step
            Assert.True(Menu.Shows("0.8"));
            Game.NoErrors();
        }

        [Fact]
        public void MouseClicksAndDragsOnTheDesktopView()
        {
            Do.Go("Accessibility");
            var cam = G.Cam;
            // The row centre is projected through the desktop camera to place the mouse cursor.
            Mouse.current.SetPosition(cam.WorldToScreenPoint(Do.At(Do.Text("Type").rectTransform)));
            // Holding the button for 5 frames still yields a single press.
            Mouse.current.SetButton(0, true); Driver.Frames(5);
            Mouse.current.SetButton(0, false); Driver.Frames(3);
            Assert.Equal(1, S.ColorBlind.Value);                    // one press per click
            // fx 0.03 gives 0.03 × 1.5 = 0.045, which rounds to 0 at the 0.1 step.
            Mouse.current.SetPosition(cam.WorldToScreenPoint(Do.At((RectTransform)Do.Text("Strength").transform.parent.Find("hit"), 0.03f)));
            Mouse.current.SetButton(0, true); Driver.Frames(3);
            Assert.Equal(0f, S.CbStrength.Value, 3);
            Mouse.current.SetButton(0, false); Driver.Frames(3);
            Game.NoErrors();
        }

        [Fact]
        public void StickTurnsPagesClampedAtTheEnds()
        {
            Do.Go("Accessibility");                                 // three pages
            // Pushing up on the first page has nothing to turn back to.
            Pad.leftControllerPrimary2DAxis = new Vector2(0, 0.9f); Driver.Frames(3);
            Assert.True(Menu.Shows("Color-blind-safe"));            // up on the first page stays
            // The stick is recentred so the next push counts as a new input.
            Pad.leftControllerPrimary2DAxis = Vector2.zero; Driver.Frame();
            Pad.leftControllerPrimary2DAxis = new Vector2(0, -0.9f); Driver.Frames(3);
            Assert.True(Menu.Shows("Text size"));
            Driver.Frames(20);
            Assert.True(Menu.Shows("Text size"));                   // first repeat waits 0.45 s
            Driver.Frames(20);
            Assert.True(Menu.Shows("Reduce motion"));
            // The right stick also turns pages; 40 frames of full push cannot go past the end.
            Pad.rightControllerPrimary2DAxis = new Vector2(0, -1); Driver.Frames(40);
            Assert.True(Menu.Shows("Reduce motion"));               // clamped at the last page
            Game.NoErrors();
        }

        // ------------------------------------------------------------ tabs, layouts, pages

        [Fact]
        public void TabSectionsTurnWithTheArrowsAndOnlyTheModsTabStartsTheNotice()
        {
            Do.Go();
            Menu.Open();
            // The tab arrows step through five sections; one step down shows the second section,
            // "Voice".
            Do.Press("tabDown");
            Assert.True(Menu.Shows("Voice") && Menu.Shows("2/5"));
            // From section 2, one step up reaches section 1 and a second wraps round to section 5.
            Do.Press("tabUp"); Do.Press("tabUp");                   // wraps to the last section
            Assert.True(Menu.Shows("5/5"));
            Menu.Touch("Mods");
            // Touching Mods opens the notice in place of the tab's content.
            Assert.True(Consent.MoveFlow && Menu.Shows("Lobby Restrictions") == false && Menu.Shows("We are NOT responsible"));
            Menu.Touch("Not now");
            Assert.False(Consent.MoveFlow);
            Assert.StartsWith("Home", Do.Sub);
            Game.NoErrors();
        }

        [Fact]
        public void EveryLayoutDrawsTabsThatOpen()
        {
            Do.Go();
            Menu.Open();
            // Every MenuLayout value is tried, and the failure message names the layout and the
            // subtitle it reached.
            foreach (MenuLayout l in Enum.GetValues(typeof(MenuLayout)))
            {
                S.LayoutOverride.Value = (int)l;
                ElvomexMenu.SetTab(0); Driver.Frames(2);
                // Grid and Wheel reach a tab through the launcher and "app1", Minimal through
                // "tabNext", the rest through "tab1"; every route must land on Players.
                if (l == MenuLayout.Grid || l == MenuLayout.Wheel)
                {
                    Do.Press("launcher");                           // the grid icon goes back to the apps
                    Assert.StartsWith("Apps", Do.Sub);
                    Do.Press("app1");
                }
                else Do.Press(l == MenuLayout.Minimal ? "tabNext" : "tab1");
                Assert.True(Do.Sub.StartsWith("Players"), l + ": " + Do.Sub);
            }
            Game.NoErrors();
        }

        [Fact]
        public void SubPagesStackWithABreadcrumbAndBack()
        {
            Do.Go("Style");
            Do.Seek("Theme editor");
            Menu.Touch("Theme editor");
            // The breadcrumb joins the root and the current page with two spaces, a slash and two
            // spaces.
            Assert.StartsWith("Style  /  Theme editor", Do.Sub);
            Do.Seek("Save as new theme");
            Menu.Touch("Save as new");
            Menu.Touch("Rename Theme #1");
            Assert.StartsWith("Style  /  Rename theme", Do.Sub);      // the root, then the current page
            Menu.Touch("Back");
            Menu.Touch("Back");
            Assert.StartsWith("Style", Do.Sub);
            Assert.True(Menu.Shows("Preset"));                      // back at the root's first page
            Game.NoErrors();
        }

        [Fact]
        public void PagerArrowsWrapJumpsClampAndDotsFollow()
        {
            Do.Go("Accessibility");
            // Dot widths mark the page: 18 for the active dot, 6 for the others.
            Assert.Equal(18f, Do.Obj("dot0").sizeDelta.x);          // the active dot is the wide one
            Menu.Touch(">");
            Assert.Equal(18f, Do.Obj("dot1").sizeDelta.x);
            Assert.Equal(6f, Do.Obj("dot0").sizeDelta.x);

            Menu.Tab("Style");                                      // eight pages: jump buttons
            Menu.Touch("<");
            Assert.True(Menu.Shows("Reset menu style"));            // wraps to the last page
            Menu.Touch(">");
            Assert.True(Menu.Shows("Pure black and white"));
            Menu.Touch(">>");
            Assert.True(Menu.Shows("Reset menu style"));            // +10 stops at the end
            Menu.Touch("<<");
            Assert.True(Menu.Shows("Pure black and white"));
            Game.NoErrors();
        }

        [Fact]
        public void PageStripScrollsAndPicks()
        {
            Do.Go("Style");
            // The Topbar layout is set while on the tab, so the page strip appears once the theme
            // list is built.
            S.LayoutOverride.Value = (int)MenuLayout.Topbar;       // a strip row of three with arrows
            Do.Seek("Theme editor");
            Menu.Touch("Theme editor");
            Assert.True(Menu.Shows("No themes"));
            // Four themes are saved, one more than the three the strip row can show.
            for (int i = 0; i < 4; i++) { Do.Seek("Save as new theme"); Menu.Touch("Save as new"); }
            // At first strip0 to strip2 show; after one scroll right, strip3 appears and strip0 is
            // gone.
            Assert.True(Do.Obj("strip0") != null && Do.Obj("strip3") == null);
            Do.Press("stripR");
            Assert.True(Do.Obj("strip3") != null && Do.Obj("strip0") == null);
            Menu.Touch("Theme #2");
            // The index is zero-based, so "Theme #2" is index 1.
            Assert.Equal(1, S.CustomTheme.Value);
            Assert.Contains("Theme #2", Menu.Texts());              // Active
            Game.NoErrors();
        }

        // ------------------------------------------------------------ search, undo, quick panel

        [Fact]
        public void SearchFindsSettingsByTabWithoutTheMovementNotice()
        {
            Do.Go();
            Menu.Open();
            Do.Press("search");
            Assert.StartsWith("Home  /  Search", Do.Sub);
            // One letter only gives the "at least 2 letters" hint.
            Menu.Touch("H");
            Assert.True(Menu.Shows("Type at least 2 letters"));
            Menu.Touch("U");
            Assert.False(Consent.Needed);                           // building the Mods page starts nothing
            var t = Menu.Texts();
            // Results are grouped under tab headers, so HUD appears after the HOME header.
            Assert.True(t.IndexOf("HOME") >= 0 && t.IndexOf("HUD") > t.IndexOf("HOME"));
            bool hud = S.HudOn.Value;
            Menu.Touch("HUD");
            Assert.NotEqual(hud, S.HudOn.Value);                    // a result works in place
            // "HUZQ" matches nothing.
            Menu.Touch("Z"); Menu.Touch("Q");
            Assert.True(Menu.Shows("Nothing found"));
            Game.NoErrors();
        }

        [Fact]
        public void UndoRevertsOnlyTheUsersOwnChanges()
        {
            // Game.Start is used instead of Do.Go so the user accepts the terms by touch, and the
            // undo checks later show that this is not reverted.
            Game.Start();                                           // the terms accepted by the user
            Menu.Open();
            // The test waits 2.1 seconds before touching each of the three consent pages' buttons.
            for (int p = 0; p < 3; p++) { Driver.Seconds(2.1f); Menu.Touch(p < 2 ? "Accept" : "I understand"); }
            License.Now = License.State.Valid;
            Menu.Touch("Skip");
            Menu.Tab("Accessibility");
            Menu.Touch("High contrast");
            Driver.Seconds(3);                                      // achievements and stats are written meanwhile
            Assert.NotEqual("", S.Achieved.Value);
            Assert.True(Do.Obj("undo").Find("icon").GetComponent<UnityEngine.UI.Image>().sprite.texture.GetPixel(11, 35).a > 0.5f);   // the arrowhead
            Do.Press("undo");
            Assert.False(S.HighContrast.Value);
            // The count reaching 0 shows that the stack held only the contrast change, not the
            // achievements and stats written during the wait.
            Assert.Equal(0, Undo.Count);
            Menu.Tab("Tools");
            Menu.Touch("Auto-rejoin");
            Assert.True(Menu.Shows("1 saved"));
            Menu.Touch("Undo last change");
            Assert.False(S.AutoRejoin.Value);
            Menu.Touch("Undo last change");                         // nothing left: the terms stay accepted
            Assert.False(Consent.LaunchNeeded);
            Assert.NotEqual("", S.Achieved.Value);
            Game.NoErrors();
        }

        [Fact]
        public void QuickPanelPinsTogglesToHome()
        {
            Do.Go("Home");
            Do.Seek("Edit quick panel");
            Menu.Touch("Edit quick panel");
            Menu.Touch("Icons beside names");
            // A pin is stored as the tab name, a slash and the label.
            Assert.Equal("Nametags/Icons beside names", S.Quick.Value);
            Assert.True(Menu.Shows("pinned"));
            Menu.Touch("Back");
            Driver.Seconds(1);
            Assert.False(Consent.Needed);                           // no movement notice from building Mods
            Do.Seek("Icons beside names");
            bool was = S.TagIcons.Value;
            Menu.Touch("Icons beside names");
            Assert.NotEqual(was, S.TagIcons.Value);
            Menu.Touch("Edit quick panel");
            Menu.Touch("Icons beside names");                       // unpin
            // Unpinning the only entry leaves an empty string.
            Assert.Equal("", S.Quick.Value);
            Game.NoErrors();
        }

        // ------------------------------------------------------------ tour, toasts, intro, 3D

        [Fact]
        public void TourStepsToDoneAndReplaysFromTools()
        {
            Game.Unlocked();
            // With the tour marked undone, opening the menu starts it at step 1 of 6.
            S.TourDone.Value = false;                      // a first run
            Menu.Open();
            Assert.True(Menu.Shows("Welcome!") && Menu.Shows("1 / 6"));
            // Five "Next" touches move from step 1 to step 6.
            for (int i = 0; i < 5; i++) Menu.Touch("Next");
            Assert.True(Menu.Shows("That's it"));
            Menu.Touch("Done");
            Assert.True(S.TourDone.Value);
            // Once the tour is done, its "Skip" control is gone.
            Assert.False(Menu.Shows("Skip"));
            Menu.Tab("Tools");
            Do.Seek("Replay the tour");
            Menu.Touch("Replay the tour");
            Assert.True(Menu.Shows("Welcome!"));
            Menu.Touch("Skip");
            Assert.True(S.TourDone.Value && !Menu.Shows("Welcome!"));
            Game.NoErrors();
        }

        [Fact]
        public void ToastsShowInFrontAndFade()
        {
            Do.Go("Alerts");
            Do.Seek("Send a test alert");
            Menu.Touch("Send a test alert");
            Assert.Contains("Test alert", Do.Toasted);
            var card = Do.Obj("ElvomexToasts", "ElvomexToasts");
            var head = G.Cam.transform;
            // The dot product is the toast's distance ahead along the view direction, which must
            // exceed 0.5.
            Assert.True(Vector3.Dot(card.position - head.position, head.forward) > 0.5f);
            Driver.Seconds(5);
            Assert.DoesNotContain("Test alert", Do.Toasted);
            Game.NoErrors();
        }

        [Fact]
        public void IntroPlaysOnFirstOpenAndFromStyle()
        {
            Do.Go();
            Menu.Open();
            Assert.True(Do.Obj("fx").childCount > 0);              // the splash on the effects layer
            Driver.Seconds(4);
            Assert.Equal(0, Do.Obj("fx").childCount);
            // The menu is closed with Tab and reopened, and no splash plays the second time.
            Menu.Key(Key.Tab); Driver.Frames(30); Menu.Open();
            Assert.Equal(0, Do.Obj("fx").childCount);              // once per session
            Menu.Tab("Style");
            Do.Seek("Intro scene");
            Menu.Touch("Intro scene");
            Menu.Touch("Mountains");
            Assert.Equal(1, S.IntroScene.Value);
            Menu.Tab("Style");
            Do.Seek("Play intro");
            Menu.Touch("Play intro");
            Assert.True(Do.Obj("fx").childCount > 0);
            Game.NoErrors();
        }

        [Fact]
        public void ThreeDBodyLiftsButtonsThatDipWhenPressed()
        {
            // The 3D body is on by default here, shown by the chassis object being present.
            Do.Go("Accessibility");
            Assert.NotNull(Do.Find("ElvomexChassis"));
            var row = (RectTransform)Do.Text("Color-blind-safe").transform.parent;
            Assert.Equal(-7f, row.localPosition.z, 3);              // lifted 7 x depth
            Do.Point(Do.At(row)); Driver.Frames(3);
            // The row is looked up again because the press rebuilt the menu, replacing the earlier
            // object.
            row = (RectTransform)Do.Text("Color-blind-safe").transform.parent;
            Assert.True(row.localPosition.z > -5f);                 // dipped after the rebuild the press caused
            Driver.Frames(30);
            // After 30 frames the row has risen back to its full lift.
            Assert.Equal(-7f, row.localPosition.z, 3);
            Do.Away(); Driver.Frames(12);
            // Turning off "3D menu" removes the chassis from the scene.
            Menu.Tab("Style"); Do.Seek("3D menu"); Menu.Touch("3D menu");
            Assert.Null(Do.Find("ElvomexChassis"));
            Game.NoErrors();
        }
    }
}
