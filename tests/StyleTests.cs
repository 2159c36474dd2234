/*
 * Drives the Style, Modes and Accessibility tabs through their own menu items, then checks each
 * change against theme state, settings values and the scene objects that draw the menu. Most tests
 * open a tab with Do.Go, reach items through the Set helper and end with Game.NoErrors. Set cycles
 * a choice item by tapping it a fixed number of times, so each tap count is picked to land on a
 * named value. Slider positions of 0.02 and 0.97 push a setting toward its low or high end.
 * Driver.Frame, Frames and Seconds advance time wherever an effect only shows on later frames.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests
{
    /// <summary>The Style, Modes and Accessibility tabs, set through their own items.</summary>
    public class StyleTests
    {
        /// <summary>
        /// Runs Do.Seek on the label once, then taps it `times` times, so the count selects a value
        /// by its position in the item's cycle: Set("Background", 2) moves two steps, which the
        /// test notes as Preset, None, Dots. With times at 0 it only seeks.
        /// </summary>
        static void Set(string label, int times = 1) { Do.Seek(label); for (int i = 0; i < times; i++) Menu.Touch(label); }
        /// <summary>
        /// The null-conditional makes a missing object yield null rather than throw, which lets
        /// tests assert that an image is absent.
        /// </summary>
        static Image Img(string name) => Do.Obj(name)?.GetComponent<Image>();

        /// <summary>
        /// The background sprite is captured before the preset tap, so the reference check shows
        /// that it was replaced. The palette tap then changes AccA while the preset name stays
        /// Nebula, which shows that palettes recolour without switching the preset.
        /// </summary>
        [Fact]
        public void PresetsAndPalettesRecolourTheMenu()
        {
            Do.Go("Style");
            var bg = Img("bg").sprite;
            Menu.Touch("Preset");
            Assert.Equal("Nebula", Themes.Current.Name);
            Assert.True(Menu.Shows("Violet dust clouds"));           // its blurb
            Assert.NotSame(bg, Img("bg").sprite);
            var acc = Themes.Current.AccA;
            Menu.Touch("Colors");
            Assert.True(Menu.Shows(Themes.PaletteNames[1]));
            Assert.NotEqual(acc, Themes.Current.AccA);
            Assert.Equal("Nebula", Themes.Current.Name);
            Game.NoErrors();
        }

        [Fact]
        public void OverridesReplaceThePresetLook()
        {
            Do.Go("Style");
            Set("Background", 2);                           // Preset > None > Dots
            Assert.Equal(Pattern.Dots, Themes.Current.Pattern);
            Assert.NotNull(Img("pattern"));
            Menu.Touch("Corners");                                 // Sharp
            // A single Corners tap selects Sharp, which maps to a radius of 4.
            Assert.Equal(4f, Themes.Current.Radius);
            Set("Buttons", 2);
            Assert.Equal(BtnStyle.Outline, Themes.Current.Style);
            Set("Glow", 2);
            Assert.True(Themes.Current.Glow);
            Set("Gradient title", 2);
            Assert.True(Do.Text("Elvomex's Utility Menu").enableVertexGradient);
            Set("Layout", 2);                               // Top bar
            Assert.Equal(MenuLayout.Topbar, Themes.Layout);
            // Either header is accepted, so the check only shows that the top bar layout renders a
            // tab label.
            Assert.True(Menu.Shows("VOICE") || Menu.Shows("HOME"));
            Set("Button shape", 3);                                // Pill
            Assert.Equal(ButtonShape.Pill, Themes.Current.Shape);
            Set("Animated background", 3);                         // Drifting stars
            Assert.NotNull(Do.Obj("anim").GetComponent<RawImage>().texture);
            Game.NoErrors();
        }

        [Fact]
        public void BodyAndTitleFontsComeFromTheFontList()
        {
            Do.Go("Style");
            // n is the last index of the font list. The assertion expects n taps to step from
            // index 0 to that last entry.
            int n = FontLib.Names.Count - 1;
            Set("Font", n);
            Assert.Equal(FontLib.Names[n], S.MenuFont.Value);
            // The body font is read back from a rendered label, which proves the name is applied
            // to the text and not only stored.
            Assert.Equal(S.MenuFont.Value, Do.Text("Colors").font.name);
            Set("Title font", 1);
            Assert.Equal(FontLib.Names[1], S.TitleFont.Value);
            // The title font is set separately from the body font and is checked on the title text
            // itself.
            Assert.Equal(FontLib.Names[1], Do.Text("Elvomex's Utility Menu").font.name);
            Game.NoErrors();
        }

        /// <summary>
        /// Covers a custom theme's whole lifecycle. Saving creates "Theme #1" and selects it as
        /// index 0, updating rewrites its colours, renaming appends to the name, and deleting needs
        /// two taps and leaves the selection at -1.
        /// </summary>
        [Fact]
        public void ThemeEditorSavesUpdatesRenamesAndDeletes()
        {
            Do.Go("Style");
            Set("Theme editor");
            // A hue near 0 gives a background whose red channel outweighs green, and 0.5 later
            // flips that, so the colour comparisons below check each save.
            Do.Slide("Hue", 0.02f);                                // red
            Set("Save as new theme");
            Assert.Equal("Theme #1", Themes.CustomThemeList.Single().Name);
            Assert.Equal(0, S.CustomTheme.Value);
            Assert.True(Themes.Current.BgA.r > Themes.Current.BgA.g);
            Do.Seek("Hue"); Do.Slide("Hue", 0.5f);                 // cyan
            Set("Update Theme #1");
            Assert.True(Themes.Current.BgA.g > Themes.Current.BgA.r);
            Menu.Touch("Rename Theme #1");
            // Typing X and SAVE appends to the existing name, so later item labels carry the new
            // name "Theme #1X".
            Menu.Touch("X"); Menu.Touch("SAVE");
            Assert.Equal("Theme #1X", Themes.CustomThemeList.Single().Name);
            Set("Delete Theme #1X");
            Assert.Single(Themes.CustomThemeList);                 // the first tap only arms it
            Menu.Touch("Tap again to confirm");
            Assert.Empty(Themes.CustomThemeList);
            Assert.Equal(-1, S.CustomTheme.Value);
            Game.NoErrors();
        }

        [Fact]
        public void AutoThemeByTheHourOverridesThePreset()
        {
            Do.Go("Style");
            Set("Auto theme", 2);
            // One second of game time lets the auto theme pick its hour key before AutoKey is
            // read.
            Driver.Seconds(1);
            Assert.Equal("hour" + System.DateTime.Now.Hour, Themes.AutoKey);
            string auto = Themes.Current.Name;
            // Moves the preset to the name after the auto one, and the modulo wraps the last index
            // back to 0, so the preset surely differs. The unchanged Current.Name then shows that
            // the auto theme wins over the preset.
            S.Preset.Value = (System.Array.IndexOf(Themes.Names, auto) + 1) % Themes.Names.Length;
            Assert.Equal(auto, Themes.Current.Name);
            Set("Auto theme");                                     // Off: the preset again
            Driver.Seconds(1);
            // Once auto is off, the current theme follows the preset value set above.
            Assert.Equal(Themes.Names[S.Preset.Value], Themes.Current.Name);
            Game.NoErrors();
        }

        [Fact]
        public void WallpaperShowsUnderItsDim()
        {
            Do.Go("Style");
            // Builds a 4×4 solid PNG in Wallpapers.Folder so that the Wallpaper item has a file to
            // pick. The width check then ties the shown sprite to that file.
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Repeat(new Color32(200, 40, 40, 255), 16).ToArray());
            File.WriteAllBytes(Path.Combine(Wallpapers.Folder, "sky.png"), t.EncodeToPNG());
            Set("Wallpaper");
            Assert.Equal("sky.png", S.Wallpaper.Value);
            Assert.Equal(4, Img("wallpaper").sprite.texture.width);
            // 0.45 is the dim alpha before the slider is moved.
            Assert.Equal(0.45f, Img("dim").color.a, 3);
            Do.Slide("Wallpaper dim", 0.97f);
            // A slider position of 0.97 stores 0.9, so the stored value is not the raw slider
            // fraction.
            Assert.Equal(0.9f, S.WallpaperDim.Value, 3);
            // The dim image is checked only after ElvomexMenu.Refresh and a frame.
            ElvomexMenu.Refresh(); Driver.Frame();
            Assert.Equal(0.9f, Img("dim").color.a, 3);
            Game.NoErrors();
        }

        [Fact]
        public void OpenAnimationTabAndToggleStyles()
        {
            Do.Go("Style");
            Set("Open animation");                                 // Fade
            // The first Tab closes the menu and 30 frames let that finish; the second Tab reopens
            // it, so the alpha is read partway through the fade.
            Menu.Key(Key.Tab); Driver.Frames(30);
            Menu.Key(Key.Tab);
            float a = Do.Find("EldeRa").GetComponent<CanvasGroup>().alpha;
            Assert.True(a > 0f && a < 1f);
            Driver.Frames(20);
            // Twenty more frames complete the fade to full alpha.
            Assert.Equal(1f, Do.Find("EldeRa").GetComponent<CanvasGroup>().alpha, 2);

            Set("Tab style"); Driver.Frames(30);                   // Underline: a thin bar
            // With the Underline style the indicator is 3 units wide once the 30-frame transition
            // has run.
            Assert.Equal(3f, Do.Obj("indicator").sizeDelta.x, 1);
            Set("Tab style", 2);                                   // Icons only
            Assert.False(Menu.Shows("Camera"));
            // The check object appears because Shadows is on, which gives the checkbox a ticked
            // state to draw.
            Set("Toggle style");                                   // Checkbox
            Assert.NotNull(Do.Obj("check"));                       // Shadows is on
            Set("Toggle style");                                   // Glow pill
            // The glow pill style writes an "ON" label among the menu texts.
            Assert.Contains("ON", Menu.Texts());
            Game.NoErrors();
        }

        /// <summary>
        /// Shadows depend on both switches: turning 3D menu off adds a drop shadow, and turning
        /// Shadows off removes it. Sliding pages is checked by position: while it is on, the page
        /// is not yet at 180 right after "&gt;", and once it is off the page lands at 180 at once.
        /// </summary>
        [Fact]
        public void ShadowsSlidingPagesAndPointerStyles()
        {
            Do.Go("Style");
            Assert.Null(Img("dropshadow"));                        // the 3D body casts none
            Set("3D menu");
            Assert.NotNull(Img("dropshadow"));
            Set("Shadows");
            Assert.Null(Img("dropshadow"));
            Menu.Touch(">");
            Assert.NotEqual(180f, Do.Obj("content").anchoredPosition.x);   // the page slides in
            Set("Sliding pages");
            Menu.Touch(">");
            Assert.Equal(180f, Do.Obj("content").anchoredPosition.x);

            // Each Pointer tap moves one step through Ring, Laser and Sparkle trail, and each step
            // is checked on a different component. Single also requires exactly one TrailRenderer
            // in the scene.
            Set("Pointer");                                        // Ring
            Assert.True(Do.Find("ring", "ElvomexPointer").gameObject.activeSelf);
            Menu.Touch("Pointer");                                 // Laser
            Assert.True(Do.Find("ElvomexPointer", "ElvomexPointer").GetComponent<LineRenderer>().enabled);
            Menu.Touch("Pointer");                                 // Sparkle trail
            Assert.True(Object.FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None).Single().emitting);
            Game.NoErrors();
        }

        [Fact]
        public void ClickSoundsAndHapticPatternsFollowThePointerHand()
        {
            Do.Go("Style");
            var taps = GorillaTagger.Instance.offlineVRRig.handTaps;
            var buzz = GorillaTagger.Instance.vibrations;
            Set("Haptic pattern", 3);                              // Strong
            // Only right-hand taps are expected, because the pointer hand in this setup is not the
            // left one.
            Assert.Contains(taps, t => !t.isLeftHand);             // the game's own tap sound
            buzz.Clear(); taps.Clear();
            Menu.Touch("Haptic pattern");                          // Buzz
            // The first vibration recorded after clearing must match the Buzz pattern as a whole
            // tuple.
            Assert.Equal((false, 0.35f, 0.05f), buzz[0]);
            Set("Click sounds", 1);                                // Soft: the embedded clip
            Menu.Touch("Haptic pattern");
            Assert.Equal("soft", Game.Played().Last());
            // Six taps from Soft reach Silent, and with taps cleared first, no tap is recorded
            // afterwards.
            Set("Click sounds", 6);                                // Silent
            taps.Clear();
            Menu.Touch("Haptic pattern");
            Assert.Empty(taps);
            // After Haptics is toggled off, touching the item again records no vibration at all.
            Set("Haptics");                                        // the behaviour switch
            buzz.Clear();
            Menu.Touch("Haptics");
            Assert.Empty(buzz);
            Game.NoErrors();
        }

        [Fact]
        public void LanguageTranslatesTabsAndHeaders()
        {
            Do.Go("Style");
            Set("Language");
            // One tap sets language index 1, and tab names and the sub-header then read in
            // Spanish.
            Assert.Equal(1, S.Lang.Value);
            Assert.True(Menu.Shows("Estilo") && Menu.Shows("Cámara"));
            Assert.StartsWith("Estilo", Do.Sub);
            Game.NoErrors();
        }

        [Fact]
        public void LiquidGlassSeesTheWorldThroughFrost()
        {
            Do.Go("Style");
            // Tapping the preset as many times as the index of "Liquid Glass" assumes the cycle
            // starts at index 0.
            Set("Preset", System.Array.IndexOf(Themes.Names, "Liquid Glass"));
            Assert.True(Themes.Current.LiquidGlass);
            Assert.NotNull(Img("glassFrost"));                     // Frosted by default
            Driver.Frames(5);
            // Exactly one active GlassView is required. In frosted mode it shows GlassCam.Texture,
            // and in see-through mode its texture is null.
            var view = Object.FindObjectsByType<GlassView>(FindObjectsSortMode.None).Single(v => v.gameObject.activeInHierarchy);
            Assert.Same(GlassCam.Texture, view.texture);
            Set("Liquid glass: see-through");
            Driver.Frames(2);
            view = Object.FindObjectsByType<GlassView>(FindObjectsSortMode.None).Single(v => v.gameObject.activeInHierarchy);
            Assert.Null(view.texture);                             // the average colour instead
            // Two taps on frost reach Clear, which removes the frost image.
            Set("Liquid glass: frost", 2);                         // Clear
            Assert.Null(Img("glassFrost"));
            Game.NoErrors();
        }

        [Fact]
        public void BehaviourSettingsShapeAndPlaceTheMenu()
        {
            Do.Go("Style");
            Do.Seek("Menu size");
            Do.Slide("Menu size", 0.97f);
            // 0.97 on Menu size stores 1.4, and the panel's local scale is 0.001 times that, which
            // gives 0.0014.
            Assert.Equal(1.4f, S.Scale.Value, 3);
            Assert.Equal(0.0014f, Do.Find("EldeRa").localScale.x, 5);
            Do.Slide("Opacity", 0.02f);
            // The lowest slider positions store the minimum values: 0.3 for opacity and 0 for
            // reach.
            Assert.Equal(0.3f, S.Opacity.Value, 3);
            Do.Slide("Height (Classic)", 0.97f);
            Do.Slide("Pointer reach", 0.02f);
            Assert.Equal(0f, S.Reach.Value, 3);
            Set("Open button"); Set("Menu hand"); Set("Open with (Classic)");
            // A single tap each moves the three choice items from 0 to 1.
            Assert.True(S.OpenButton.Value == 1 && S.MenuHand.Value == 1 && S.OpenMode.Value == 1);
            Set("Show pointer");
            Assert.Null(Do.Find("ElvomexPointer", "ElvomexPointer"));
            Set("Animations");
            // With animations off, the close and reopen on two quick Tabs happen at once, so the
            // menu is open right away.
            Assert.False(S.Anim);
            Menu.Key(Key.Tab); Menu.Key(Key.Tab);                  // closes, then opens at once
            Assert.True(Do.Open);
            Menu.Key(Key.Tab);
            // Holding the primary button for two frames and then releasing it forms one tap, which
            // reopens the menu under the open button, hand and mode chosen above.
            Pad().rightControllerPrimaryButton = true; Driver.Frames(2);
            Pad().rightControllerPrimaryButton = false; Driver.Frames(2);    // tap with A on the right hand
            Assert.True(Do.Open);
            var hand = G.Hand(false);
            // With Height (Classic) pushed near its top, the anchor is expected 0.35 above the
            // hand returned by G.Hand(false).
            Assert.Equal(hand.position.y + 0.35f + 0f, ElvomexMenu.AnchorPos.y, 2);
            Game.NoErrors();
        }

        /// <summary>
        /// Tests press controller buttons by setting fields on this shared poller instance.
        /// </summary>
        static ControllerInputPoller Pad() => ControllerInputPoller.instance;

        [Fact]
        public void PalmLockTurnsThePanelWithTheHandAndSmoothFollowEases()
        {
            Do.Go();
            var hand = G.Hand(true);
            // Holding the left secondary button for 20 frames opens the panel on that hand before
            // the wrist is rolled.
            Pad().leftControllerSecondaryButton = true; Driver.Frames(20);
            hand.rotation = Quaternion.Euler(0, 0, 40); Driver.Frame();
            // A 40° roll must swing the anchor more than 0.05 to the hand's left, which shows that
            // palm lock turns the panel with the hand.
            Assert.True(ElvomexMenu.AnchorPos.x < hand.position.x - 0.05f);   // the lock swung it round with the palm
            Pad().leftControllerSecondaryButton = false; Driver.Frames(20);
            hand.rotation = Quaternion.identity;

            S.PalmLock.Value = false;                              // followed, smoothed
            Pad().leftControllerSecondaryButton = true; Driver.Frames(20);
            var was = ElvomexMenu.AnchorPos;
            hand.position += Vector3.right * 0.2f; Driver.Frame();
            float moved = ElvomexMenu.AnchorPos.x - was.x;
            // With smoothing on, a 0.2 step moves the anchor only part of the way in one frame,
            // between 0.01 and 0.15.
            Assert.True(moved > 0.01f && moved < 0.15f);
            S.Smooth.Value = false;
            hand.position += Vector3.right * 0.2f; Driver.Frame();
            // With smoothing off, the anchor matches the hand in the same frame.
            Assert.Equal(hand.position.x, ElvomexMenu.AnchorPos.x, 3);
            Game.NoErrors();
        }

        [Fact]
        public void ResetMenuStyleNeedsTwoTaps()
        {
            Do.Go("Style");
            // Touching Preset once sets it to 1, which gives the reset something to undo.
            Menu.Touch("Preset"); Menu.Touch("Corners");
            Set("Reset menu style");
            // The first tap only arms the reset, so the preset is still 1 until the confirm tap,
            // which restores preset 0 and corners -1.
            Assert.Equal(1, S.Preset.Value);
            Menu.Touch("Tap again to confirm");
            Assert.Equal(0, S.Preset.Value);
            Assert.Equal(-1, S.Corners.Value);
            Game.NoErrors();
        }

        // ------------------------------------------------------------ Modes tab

        [Fact]
        public void ModesTabSetsTheHologramAndTheWatch()
        {
            Do.Go("Modes");
            // One Mode tap selects mode 1, shown as Watch.
            Menu.Touch("Mode");                                    // Watch: the menu stays open on Tab
            Assert.Equal(1, S.Mode.Value);
            Assert.True(Menu.Shows("Watch"));
            Set("Tint", 2);                                 // Green
            // Two Tint taps select green. The hologram colour is the parsed hex, and the theme's
            // AccB green channel follows it.
            Assert.Equal(Themes.H("#4ADE80"), Themes.HoloColor);
            Assert.Equal(Themes.HoloColor.g, Themes.Current.AccB.g, 3);
            Assert.True(Do.Find("scan").gameObject.activeSelf);
            Menu.Touch("Scanlines");
            // The null-coalescing treats a missing scan object as off, so the check passes whether
            // scanlines are hidden or removed.
            Assert.False(Do.Find("scan", "EldeRa")?.gameObject.activeSelf ?? false);
            Assert.True(Object.FindObjectsByType<HoloBeam>(FindObjectsSortMode.None).Any());
            Do.Seek("Projection height"); Do.Slide("Projection height", 0.97f);
            Driver.Frames(30);
            // At full projection height the anchor sits 0.3 above the watch face plus half the
            // menu's world height, after 30 frames to settle.
            Assert.Equal(WatchFace.Pos.y + 0.3f + ElvomexMenu.HalfHeightWorld, ElvomexMenu.AnchorPos.y, 2);
            Set("Palm tilt allowed");
            Do.Slide("Palm tilt allowed", 0.02f);
            // The low end of the palm tilt slider stores 20 degrees.
            Assert.Equal(20f, S.PalmAngle.Value);

            Set("24-hour clock");
            Assert.Matches(@"^\d\d:\d\d$", Watch.Time());
            Set("Date format", 3);
            // Three Date format taps give the ISO year-month-day form, compared against today's
            // local date.
            Assert.Equal(System.DateTime.Now.ToString("yyyy-MM-dd"), Watch.Date());
            Set("Analog face");
            Driver.Frames(2);
            Assert.NotNull(Do.Find("tick", "ElvomexWatch"));
            Do.Slide("Watch size", 0.97f);
            Driver.Frames(2);
            // Watch size near its top gives a scale of 0.0007, and Watch height puts the face 0.1
            // above the hand.
            Assert.Equal(0.0007f, Do.Find("ElvomexWatch", "ElvomexWatch").localScale.x, 5);
            Do.Slide("Watch height", 0.97f);
            Driver.Frames(2);
            Assert.Equal(G.Hand(true).position.y + 0.1f, WatchFace.Pos.y, 3);
            // Three "<" presses page back to the Mode item, and switching away from the hologram
            // mode closes it.
            Menu.Touch("<"); Menu.Touch("<"); Menu.Touch("<");
            Menu.Touch("Mode");                                    // leaving the hologram closes it
            Assert.False(ElvomexMenu.HoloOpen);
            Game.NoErrors();
        }

        // ------------------------------------------------------------ Accessibility tab

        [Fact]
        public void ColourBlindFilterContrastAndTextSize()
        {
            Do.Go("Accessibility");
            // A room and a remote player are needed so that a name tag exists for the
            // color-blind-safe label check.
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("ABCD", new Photon.Realtime.RoomOptions { IsVisible = true, MaxPlayers = 10 });
            Driver.Frames(5);
            GameScene.AddRemote("Bob", Color.red, "S. FIRST LOGIN");
            Driver.Frames(30);
            var cam = G.Cam.GetComponent<UniversalAdditionalCameraData>();
            Menu.Touch("Color-blind-safe");
            Driver.Frames(30);
            // In color-blind-safe mode, Bob's tag must show "[S] STEAM" text on an object under
            // the ElvomexTag root.
            Assert.Contains(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None), t => t.transform.root.name == "ElvomexTag" && t.text.Contains("[S] STEAM"));
            Menu.Touch("Type");                                    // Protanopia
            Driver.Frames(2);
            var vol = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single();
            var mix = vol.sharedProfile.components.OfType<ChannelMixer>().Single();
            Assert.True(mix.active);
            // One Type tap selects Protanopia, and at default strength the channel mixer feeds
            // 47.9 of red into green. At the slider's low end that value drops to 0.
            Assert.Equal(47.9f, mix.greenOutRedIn.value, 1);       // green takes up the lost red
            Do.Slide("Strength", 0.02f);
            Driver.Frames(2);
            Assert.Equal(0f, mix.greenOutRedIn.value, 1);          // strength 0: no change
            Assert.True(cam.renderPostProcessing);
            // The volume's layer must be inside the camera's volume mask, or the mixer would not
            // apply to this camera.
            Assert.NotEqual(0, cam.volumeLayerMask & (1 << vol.gameObject.layer));
            // Seven more taps reach the eighth type, and one further tap wraps to Off, so the
            // cycle has nine entries counting Off.
            for (int i = 0; i < 7; i++) Menu.Touch("Type");       // Achromatomaly (weak color)
            Do.Slide("Strength", 0.97f);
            Driver.Frames(2);
            Assert.True(vol.sharedProfile.components.OfType<ColorAdjustments>().Single().saturation.value < -40f);   // less colour, not more
            Menu.Touch("Type");                                     // round to Off
            Driver.Frames(2);
            // Turning the filter off hands the camera back its own post-processing value, which is
            // false here.
            Assert.False(cam.renderPostProcessing);                // the camera's own value is back
            Menu.Touch("High contrast");
            Assert.Equal(Color.black, Themes.Current.BgA);
            Do.Seek("Text size");
            Do.Slide("Text size", 0.97f);
            // The maximum text size scales the 13-point base by 1.4, and the label is read after
            // it is rebuilt.
            Assert.Equal(13f * 1.4f, Do.Text("Wrist widgets").fontSize, 2);   // rebuilt at the new size
            Game.NoErrors();
        }

        [Fact]
        public void ComfortOptionsAndWristWidgets()
        {
            Do.Go("Accessibility");
            Do.Seek("Comfort vignette when moving fast");
            Menu.Touch("Comfort vignette");
            var body = GorillaLocomotion.GTPlayer.Instance.transform;
            // Each frame moves the body a sixth of a metre, so 60 frames cover 10 m, enough to
            // trigger the vignette.
            for (int i = 0; i < 60; i++) { body.position += Vector3.right / 6f; Driver.Frame(); }     // 10 m/s
            var vig = Do.Find("vig", "ElvomexComfort").GetComponent<RawImage>();
            // At the default strength the vignette alpha reaches 0.6, and with the strength slider
            // near its top it reaches 1.
            Assert.Equal(0.6f, vig.color.a, 1);                    // the default strength
            Do.Slide("Vignette strength", 0.97f);
            for (int i = 0; i < 60; i++) { body.position += Vector3.right / 6f; Driver.Frame(); }
            Assert.Equal(1f, vig.color.a, 1);
            Menu.Touch("Wrist widgets");
            Driver.Frames(10);
            Assert.Contains("fps", Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.transform.root.name == "ElvomexWrist").text);
            Menu.Touch("Clap to toggle");
            Menu.Key(Key.Tab); Driver.Frames(20);
            // The hands start 0.4 apart and then close to 0.06, which counts as a clap. That turns
            // focus mode on and removes the wrist widget.
            G.Hand(true).position = new Vector3(-0.2f, 0.3f, 0.3f); G.Hand(false).position = new Vector3(0.2f, 0.3f, 0.3f); Driver.Frame();
            G.Hand(true).position = new Vector3(-0.03f, 0.3f, 0.3f); G.Hand(false).position = new Vector3(0.03f, 0.3f, 0.3f); Driver.Frames(2);
            Assert.True(Trainer.Focus);
            Assert.Null(Do.Find("ElvomexWrist", "ElvomexWrist"));
            Menu.Open();
            Assert.False(Trainer.Focus);                            // opening the menu ends focus mode
            Do.Seek("Haptic strength"); Do.Slide("Haptic strength", 0.97f);
            GorillaTagger.Instance.vibrations.Clear();
            Menu.Touch("Reduce motion");
            // With haptic strength near maximum, the Reduce motion tap records a 0.36-amplitude
            // vibration. Reduce motion also turns animations off.
            Assert.Equal(0.36f, GorillaTagger.Instance.vibrations[0].amplitude, 3);
            Assert.True(S.ReduceMotion.Value && !S.Anim);
            Game.NoErrors();
        }
    }
}
