/*
 * Drives the menu's item model, theme resolution and smaller drawing and input pieces end to end.
 * Each test sets up state through the Game helpers and the S settings, then opens the menu or
 * pushes a page. It runs frames with Driver, presses rows through Menu, and asserts on both the
 * stored setting and what the menu draws. S, Themes, Icons and the menu are shared statics, so
 * each test first calls Game.Unlocked or Game.Start and sets the values it reads. Long pages split
 * over several screens, so some helpers turn the pager until a row is visible before touching it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests
{
    /// <summary>The item model, pressed and dragged through the menu's own drawing and zones.</summary>
    public class ItemTests
    {
        /// <summary>
        /// Pushing needs the menu open first, and the 30 frames let the page finish moving before a
        /// caller touches its rows.
        /// </summary>
        static void Show(Page p) { Menu.Open(); ElvomexMenu.Push(p); Driver.Frames(30); }   // the page slides in

        /// <summary>
        /// Matches the visible text whose plain text contains the words, and takes the shortest raw
        /// text so a row label beats a longer text that merely contains it. First throws when
        /// nothing matches, which fails the calling test.
        /// </summary>
        static TMP_Text Text(string words) => Menu.Visible().Where(t => Menu.Plain(t.text).Contains(words)).OrderBy(t => t.text.Length).First();

        /// <summary>Holds the pointer finger on the slider's track at fraction p for a few frames.</summary>
        static void Drag(string label, float p)
        {
            // The track is found as a sibling named track under the label's parent, so a slider
            // row must keep its label and track under one parent.
            var track = (RectTransform)Text(label).transform.parent.Find("track");
            var r = track.rect;
            // Lerp across the rect's local x range picks the point at fraction p on the vertical
            // centre, and TransformPoint moves it to world space. On a track from -50 to 50, p 0.6
            // gives local x 10.
            var at = track.TransformPoint(new Vector3(Mathf.Lerp(r.xMin, r.xMax, p), r.center.y, 0f));
            Menu.Finger(at, 3);
        }

        [Fact]
        public void EachKindDoesWhatItsPressDoes()
        {
            Game.Unlocked();
            // Binds Test/Flag with default false, and the toggle row writes this entry directly.
            var flag = S.File.Bind("Test", "Flag", false, "");
            var pick = S.File.Bind("Test", "Pick", 2, "");
            // One counter per callback. Each must reach exactly 1, checked together at the end.
            int after = 0, pressed = 0, chip = 0, act = 0, tile = 0, strip = 0; string key = null;
            // One row of each item kind plus a strip button. Together they overflow one screen,
            // which is why the pager is turned before the last two rows.
            Show(new Page("Kinds", () => new List<Item>
            {
                new ToggleItem("Flag row", flag, () => after++),
                new CycleItem("Pick row", new[] { "Ax", "Bx", "Cx" }, pick),
                CycleItem.Offset("Pattern row", Themes.PatternNames, S.Pattern),
                CycleItem.Strings("Paper row", new List<string> { "None", "sky.png", "sea.png" }, S.Wallpaper),
                new BtnItem("Press row", () => pressed++),
                new ChipsItem(new[] { "Chip0", "Chip1" }, () => chip, v => chip = v),
                new KeysItem(new[] { "KeyQ", "KeyW" }, k => key = k),
                new ActionsItem((() => "Act" + act, () => act++, null)),
                new TileRowItem(new[] { null, new Tile { Label = "TileB", Press = () => tile++ } }, 3),
            }, false) { Strip = () => new List<StripBtn> { new StripBtn("StripA", () => strip++, true) } });

            // The toggle flips false to true and runs its after-callback once.
            Menu.Touch("Flag row");
            Assert.True(flag.Value);
            Assert.Equal(1, after);
            // Pick was bound at 2, the last of three options, so one press gives 0.
            Menu.Touch("Pick row");                       // the last option wraps to the first
            Assert.Equal(0, pick.Value);
            Assert.True(Menu.Shows("Ax"));
            // Pattern row is an Offset cycle, where the stored value is the option index minus
            // one, so S.Pattern at -1 draws option 0.
            Assert.True(Menu.Shows("Preset"));            // -1 shows option 0
            Menu.Touch("Pattern row");
            // One press moves to option 1, stored as 1 - 1 = 0.
            Assert.Equal(0, S.Pattern.Value);             // option 1 "None" is stored as 0
            // A Strings cycle stores the option text rather than an index. From None, one press
            // gives sky.png.
            Menu.Touch("Paper row");
            Assert.Equal("sky.png", S.Wallpaper.Value);   // the option text is stored
            S.Wallpaper.Value = "gone.png";               // a text not in the list shows option 0
            // Refresh redraws every row from the current values, and two frames let the rebuilt
            // row appear.
            ElvomexMenu.Refresh(); Driver.Frames(2);
            // A cycle row draws its value followed by two spaces and >.
            Assert.True(Menu.Shows("None  >"));
            Menu.Touch("Press row");
            Menu.Touch("Chip1");
            Menu.Touch("KeyW");
            Menu.Touch("StripA");
            Menu.Touch(">");                              // the rest is on the next page
            Menu.Touch("Act0");
            Menu.Touch("TileB");
            Assert.True(Menu.Shows("Act1"));              // labels are read again on the rebuild
            // Each callback ran exactly once, and KeysItem passed the pressed key's own text.
            Assert.Equal((1, 1, "KeyW", 1, 1, 1), (pressed, chip, key, act, tile, strip));
            Game.NoErrors();
        }

        [Fact]
        public void SliderRoundsToItsStepInsideItsRange()
        {
            Game.Unlocked();
            var amount = S.File.Bind("Test", "Amount", 1f, "");
            int after = 0;
            float seen = 0f;
            Show(new Page("Sliders", () => new List<Item>
            {
                new StepItem("Amount row", amount, 0f, 0.9f, 0.25f, "0.00", () => after++),
                new StepItem("Free row", () => seen, v => seen = v, 2f, 4f, 0f, "0.0"),
            }, false));

            Drag("Amount row", 0.6f);                     // 0.54 rounds to 0.5
            // Compared to four decimals because the value passes through float arithmetic. The
            // fraction 0.6 of 0 to 0.9 is 0.54, and the nearest multiple of 0.25 is 0.5.
            Assert.Equal(0.5f, amount.Value, 4);
            // The after-callback ran once for the whole drag.
            Assert.Equal(1, after);
            Assert.True(Menu.Shows("0.50"));
            Drag("Amount row", 1f);                       // 1.0 would pass the top: kept at 0.9
            // Rounding 0.9 to the step would give 1.0, which is past the top, so the value is
            // clamped to 0.9 instead of stepped down to 0.75.
            Assert.Equal(0.9f, amount.Value, 4);
            Drag("Free row", 0.25f);                      // no step: continuous
            // 2 + 0.25 × (4 - 2) = 2.5. The range allows for the finger not landing exactly on the
            // fraction.
            Assert.InRange(seen, 2.45f, 2.55f);
            Game.NoErrors();
        }

        [Fact]
        public void PagesBuildAFreshListAndLivePagesFollowIt()
        {
            Game.Unlocked();
            var shared = new List<Item> { new InfoItem("Shared", "x") };
            // The factory returns the same list object on every call.
            var p = new Page("Shared", () => shared, false);
            var a = p.Build();
            a.Add(new HeaderItem("added"));
            // Build copies the factory's list, so an item added to one built list leaves the next
            // build at one item, and each build is a distinct list.
            Assert.Single(p.Build());                     // a caller's change doesn't leak into the next build
            Assert.NotSame(a, p.Build());

            int n = 1;
            // The factory reads n when it is called, and each press raises n. Leaving out the
            // third argument makes the page live, as the next line checks.
            var live = new Page("Live", () => Enumerable.Range(0, n).Select(i => (Item)new BtnItem("Row " + i, () => n++)).ToList());
            Assert.True(live.Live);
            Show(live);
            Menu.Touch("Row 0");                          // a press rebuilds from a fresh Build
            Assert.True(Menu.Shows("Row 1"));
            n = 3;                                        // no press: the live re-check notices
            // Ninety frames give the periodic re-check time to call Build again and draw three
            // rows.
            Driver.Frames(90);
            Assert.True(Menu.Shows("Row 2"));
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests
{
    /// <summary>How Themes.Current resolves the preset and every look setting.</summary>
    public class ThemeTests
    {
        /// <summary>
        /// Looks up a preset's index in Themes.Names. An unknown name gives -1.
        /// </summary>
        static int Preset(string name) => System.Array.IndexOf(Themes.Names, name);
        /// <summary>
        /// Compares only red, green and blue to three decimals. Alpha is not checked.
        /// </summary>
        static void Rgb(Color want, Color got) { Assert.Equal(want.r, got.r, 3); Assert.Equal(want.g, got.g, 3); Assert.Equal(want.b, got.b, 3); }

        [Fact]
        public void CurrentFollowsPresetPaletteCustomAndOverrides()
        {
            Game.Start();
            // The built-in preset table holds 33 themes.
            Assert.Equal(33, Themes.All.Length);
            Assert.True(Themes.All[Preset("Liquid Glass")].LiquidGlass);
            S.Preset.Value = Preset("Nebula");
            Assert.Equal("Nebula", Themes.Current.Name);
            // With no palette or custom theme chosen, the preset's own accent is used.
            Rgb(Themes.H("#E3A6FF"), Themes.Current.AccA);

            S.Palette.Value = System.Array.IndexOf(Themes.PaletteNames, "Ocean");
            // A palette replaces both the accent and the background of the preset.
            Rgb(Themes.H("#38BDF8"), Themes.Current.AccA);
            Rgb(Themes.H("#04192E"), Themes.Current.BgA);
            // Stores a list of one custom theme, which becomes index 0.
            Themes.StoreCustom(new List<Themes.Custom> { new Themes.Custom { Name = "Mine", BgA = Color.white, BgB = Color.white, AccA = Themes.H("#123456"), AccB = Color.red, Light = true } });
            S.CustomTheme.Value = 0;                          // a custom theme beats the palette
            Rgb(Themes.H("#123456"), Themes.Current.AccA);
            Assert.True(Themes.Current.Light);
            Assert.NotEqual(Color.white, Themes.Current.Text); // light backgrounds get dark text
            S.CustomTheme.Value = 3;                          // no such custom theme: the palette again
            Rgb(Themes.H("#38BDF8"), Themes.Current.AccA);

            Assert.Equal(Pattern.Stars, Themes.Current.Pattern);   // -1 keeps the preset's
            // The preset's glow is on until overridden.
            Assert.True(Themes.Current.Glow);
            S.Pattern.Value = (int)Pattern.Grid;
            S.GlowOv.Value = 0;
            S.MenuFont.Value = "Consolas";
            // Pattern stores the enum value, GlowOv 0 turns glow off, and MenuFont sets the font
            // name. All three override the preset at once.
            Assert.Equal((Pattern.Grid, false, "Consolas"), (Themes.Current.Pattern, Themes.Current.Glow, Themes.Current.Font));

            S.HighContrast.Value = true;
            // High contrast forces a black background, white text and no pattern, even over the
            // Grid override set just before.
            Assert.Equal((Color.black, Color.white, Pattern.None), (Themes.Current.BgA, Themes.Current.Text, Themes.Current.Pattern));
            S.HighContrast.Value = false;

            // Holo is a static flag, not a setting. While it is on, HoloTint chooses the holo
            // colour and Current's AccB follows it.
            Themes.Holo = true;
            S.HoloTint.Value = 2;                             // green
            Rgb(Themes.H("#4ADE80"), Themes.Current.AccB);
            Assert.Equal(Themes.Current.AccB, Themes.HoloColor);
            S.HoloTint.Value = 1;                             // the theme's own accent tints it
            // Tint 1 takes its colour from the active palette rather than a fixed tint.
            Rgb(Themes.H("#0EA5E9"), Themes.HoloColor);
            Themes.Holo = false;
            // With Holo off, the background is the palette's again.
            Rgb(Themes.H("#04192E"), Themes.Current.BgA);

            S.Preset.Value = Preset("Neon Synth");
            S.Palette.Value = 0; S.CustomTheme.Value = -1;
            // With the palette back at 0 and no custom theme, the preset's own layout is Topbar. A
            // set LayoutOverride stores the enum and wins over it.
            Assert.Equal(MenuLayout.Topbar, Themes.Layout);
            S.LayoutOverride.Value = (int)MenuLayout.Grid;
            Assert.Equal(MenuLayout.Grid, Themes.Layout);
        }

        [Fact]
        public void CustomThemesAreStoredAndReadBack()
        {
            Game.Start();
            // The name holds punctuation such as ; | and #, and the background has alpha 0.4, to
            // check that storing keeps both unchanged.
            var a = new Themes.Custom { Name = "My Theme! 1;|x", BgA = new Color(0.1f, 0.2f, 0.3f, 0.4f), BgB = Color.black, AccA = Color.green, AccB = Color.blue, Light = true };
            Themes.StoreCustom(new List<Themes.Custom> { a, new Themes.Custom { Name = "Theme #2", AccB = Color.red } });
            var l = Themes.CustomThemeList;
            Assert.Equal(new[] { "My Theme! 1;|x", "Theme #2" }, l.Select(c => c.Name));
            // Read back in order with colours, alpha and Light intact. The second theme never set
            // Light, so it reads false.
            Assert.Equal((a.BgA, a.AccA, true, false), (l[0].BgA, l[0].AccA, l[0].Light, l[1].Light));
            l.RemoveAt(0);
            Assert.Equal(2, Themes.CustomThemeList.Count);    // a fresh list on each read

            S.CustomTheme.Value = 0;
            Assert.Equal(Color.green, Themes.Current.AccA);
            l = Themes.CustomThemeList;
            l[0].AccA = Color.yellow;                         // the editor's update: Current follows at once
            // Current reads the stored list, so the edit shows as soon as it is stored.
            Themes.StoreCustom(l);
            Assert.Equal(Color.yellow, Themes.Current.AccA);
        }
    }

    /// <summary>Icons, Lang, Wallpapers, Gfx, the stick, Liquid Glass and the intro page.</summary>
    public class PieceTests
    {
        /// <summary>
        /// Builds a w by h texture of one colour and encodes it as PNG bytes, for writing test
        /// image files.
        /// </summary>
        static byte[] Png(int w, int h, Color c)
        {
            var t = new Texture2D(w, h);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) t.SetPixel(x, y, c);
            return t.EncodeToPNG();
        }

        /// <summary>Turns the pager until the words show.</summary>
        static void PageTo(string words)
        {
            // At most 12 pager presses, so a row that never appears fails with the words as the
            // message instead of looping.
            for (int i = 0; i < 12 && !Menu.Shows(words); i++) Menu.Touch(">");
            Assert.True(Menu.Shows(words), words);
        }

        [Fact]
        public void IconsPickUpACustomImage()
        {
            Game.Unlocked();
            // Version is kept so the rescan can be detected by its change.
            int v = Icons.Version;
            Assert.False(Icons.IsCustom("STEAM"));
            Assert.NotNull(Icons.Get("STEAM"));
            File.WriteAllBytes(Path.Combine(Icons.Folder, "steam.png"), Png(8, 6, Color.red));
            // A real PNG for steam next to a text file named quest.png. Lower-case file names
            // match the upper-case icon keys.
            File.WriteAllText(Path.Combine(Icons.Folder, "quest.png"), "not a picture");
            Driver.Frames(150);                               // Tick looks every two seconds
            Assert.NotEqual(v, Icons.Version);
            Assert.True(Icons.IsCustom("STEAM"));
            // One custom icon is counted. It is drawn at its own 8 px width with a white tint, so
            // its colours are not recoloured.
            Assert.Equal((1, 8, Color.white), (Icons.CustomCount, Icons.Get("STEAM").texture.width, Icons.Tint("STEAM")));
            // Status reports the size of a loaded file and an error for an unreadable one.
            Assert.Contains("8x6", Icons.Status("STEAM"));
            Assert.Contains("couldn't load", Icons.Status("QUEST"));
            Assert.NotNull(Icons.Get("QUEST"));               // the built-in badge stays
            Assert.NotNull(Icons.Get("whatever"));
            Game.NoErrors();
        }

        [Fact]
        public void LangTranslatesWhatItKnowsAndPassesTheRest()
        {
            Game.Unlocked();
            S.Lang.Value = System.Array.IndexOf(Lang.Names, "Deutsch");
            // Known words are translated with their case kept, unknown text passes through, and
            // null and empty come back as they were.
            Assert.Equal(("Spieler", "SPIELER", "Gorilla42", null, ""), (Lang.T("Players"), Lang.T("PLAYERS"), Lang.T("Gorilla42"), Lang.T(null), Lang.T("")));
            Menu.Open();
            Assert.True(Menu.Shows("Spieler"));               // the menu draws the translation
            // Index 0 is the untranslated language.
            S.Lang.Value = 0;
            Assert.Equal("Players", Lang.T("Players"));
        }

        [Fact]
        public void AWallpaperFileIsOfferedAndDrawn()
        {
            Game.Unlocked();
            Directory.CreateDirectory(Wallpapers.Folder);
            File.WriteAllBytes(Path.Combine(Wallpapers.Folder, "beach.png"), Png(12, 10, Color.blue));
            File.WriteAllText(Path.Combine(Wallpapers.Folder, "notes.txt"), "x");
            // Only the PNG is offered, after None. The text file is skipped.
            Assert.Equal(new[] { "None", "beach.png" }, Wallpapers.Names);
            Assert.Null(Wallpapers.Current);
            Menu.Tab("Style");
            PageTo("Wallpaper");
            // One press moves from None to beach.png.
            Menu.Touch("Wallpaper");
            Assert.Equal("beach.png", S.Wallpaper.Value);
            Assert.Equal(12, Wallpapers.Current.texture.width);
            // An Image named wallpaper carries the same sprite instance as Wallpapers.Current.
            Assert.Contains(Object.FindObjectsByType<Image>(FindObjectsSortMode.None), i => i.name == "wallpaper" && i.sprite == Wallpapers.Current);
            Game.NoErrors();
        }

        [Fact]
        public void BoxCornersOutsideTheRadiusAreTransparent()
        {
            // Width 40, height 20, corner radius 8, top and bottom colours, and a white border 2
            // pixels wide.
            var t = Gfx.Box(40, 20, 8, Color.red, Color.blue, 2, Color.white).texture;
            // Corner pixels, including (1, 18) near the top-left, fall outside the rounded corner
            // and are fully transparent.
            Assert.Equal(0f, t.GetPixel(0, 0).a);
            Assert.Equal(0f, t.GetPixel(39, 19).a);
            Assert.Equal(0f, t.GetPixel(1, 18).a);
            // Pixel (20, 0) is in the bottom row inside the 2-pixel border. The Color32 round trip
            // compares at 8-bit precision.
            Assert.Equal(Color.white, (Color)(Color32)t.GetPixel(20, 0));   // the border band
            var mid = t.GetPixel(20, 17);
            Assert.True(mid.a == 1f && mid.r > mid.b);                     // the top colour at the top (row 0 is the bottom)
            // The same arguments return the same sprite instance, so boxes are cached by their
            // parameters.
            Assert.Same(Gfx.Box(40, 20, 8, Color.red, Color.blue, 2, Color.white), Gfx.Box(40, 20, 8, Color.red, Color.blue, 2, Color.white));
            var h = Gfx.Box(40, 20, 0, Color.red, Color.blue, 0, default, true).texture;
            // Radius 0, no border and the trailing true give a left-to-right blend: the left edge
            // is red and the right edge is blue.
            Assert.True(h.GetPixel(0, 10).r > 0.9f && h.GetPixel(39, 10).b > 0.9f);
        }

        [Fact]
        public void TheStickTurnsMenuPages()
        {
            Game.Unlocked();
            var p = ControllerInputPoller.instance;
            // Both sticks at rest give 0.
            Assert.Equal(0f, Consent.Stick());
            p.leftControllerPrimary2DAxis = new Vector2(0.9f, 0.3f);
            p.rightControllerPrimary2DAxis = new Vector2(0f, -0.5f);
            // The left stick's 0.9 is horizontal and is ignored. Only the vertical axes compete.
            Assert.Equal(-0.5f, Consent.Stick());              // the vertical axis pushed further wins
            p.leftControllerPrimary2DAxis = p.rightControllerPrimary2DAxis = Vector2.zero;

            Menu.Open();
            ElvomexMenu.Push(new Page("Long", () => Enumerable.Range(0, 20).Select(i => (Item)new InfoItem("Line " + i, "")).ToList(), false));
            Driver.Frames(30);
            // Twenty lines split into three pages.
            Assert.True(Menu.Shows("1 / 3"));
            p.rightControllerPrimary2DAxis = new Vector2(0f, -0.8f);   // down: next page, then repeats while held
            Driver.Frames(2);
            Assert.True(Menu.Shows("2 / 3"));
            Driver.Frames(30);                                // held: the next step after 0.45 s
            Assert.True(Menu.Shows("3 / 3"));
            Driver.Frames(30);
            Assert.True(Menu.Shows("3 / 3"));                  // clamped at the end
            p.rightControllerPrimary2DAxis = Vector2.zero;
            // One frame at rest ends the hold, so the next push counts as a fresh step.
            Driver.Frame();
            p.rightControllerPrimary2DAxis = new Vector2(0f, 0.8f);   // up: back a page
            Driver.Frames(2);
            Assert.True(Menu.Shows("2 / 3"));
            Game.NoErrors();
        }

        [Fact]
        public void LiquidGlassShowsTheGlassCamView()
        {
            Game.Unlocked();
            S.Preset.Value = System.Array.IndexOf(Themes.Names, "Liquid Glass");
            Menu.Open();
            Driver.Frames(3);
            // The last active entry in GlassView.Live is the open menu's view. Null entries are
            // skipped.
            var view = GlassView.Live.Last(v => v != null && v.isActiveAndEnabled);
            // SingleOrDefault throws if more than one GlassCam exists, so this also checks there
            // is only one.
            Assert.NotNull(Object.FindObjectsByType<GlassCam>(FindObjectsSortMode.None).SingleOrDefault());
            Assert.NotNull(GlassCam.Texture);
            Assert.Same(GlassCam.Texture, view.texture);
            S.GlassLive.Value = false;                        // the Style tab's see-through toggle
            Driver.Frames(2);
            Assert.Null(view.texture);
            Game.NoErrors();
        }

        [Fact]
        public void TheIntroScenePageSetsTheIntro()
        {
            Game.Unlocked();
            Menu.Tab("Style");
            PageTo("Intro scene");
            Menu.Touch("Intro scene");
            Driver.Frames(30);
            Menu.Touch("Mountains");
            Menu.Touch("Sky");
            Menu.Touch("Stars");
            // One press each moves scene and mood to 1 and turns the stars off.
            Assert.Equal((1, 1, false), (S.IntroScene.Value, S.IntroMood.Value, S.IntroStars.Value));
            Assert.True(Menu.Shows(MountainArt.Scenes[1]));
            Menu.Touch(">");
            Assert.True(Menu.Shows(MountainArt.CustomStatus));
            // Counts loaded textures by the name the custom intro image is given, to check that
            // none are left behind.
            int Customs() => Resources.FindObjectsOfTypeAll<Texture2D>().Count(t => t.name == "ElvomexIntroCustom");
            File.WriteAllText(MountainArt.CustomPath, "not a picture");
            // 1.2 s gives the file check time to try the file and report.
            Driver.Seconds(1.2f);
            Assert.True(Menu.Shows("ElvomexIntro.png isn't a real PNG"));
            Assert.Equal(0, Customs());                                // each failed try is let go
            var png = new Texture2D(4, 4);
            for (int i = 0; i < 2; i++)
            {
                File.WriteAllBytes(MountainArt.CustomPath, png.EncodeToPNG());
                File.SetLastWriteTimeUtc(MountainArt.CustomPath, new System.DateTime(2026, 1, 1 + i));
                Driver.Seconds(0.6f);
            }
            Assert.True(Menu.Shows("ElvomexIntro.png loaded"));
            Assert.Equal(1, Customs());                                // the replaced file's texture is let go
            Game.NoErrors();
        }
    }
}
