/*
 * End-to-end tests that drive the mod's menu the way a player would and check what reaches the
 * scene, the settings and the files on disk. Each test starts behind the gates through
 * Do.Unlocked, opens a tab, and touches rows and sliders through Do and Menu. It then moves
 * simulated time forward with Driver, asserts on scene objects, S settings or written files, and
 * ends with Game.NoErrors. Do turns a row label into a touch point by paging with the ">" arrow
 * until the label is visible, so tests name rows by their text rather than by their page. All
 * tests share one scene and one set of static state, which is why they depend on running one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests.Features
{
    /// <summary>Small steps a player takes on menu pages: turn pages, drag a slider, read a world-space card.</summary>
    static class Do
    {
        /// <summary>Starts behind the gates as a returning player, who has seen the tour (its card would cover the rows).</summary>
        public static void Unlocked() => Game.Unlocked();

        /// <summary>Turns the page with the pager arrow until the words show.</summary>
        public static void Find(string words, bool exact = false)
        {
            // With exact set, the words must equal one whole visible text, which keeps a short
            // label like "FOV" from matching inside a longer row; otherwise the check is left to
            // Menu.Shows.
            Func<bool> shows = () => exact ? Menu.Texts().Contains(words) : Menu.Shows(words);
            // Gives up after 12 page turns, so a missing label fails the assert below instead of
            // looping forever.
            for (int i = 0; i < 12 && !shows(); i++) Menu.Touch(">");
            Assert.True(shows(), "no page shows \"" + words + "\"");
        }

        /// <summary>Touches the menu row (not a header) whose text holds the words, turning pages until it shows.</summary>
        public static void Touch(string words)
        {
            // Only texts whose parent is named like a row qualify: "i" plus digits and a colon,
            // "tour", or exactly "back". This keeps headers out. Among the matches, an exact
            // plain-text match comes first, then the shortest text, so Touch("Mode") prefers the
            // row reading just "Mode" over a longer row that contains it.
            Func<TMP_Text> row = () => Menu.Visible().Where(x => System.Text.RegularExpressions.Regex.IsMatch(x.transform.parent.name, @"^(i\d+:|tour|back$)")
                && Menu.Plain(x.text).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => Menu.Plain(x.text) == words ? 0 : 1).ThenBy(x => x.text.Length).FirstOrDefault();
            // A row not on the current page is sought over up to 12 page turns, with the match
            // recomputed after each turn.
            for (int i = 0; i < 12 && row() == null; i++) Menu.Touch(">");
            // If no row is found, the exception lists every visible text so a failure shows what
            // the page held. Otherwise the touch lands at the row's middle, u = 0.5.
            Put((row() ?? throw new Xunit.Sdk.XunitException("no row shows \"" + words + "\": " + string.Join(" | ", Menu.Texts()))).rectTransform, 0.5f);
        }

        static void Put(RectTransform rt, float u)
        {
            // Menu.On picks the point at fraction u across the rect, and Menu.Finger places the
            // pointer finger there.
            Menu.Finger(Menu.On(rt, u));
        }

        /// <summary>Puts the pointer finger on the slider's track at fraction u (0 = left end, 1 = right end).</summary>
        public static void Slide(string label, float u)
        {
            Find(label, true);
            var t = Menu.Visible().First(x => Menu.Plain(x.text) == label);
            // u is squeezed into the range 0.03 to 0.97 of the hit rect. Thus u = 0 touches at
            // 0.03, u = 1 at 0.97, and u = 0.5 stays at 0.5.
            Put(t.transform.parent.Find("hit") as RectTransform, 0.03f + 0.94f * u);  // the ends of the hit area reach past the track
        }

        /// <summary>The value shown at the right of a menu row.</summary>
        public static string Value(string label)
        {
            Find(label, true);
            var t = Menu.Visible().First(x => Menu.Plain(x.text) == label);
            // Joins every other text under the label's row in child order, so a value split across
            // several texts still reads as one string.
            return string.Join(" ", t.transform.parent.GetComponentsInChildren<TMP_Text>().Where(x => x != t).Select(x => Menu.Plain(x.text)));
        }

        /// <summary>All text under a world-space root object (HUD, watch, wrist widget).</summary>
        public static string Card(string root) => string.Join(" | ", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == root).Select(t => Menu.Plain(t.text)));

        /// <summary>The toasts on show and those queued behind them.</summary>
        public static string Toasts() => string.Join(" | ", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == "ElvomexToasts").Select(t => Menu.Plain(t.text))
            .Concat(((System.Collections.Generic.IEnumerable<string[]>)typeof(TorriFen.Toasts).GetField("pending", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .GetValue(null)).Select(d => d[0] + " " + d[1])));
    }

    public class WorldTests
    {
        [Fact]
        public void TimeWeatherAndFogFollowTheWorldTab()
        {
            Do.Unlocked();
            var dn = BetterDayNightManager.instance;
            // Copies the weather cycle before any change, so the third Weather touch can be
            // checked as handing back the game's own cycle.
            var rain = dn.weatherCycle.ToArray();
            Menu.Tab("World");
            Menu.Touch("Time of day"); Menu.Touch("Time of day");  // Dawn: game slot 1
            Assert.Equal(1, dn.currentTimeIndex);
            Menu.Touch("Lock time");
            Driver.Seconds(64f);  // the game moves on a slot; the lock pulls it back
            Assert.Equal(1, dn.currentTimeIndex);

            // Weather steps through three states: all clear, all rain, then the saved cycle. Each
            // state is checked after a 3.1 s wait.
            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.All(dn.weatherCycle, w => Assert.Equal(BetterDayNightManager.WeatherType.None, w));
            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.All(dn.weatherCycle, w => Assert.Equal(BetterDayNightManager.WeatherType.Raining, w));
            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.Equal(rain, dn.weatherCycle);

            // Fog is switched on first so the toggle's effect can be seen in both directions, each
            // checked after one frame.
            RenderSettings.fog = true;
            Menu.Touch("Remove fog"); Driver.Frame();
            Assert.False(RenderSettings.fog);
            Menu.Touch("Remove fog"); Driver.Frame();
            Assert.True(RenderSettings.fog);
            Game.NoErrors();
        }

        [Fact]
        public void HudShowsWhatItsTogglesPick()
        {
            Do.Unlocked();
            Menu.Tab("World");
            Do.Touch("HUD");
            Driver.Seconds(0.5f);
            Assert.Contains("Not in a room", Do.Card("ElvomexHud"));
            // Joining a ten-player room fills the room part of the HUD, which the test expects to
            // read "HUD1  1/10  USW".
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("HUD1", new Photon.Realtime.RoomOptions { MaxPlayers = 10 });
            // Each pair names a HUD toggle and a pattern for the text it adds. The loop checks
            // that the text is shown, turns the toggle off, then checks that the text is gone.
            var parts = new[] { ("FPS + frametime", "60 FPS 16.7ms"), ("Ping", @"\d+ ms\b"), ("Clock", @"\d:\d\d"), ("Room, region, queue", "HUD1  1/10  USW"),
                ("Battery", "HMD .*  L .*  R "), ("Mic indicator", "MIC (LIVE|MUTED|PTT|TALKING)") };
            foreach (var (toggle, shown) in parts)
            {
                Driver.Seconds(0.3f);
                Assert.Matches(shown, Do.Card("ElvomexHud"));
                Do.Touch(toggle);
                Driver.Seconds(0.3f);
                Assert.DoesNotMatch(shown, Do.Card("ElvomexHud"));
            }
            // With all six parts off, the card holds only the title text.
            Assert.Equal("ELVOMEX", Do.Card("ElvomexHud"));
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class CameraTests
    {
        [Fact]
        public void StreamCameraModesDriveTheGamesDesktopCamera()
        {
            Do.Unlocked();
            // The desktop view is found by its object name. Its Cinemachine brain and starting
            // field of view are kept so the test can check that leaving the stream modes hands
            // both back.
            var desk = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).First(c => c.name == "Shoulder Camera");
            var brain = desk.GetComponent<Cinemachine.CinemachineBrain>();
            float fov0 = desk.fieldOfView;
            var head = G.Cam.transform;
            Menu.Tab("Camera");
            // Touching the missing-plugin row only raises a toast naming the dll and its plugin
            // folder.
            Do.Touch("Elvomex Cam not installed");
            Assert.Contains("Put ElvomexCam.dll in BepInEx/plugins", Do.Toasts());

            Do.Touch("Mode");  // smooth first person
            Driver.Frames(2);
            Assert.Equal("Game's desktop camera", Do.Value("Using"));
            // While a stream mode runs, the brain is off, so it cannot move the desktop camera
            // back.
            Assert.False(brain.enabled);
            Assert.Equal(S.CamFov.Value, desk.fieldOfView);
            Do.Slide("FOV", 1f);
            // With smoothing at 0, the camera sits on the head within two frames; the check allows
            // 1 cm.
            Do.Slide("Smoothing", 0f);
            Driver.Frames(2);
            Assert.Equal(120f, desk.fieldOfView);
            Assert.True(Vector3.Distance(head.position, desk.transform.position) < 0.01f);

            Do.Touch("Mode");  // third person
            Do.Slide("3rd person distance", 1f);
            Driver.Frames(2);
            var back = head.InverseTransformPoint(desk.transform.position);
            // A head-local z of -3, compared to one decimal place, puts the camera 3 m behind at
            // full distance. x > 0 is the right side, and the shoulder toggle flips its sign.
            Assert.Equal(-3f, back.z, 1);
            Assert.True(back.x > 0f);  // over the right shoulder
            Do.Touch("Right shoulder"); Driver.Frames(2);
            Assert.True(head.InverseTransformPoint(desk.transform.position).x < 0f);

            // The tripod sets mode 3 and holds the camera at the head's position at the moment of
            // the touch.
            Do.Touch("Place tripod here");
            Assert.Equal(3, S.CamMode.Value);
            var spot = head.position;
            G.Cam.transform.parent.position += Vector3.forward * 2f;  // the player walks on; the tripod stays
            Driver.Frames(2);
            Assert.True(Vector3.Distance(spot, desk.transform.position) < 0.01f);

            Do.Touch("Mode");  // back to the game's own view
            Driver.Frames(2);
            Assert.True(brain.enabled);
            // Leaving the modes restores the field of view recorded before the test began.
            Assert.Equal(fov0, desk.fieldOfView);
            Game.NoErrors();
        }

        [Fact]
        public void RecordingHidesTheMenuAndTagsFromDesktopCameras()
        {
            Do.Unlocked();
            // The hide setting is forced off first, so the menu starts on its normal layer.
            S.HideUi.Value = false;
            Menu.Tab("Camera");
            Driver.Seconds(1.1f);
            var desk = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).First(c => c.name == "Shoulder Camera");
            var menu = Menu.Visible().First().gameObject;
            Assert.NotEqual(UiKit.UiLayer, menu.layer);
            Do.Touch("Hide menu + HUD from PC view");
            Driver.Seconds(1.1f);
            menu = Menu.Visible().First().gameObject;
            Assert.Equal(UiKit.UiLayer, menu.layer);
            // Hiding works by layer. The desktop camera's culling mask has the UI layer's bit
            // cleared, while G.Cam's mask keeps it.
            Assert.Equal(0, desk.cullingMask & (1 << UiKit.UiLayer));
            Assert.NotEqual(0, G.Cam.cullingMask & (1 << UiKit.UiLayer));

            // Nametags are switched on and a remote player named BOB is added, so one ElvomexTag
            // exists. It starts on layer 0 and moves to the UI layer once the tag toggle is on.
            S.Tags.Value = true;
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("REC1", new Photon.Realtime.RoomOptions { MaxPlayers = 10 });
            GameScene.AddRemote("BOB", Color.red, "");
            Driver.Seconds(2f);
            var tag = GameObject.Find("ElvomexTag");
            Assert.Equal(0, tag.layer);
            Do.Touch("Hide nametags from PC view");
            Driver.Seconds(1f);
            Assert.Equal(UiKit.UiLayer, GameObject.Find("ElvomexTag").layer);
            Game.NoErrors();
        }

        [Fact]
        public void PersonalMirrorStandsBeforeMeAndFollowsItsSettings()
        {
            Do.Unlocked();
            Menu.Tab("Camera");
            Do.Touch("Personal mirror");
            Driver.Frame();
            var quad = GameObject.Find("ElvomexMirror");
            var head = G.Cam.transform;
            // The mirror is measured on the horizontal plane only: 0.75 m from the head, to two
            // decimals, whatever the height.
            Assert.Equal(0.75f, Vector3.Distance(Vector3.ProjectOnPlane(quad.transform.position - head.position, Vector3.up), Vector3.zero), 2);
            var cam = GameObject.Find("ElvomexMirrorCam").GetComponent<Camera>();
            // Quality steps the render texture width from 480 to 640 with one touch.
            Assert.Equal(480, cam.targetTexture.width);
            Do.Touch("Mirror quality"); Driver.Frame();
            Assert.Equal(640, cam.targetTexture.width);
            Do.Slide("Mirror size", 1f); Driver.Frame();
            // The size slider at its right end scales the quad to 1.2.
            Assert.Equal(1.2f, quad.transform.localScale.y, 2);
            head.parent.Rotate(Vector3.up, 90f, Space.World);  // turn right; the menu follows the hand
            Driver.Frames(30);
            Do.Touch("Move mirror in front of me"); Driver.Frame();
            // After a quarter turn and 30 frames for the menu to follow, the moved mirror must lie
            // mostly ahead: its dot product with the head's forward must exceed 0.6.
            Assert.True(Vector3.Dot(quad.transform.position - head.position, head.forward) > 0.6f);
            Do.Touch("Personal mirror"); Driver.Frame();
            // Turning the mirror off deactivates the quad, and the same object is still held and
            // found.
            Assert.False(quad.activeSelf);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class CosmeticsTests
    {
        [Fact]
        public void CatalogueFiltersDetailPreviewWishlistAndOutfits()
        {
            Do.Unlocked();
            Menu.Tab("Cosmetics");
            // The catalogue starts with 1250 rocks and seven items, all of them shown.
            Assert.Equal("1250", Do.Value("Shiny rocks"));
            Assert.Equal("7 of 7", Do.Value("Showing"));
            for (int i = 0; i < 3; i++) Do.Touch("Category");  // All, Badge, Face, Hat
            Assert.Equal("2 of 7", Do.Value("Showing"));
            Do.Touch("Owned"); Do.Touch("Owned");  // not owned
            Assert.Equal("1 of 7", Do.Value("Showing"));
            // Touching an item opens its detail rows: price, ownership and actions.
            Do.Touch("PARTY HAT");
            Assert.Equal("250 Shiny Rocks", Do.Value("Price"));
            Assert.Equal("No", Do.Value("You own it"));
            Do.Touch("Add to wishlist");
            Do.Touch("Preview in front of me");
            var pivot = GameObject.Find("ElvomexPreviewPivot");
            var head = G.Cam.transform;
            // The preview pivot stands 0.55 m ahead of the head on the horizontal plane.
            Assert.Equal(0.55f, Vector3.ProjectOnPlane(pivot.transform.position - head.position, Vector3.up).magnitude, 2);
            Do.Find("Previewing PARTY HAT");
            Do.Touch("Close preview");
            // pivot == null uses Unity's object equality, which reports true once the object is
            // destroyed, so closing the preview removes the pivot.
            Assert.True(pivot == null);
            Do.Touch("Back");
            // The wishlist total sums the 250 rocks of the one item added.
            Assert.Equal("250 SR (1 items)", Do.Value("Wishlist total"));
            Do.Touch("Owned");  // all again
            Do.Touch("Starts with"); Do.Touch("Starts with");  // B
            Assert.Equal("1 of 7", Do.Value("Showing"));
            Do.Find("BANANA HAT");

            var shop = GorillaNetworking.CosmeticsController.instance;
            var rig = G.T.offlineVRRig;
            Do.Touch("Outfit presets");
            // Saving asks for a second touch, "Tap again", before it writes outfit 1.
            Do.Touch("Save what I'm wearing"); Do.Touch("Tap again");
            Assert.Equal("Saved outfit 1 (1 items)", Do.Value("Status"));
            // The hat is taken off through the game's own controller, so wearing outfit 1 must
            // really put it back on the rig.
            shop.ApplyCosmeticItemToSet(shop.currentWornSet, shop.allCosmetics[0], false, false);  // takes the hat off
            shop.UpdateWornCosmetics(true);
            Assert.False(rig.cosmetics[0].activeSelf);
            Do.Touch("Wear outfit 1");
            Assert.True(rig.cosmetics[0].activeSelf);
            Assert.Equal("Wearing outfit 1", Do.Value("Status"));
            Do.Touch("Back");
            Do.Touch("Reload list");
            // Reloading reports the number of items found, seven.
            Assert.Equal("7 cosmetics", Do.Value("Reload list"));
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class ShadersTests
    {
        /// <summary>
        /// The game folder is the parent of the data folder. The ini, the shader folders and the
        /// presets are all written there.
        /// </summary>
        static string GameDir => Path.GetDirectoryName(Application.dataPath);

        static void Shader(string file)
        {
            // Each shader file holds only a one-line comment; these checks look at file names, not
            // contents.
            Directory.CreateDirectory(Path.Combine(GameDir, "reshade-shaders", "Shaders"));
            File.WriteAllText(Path.Combine(GameDir, "reshade-shaders", "Shaders", file), "// fx");
        }

        [Fact]
        public void ReShadeIsFoundSetUpLookedAndSaved()
        {
            Do.Unlocked();
            Menu.Tab("Shaders");
            Assert.Equal("ReShade not installed", Do.Value("ReShade"));
            Assert.True(Menu.Shows("Get ReShade from reshade.me"));

            // A minimal ini with search and preset paths, plus three shader files, leaves one pack
            // missing. Adding CAS.fx completes the set, and the status turns to "Found - tap Set
            // up".
            File.WriteAllText(Path.Combine(GameDir, "ReShade.ini"), "[GENERAL]\nEffectSearchPaths=.\\reshade-shaders\\Shaders\\**\nPresetPath=.\\ReShadePreset.ini\n");
            Shader("Deband.fx"); Shader("qUINT_lightroom.fx"); Shader("qUINT_bloom.fx");
            Do.Touch("Check ReShade again");
            Assert.Equal("Missing shader packs", Do.Value("ReShade"));
            Assert.Equal("SweetFX", Do.Value("Still need"));
            Shader("CAS.fx");
            Do.Touch("Check ReShade again");
            Assert.Equal("Found - tap Set up", Do.Value("ReShade"));

            // Setup rewrites the ini and keeps the old one as a backup. It also creates the A and
            // B live presets, with A as the startup preset.
            Do.Touch("Set up ReShade (one time)");
            string ini = File.ReadAllText(Path.Combine(GameDir, "ReShade.ini"));
            Assert.Contains("PresetShortcutKeys=130,0,0,0,131,0,0,0", ini);
            Assert.Contains("StartupPresetPath=.\\reshade-presets\\Elvomex\\ElvomexLiveA.ini", ini);
            Assert.Contains("EffectSearchPaths=", ini);
            Assert.True(File.Exists(Path.Combine(GameDir, "ReShade.ini.elvomex-backup")));
            Assert.True(File.Exists(Path.Combine(GameDir, "reshade-presets", "Elvomex", "ElvomexLiveB.ini")));
            Assert.Equal("Restart the game to finish", Do.Value("ReShade"));

            // Cinematic sets contrast to 0.35 and turns shaders on. Moving the contrast slider
            // afterwards clears the look's "on" mark.
            Do.Touch("Cinematic");
            Assert.Equal(0.35f, S.RsContrast.Value, 3);
            Assert.True(S.RsOn.Value);
            Assert.Equal("on", Do.Value("Cinematic"));
            Do.Slide("Contrast", 1f);  // the look is now the player's own
            Assert.Equal(1f, S.RsContrast.Value, 3);
            Assert.Equal("", Do.Value("Cinematic"));
            Do.Touch("Save as a ReShade preset");
            // The save is named "My look" plus a suffix, and exactly one such file must exist. Its
            // technique line lists all four effects written above.
            var saved = Directory.GetFiles(Path.Combine(GameDir, "reshade-presets", "Elvomex"), "My look *.ini");
            Assert.Single(saved);
            Assert.Contains("LIGHTROOM_GLOBAL_CONTRAST=0.600000", File.ReadAllText(saved[0]));
            Assert.Contains("Techniques=Deband@Deband.fx,Lightroom@qUINT_lightroom.fx,Bloom@qUINT_bloom.fx,ContrastAdaptiveSharpen@CAS.fx", File.ReadAllText(saved[0]));
            // With a named look selected, the save takes that look's name plus " custom".
            Do.Touch("Golden hour");
            Do.Touch("Save as a ReShade preset");
            Assert.True(File.Exists(Path.Combine(GameDir, "reshade-presets", "Elvomex", "Golden hour custom.ini")));
            Game.NoErrors();
        }

        [Fact]
        public void LinkedReShadeGetsTheSettledLookInTheOtherSlot()
        {
            Do.Unlocked();
            // The ini already carries the shortcut keys and preset path that setup would write.
            // The status therefore reads "Linked", and no setup row is offered.
            File.WriteAllText(Path.Combine(GameDir, "ReShade.ini"), "[GENERAL]\nPresetShortcutKeys=130,0,0,0,131,0,0,0\nPresetShortcutPaths=.\\reshade-presets\\Elvomex\\ElvomexLiveA.ini\n");
            Shader("Deband.fx"); Shader("qUINT_lightroom.fx"); Shader("qUINT_bloom.fx"); Shader("CAS.fx");
            Directory.CreateDirectory(Path.Combine(GameDir, "reshade-presets", "Elvomex"));
            Menu.Tab("Shaders");
            Do.Touch("Check ReShade again");
            Assert.Equal("Linked", Do.Value("ReShade"));
            Assert.False(Menu.Shows("Set up ReShade"));
            string a = Path.Combine(GameDir, "reshade-presets", "Elvomex", "ElvomexLiveA.ini"), b = a.Replace("LiveA", "LiveB");
            Do.Touch("Noir");
            Driver.Seconds(0.7f);
            // Single fails unless exactly one of the two slots holds the Noir look after 0.7 s,
            // whichever slot that is.
            string noir = new[] { a, b }.Single(f => File.ReadAllText(f).Contains("LIGHTROOM_GLOBAL_SATURATION=-1.000000"));
            Do.Touch("Shaders on");  // off: the other slot gets the look with no techniques
            Driver.Seconds(0.7f);
            // Carriage returns are stripped so "Techniques=\n" matches with either line ending.
            // The off state keeps the look's values but lists no techniques.
            string off = File.ReadAllText(noir == a ? b : a).Replace("\r", "");
            Assert.Contains("Techniques=\n", off);
            Assert.Contains("LIGHTROOM_GLOBAL_SATURATION=-1.000000", off);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class PerformanceTests
    {
        [Fact]
        public void PresetsAndSettingsReachTheRenderer()
        {
            Do.Unlocked();
            // The pipeline asset and a particle renderer named Sparks are where the effects are
            // observed. Each tuple reads shadow distance, MSAA samples, eye render scale, texture
            // mip limit and LOD bias.
            var urp = (UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset)UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            var sparks = new GameObject("Sparks").AddComponent<ParticleSystemRenderer>();
            Menu.Tab("Performance");
            // The simulated frame rate is 60, shown as 16.7 ms per frame.
            Assert.Equal("60  |  16.7 ms", Do.Value("FPS / frametime"));
            Assert.EndsWith("ms / frame", Do.Value("Menu cost"));

            Do.Touch("Potato");
            // Presets are checked after 3.1 s, while Game default is checked after a single frame.
            Driver.Seconds(3.1f);
            Assert.Equal((0f, 1, 0.85f, 1, 0.6f), (urp.shadowDistance, urp.msaaSampleCount, UnityEngine.XR.XRSettings.eyeTextureResolutionScale,
                QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias));
            Assert.False(sparks.enabled);
            Do.Touch("Quality");
            Driver.Seconds(3.1f);
            Assert.Equal((60f, 4, 1.2f, 0, 2f), (urp.shadowDistance, urp.msaaSampleCount, UnityEngine.XR.XRSettings.eyeTextureResolutionScale,
                QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias));
            Assert.True(sparks.enabled);
            Do.Touch("Game default");
            Driver.Frame();
            Assert.Equal((50f, 1, 1f, 0, 1f), (urp.shadowDistance, urp.msaaSampleCount, UnityEngine.XR.XRSettings.eyeTextureResolutionScale,
                QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias));

            // Custom values traced: low shadows are 40 % of the game's 50 m, giving 20 m (never
            // below 5 m). Two AA touches give 2x, and three texture touches give mip limit 2.
            // Render scale at its left end is 0.6, and detail distance at its right end gives LOD
            // bias 3.
            Do.Touch("Shadows"); Do.Touch("Shadows");  // low: 40 % of the game's, at least 5 m
            Do.Touch("Anti-aliasing"); Do.Touch("Anti-aliasing");  // 2x
            Do.Touch("Textures"); Do.Touch("Textures"); Do.Touch("Textures");  // quarter
            Do.Slide("Render scale", 0f);
            Do.Slide("Detail distance (0 = game)", 1f);
            Do.Touch("Particles");
            Do.Touch("Mirror quality");
            Driver.Seconds(3.1f);
            Assert.Equal((20f, 2, 0.6f, 2, 3f), (urp.shadowDistance, urp.msaaSampleCount, UnityEngine.XR.XRSettings.eyeTextureResolutionScale,
                QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias));
            Assert.False(sparks.enabled);
            // The Mirror quality row on this tab sets S.MirrorQuality, now 2.
            Assert.Equal(2, S.MirrorQuality.Value);
            RenderSettings.fog = true;
            Do.Touch("Remove fog"); Driver.Frame();
            Assert.False(RenderSettings.fog);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class MusicTests
    {
        /// <summary>A mono 16-bit PCM WAV of a quiet tone.</summary>
        static void Wav(string name, float seconds)
        {
            // Writes the standard 44-byte header. It holds "RIFF" with a chunk size of 36 plus the
            // data bytes, then a 16-byte fmt chunk: format 1 (PCM), one channel, 8000 Hz, byte
            // rate of rate × 2, block align 2 and 16 bits. The data chunk follows with n two-byte
            // samples; for example, one second gives n = 8000 and 16000 data bytes.
            int rate = 8000, n = (int)(rate * seconds);
            var dir = Path.Combine(Game.Root, "BepInEx", "config", "ElvomexMusic");
            Directory.CreateDirectory(dir);
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, name)));
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            // Samples are a sine of amplitude 3000, quiet against the 32767 limit of a 16-bit
            // sample.
            for (int i = 0; i < n; i++) w.Write((short)(3000 * Math.Sin(i * 0.3)));
        }

        [Fact]
        public void PlayerPlaysTheFolderAndMovesOnWhenATrackEnds()
        {
            Do.Unlocked();
            Menu.Tab("Music");
            Do.Touch("Play");
            // With the folder empty, Play reports that there are no songs instead of starting.
            Assert.Equal("No songs in ElvomexMusic folder", Do.Value("Status"));
            Wav("a_first.wav", 1f); Wav("b_second.wav", 2f);
            // The private AudioSource is read by reflection so its time and volume can be checked
            // directly.
            var src = (AudioSource)typeof(Music).GetField("src", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Music.I);
            // The tab is opened again after the files are written, and the list must then count
            // both, "Songs (2)".
            Menu.Tab("Music");
            Do.Find("Songs (2)");
            Do.Touch("Play");
            Driver.Frames(3);
            Assert.Equal("a_first", Do.Value("Now playing"));
            // The status shows elapsed and total time; the 1 s track reads 0:01.
            Assert.StartsWith("Playing  0:00 / 0:01", Do.Value("Status"));
            Assert.Contains("Now playing", Do.Toasts());
            Do.Touch("Pause");
            Assert.Equal("Paused", Do.Value("Status"));
            float at = src.time;
            Driver.Seconds(1f);
            // While paused, playback time must not move across a second of simulated frames.
            Assert.Equal(at, src.time);
            Do.Touch("Play");
            Driver.Seconds(1.2f);  // the first track ends; the next one starts
            Assert.Equal("b_second", Do.Value("Now playing"));
            Assert.True(Music.Playing);

            // Next from the last song wraps to the first, and Previous wraps back the other way.
            Do.Touch("Next"); Driver.Frames(3);
            Assert.Equal("a_first", Do.Value("Now playing"));  // wraps round
            Do.Touch("Previous"); Driver.Frames(3);
            Assert.Equal("b_second", Do.Value("Now playing"));
            Do.Slide("Volume", 0f);
            Assert.Equal(0f, src.volume);
            Do.Touch("Stop");
            Assert.False(Music.Playing);
            Assert.Equal("Stopped", Do.Value("Status"));
            // Touching a song's row plays it directly, even after Stop.
            Do.Touch("a_first"); Driver.Frames(3);
            Assert.Equal("a_first", Do.Value("Now playing"));
            Do.Touch("Shuffle");
            Assert.True(S.MusicShuffle.Value);
            Driver.Seconds(1.1f);  // a shuffled pick follows
            Assert.True(Music.Playing);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class TrainerTests
    {
        /// <summary>
        /// Setting this body's velocity stands in for the player moving.
        /// </summary>
        static Rigidbody Body => GorillaLocomotion.GTPlayer.Instance.playerRigidBody;

        [Fact]
        public void SpeedometerJumpAndGhostReplay()
        {
            Do.Unlocked();
            Menu.Tab("Trainer");
            Do.Touch("Speedometer");
            var start = G.Cam.transform.position;
            Body.velocity = new Vector3(5f, 0f, 0f);
            Driver.Seconds(1.5f);
            // The regex allows 4.x or 5.x for the current speed, because readings are taken per
            // frame while physics steps at another rate. The top speed must read 5.x.
            Assert.Matches(@"^[45]\.\d m/s   top 5\.\d", Do.Card("ElvomexChips"));  // physics steps at 50 Hz, frames at 60
            Body.velocity = Vector3.zero;
            Driver.Seconds(1f);
            Assert.Equal("0.0 m/s", Do.Value("Speed now"));
            // Top speed lands between 5 and 5.6 m/s. The menu shows it to one decimal, and the
            // records string stores it with up to three decimals in invariant form.
            Assert.InRange(Trainer.TopSpeed, 5f, 5.6f);
            Assert.Equal(Trainer.TopSpeed.ToString("0.0") + " m/s", Do.Value("Top speed"));
            Assert.StartsWith("speed=" + Trainer.TopSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), S.Records.Value);

            Body.velocity = new Vector3(0f, 4f, 4f);  // a leap forward
            Driver.Seconds(1.2f);
            Body.velocity = Vector3.zero;
            Driver.Seconds(0.5f);
            // With gravity at 9.81, a 4 m/s rise lasts 2 × 4 / 9.81 ≈ 0.82 s, which carries 4 m/s
            // of forward speed about 3.26 m.
            Assert.InRange(Trainer.LastJump, 3.0f, 3.6f);  // 3.26 m in flight, give or take the smoothing
            // A first jump is also the best one.
            Assert.Equal(Trainer.LastJump, Trainer.BestJump);
            Assert.Contains("jump=", S.Records.Value);

            Do.Touch("Replay my last 30 seconds");
            Driver.Frames(2);
            var ghost = GameObject.Find("ElvomexGhost").transform.Find("head");
            // The ghost's head starts within 0.2 m of where the speed run began.
            Assert.True(Vector3.Distance(start, ghost.position) < 0.2f);  // the replay starts where I stood
            Driver.Seconds(3f);
            // After 3 s of replay, the ghost must have passed 4 m along x, the direction of the 5
            // m/s run.
            Assert.True(ghost.position.x > start.x + 4f);  // and follows my run
            Assert.True(Trainer.GhostWatched);
            Game.NoErrors();
        }

        [Fact]
        public void WaypointCourseTimesALapAndKeepsTheBest()
        {
            Do.Unlocked();
            var root = G.Cam.transform.parent;
            Menu.Tab("Trainer");
            Assert.Equal("forest", Do.Value("Map"));
            // Two waypoints are dropped 5 m apart along z. The counter shows them against a cap of
            // 12, and each one is a scene object named ElvomexWaypoint.
            Do.Touch("Drop waypoint here");
            root.position += new Vector3(0f, 0f, 5f);
            Driver.Frames(30);
            Do.Touch("Drop waypoint here");
            Assert.Equal("2 / 12", Do.Value("Waypoints"));
            Assert.Equal(2, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "ElvomexWaypoint"));

            root.position -= new Vector3(0f, 0f, 5f);  // back to the first: the lap starts
            Driver.Frames(2);
            Assert.Contains("Course started", Do.Toasts());
            // At 0.1 m per frame, 41 frames cover 4.1 m. At 60 frames a second that is about 0.68
            // s, inside the 0.65 to 0.75 range checked below.
            for (int i = 0; i < 50; i++) { root.position += new Vector3(0f, 0f, 0.1f); Driver.Frame(); }
            Assert.Contains("New personal best!", Do.Toasts());
            Assert.Equal(1, Trainer.CoursesFinished);
            Assert.InRange(Trainer.Pb("forest"), 0.65f, 0.75f);  // 4.1 m to within 0.9 m of the second point
            Assert.Equal(Trainer.Pb("forest").ToString("0.00") + " s", Do.Value("Personal best"));
            Assert.Contains("pb:forest=0.7", S.Records.Value);

            Do.Touch("Remove last waypoint");
            Assert.Equal("1 / 12", Do.Value("Waypoints"));
            // Clearing also needs a confirming "Tap again".
            Do.Touch("Clear waypoints"); Do.Touch("Tap again");
            Assert.Equal("0 / 12", Do.Value("Waypoints"));
            Game.NoErrors();
        }

        [Fact]
        public void MetronomeBuzzesLeftAndRightOnTheBeat()
        {
            Do.Unlocked();
            Menu.Tab("Trainer");
            // The slider at its right end sets 240 beats per minute, so 1.01 s holds four beats.
            Do.Slide("Beats per minute", 1f);
            Do.Touch("Haptic metronome");
            int from = G.T.vibrations.Count;
            Driver.Seconds(1.01f);
            // Beats are told apart from other vibrations by their amplitude of 0.18, and only the
            // hand side of each is kept.
            var beats = G.T.vibrations.Skip(from).Where(v => v.amplitude == 0.18f).Select(v => v.left).ToList();
            Assert.Equal(4, beats.Count);  // 240 per minute
            // XOR with !beats[0] flips the pattern when the first buzz is on the right: true first
            // gives T F T F, and false first gives F T F T. This checks alternation without tying
            // the test to a starting side.
            Assert.Equal(new[] { true, false, true, false }.Take(beats.Count).Select((b, i) => b ^ !beats[0]), beats);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class AwardsTests
    {
        [Fact]
        public void AchievementsUnlockWithAScreenshotAndBadgesShowcase()
        {
            Do.Unlocked();
            Menu.Tab("Awards");
            // The label pairs the live unlocked count with a constant total of 31.
            Assert.Equal(Achievements.Count + " / 31", Do.Value("Unlocked"));
            Assert.Contains("first", Achievements.Unlocked);  // "open the menu"
            Do.Touch("Screenshot when I unlock one");
            // Joining a room unlocks "room1". With screenshots on, the unlock also shows a toast,
            // logs to the timeline, saves a picture and persists the id.
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("AWARD1", new Photon.Realtime.RoomOptions { MaxPlayers = 10 });
            Driver.Seconds(2.1f);
            Assert.Contains("room1", Achievements.Unlocked);
            Assert.Contains("Door opener - Join a room", Do.Toasts());
            Assert.Contains(Timeline.Events, e => e.EndsWith("Unlocked Door opener"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Game.Root, "BepInEx", "config", "ElvomexScreenshots")));
            Assert.Contains("room1", S.Achieved.Value);

            // Showcase traced: touching Hello there, the badge with id "first", shows it. A locked
            // badge leaves the showcase unchanged. Touching Door opener adds room1, and touching
            // Hello there again takes first away, leaving only room1.
            Do.Touch("Hello there");
            Assert.Equal("showcased", Do.Value("Hello there"));
            Do.Touch("??? Zoomer");  // locked badges can't be shown
            Assert.Equal("first", S.Showcase.Value);
            Do.Touch("Door opener"); Do.Touch("Hello there");
            Assert.Equal("room1", S.Showcase.Value);
            Game.NoErrors();
        }

        [Fact]
        public void TodaysChallengesAreMarkedDoneAndAllThreeUnlockABadge()
        {
            Do.Unlocked();
            // Today's date and 2820 s of play are set first, so a play-time goal is already close.
            S.PlayDate.Value = DateTime.Now.ToString("yyyy-MM-dd");  // 47 minutes played today already
            S.PlaySeconds.Value = 2820f;
            S.Preset.Value = 1;
            var body = GorillaLocomotion.GTPlayer.Instance.playerRigidBody;
            // A one-player room is full once joined, and two more rooms are then joined by name.
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("SOLO", new Photon.Realtime.RoomOptions { MaxPlayers = 1 });  // a full room
            Driver.Seconds(1f);
            GorillaNetworking.PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("ROOM2"); Driver.Seconds(1f);
            GorillaNetworking.PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("ROOM3"); Driver.Seconds(1f);
            ToolsKit.Screenshot();
            // The rest of the sequence covers a screenshot, a 7 m/s run, a jump, 90 s of play and
            // three material changes with returns. All of the day's challenges are met before the
            // tab is read.
            body.velocity = new Vector3(7f, 0f, 0f); Driver.Seconds(1f);
            body.velocity = new Vector3(0f, 4f, 4f); Driver.Seconds(1.2f);
            body.velocity = Vector3.zero;
            Driver.Seconds(90f);
            var rig = G.T.offlineVRRig;
            for (int i = 0; i < 3; i++) { rig.ChangeMaterialLocal(2); Driver.Seconds(1f); rig.ChangeMaterialLocal(0); Driver.Seconds(1f); }
            Driver.Seconds(4.1f);
            Menu.Tab("Awards");
            // Each challenge row, named by its first entry, must read "done". The saved record
            // starts with today's date and a "|".
            foreach (var d in Daily.List) Assert.Equal("done", Do.Value(d[0]));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd") + "|", S.DailyDone.Value);
            Assert.Contains("daily", Achievements.Unlocked);
            Game.NoErrors();
        }
    }
}

namespace TorriFen.Tests.Features
{
    public class WatchTests
    {
        /// <summary>Puts the pointer finger on the middle of a world-space rect, then takes it away.</summary>
        static void Tap(RectTransform rt)
        {
            Menu.Finger(Menu.On(rt), 6, 30);  // a finger rests a moment on the glass
        }

        [Fact]
        public void WatchFaceTellsTheTimeAndOpensTheHologram()
        {
            Do.Unlocked();
            Menu.Tab("Modes");
            // One touch of Mode selects the watch, mode 1. The Tab key then closes the menu, so
            // nothing stays visible.
            Do.Touch("Mode");  // Watch
            Assert.Equal(1, S.Mode.Value);
            Menu.Key(UnityEngine.InputSystem.Key.Tab);
            Driver.Seconds(1f);
            Assert.Empty(Menu.Visible());
            var watch = GameObject.Find("ElvomexWatch").transform;
            var hand = G.Hand(S.MenuHand.Value == 0);
            // The watch sits at the menu hand, offset by WatchForward along the hand's forward
            // axis and WatchUp along its up axis, within 1 mm.
            Assert.True(Vector3.Distance(hand.position + hand.forward * S.WatchForward.Value + hand.up * S.WatchUp.Value, watch.position) < 0.001f);
            string face = Do.Card("ElvomexWatch");
            Assert.Matches(@"\d:\d\d", face);
            Assert.Contains(Watch.Date().ToUpperInvariant(), face);
            Assert.Contains("MIC", face);

            // Tapping the face opens the hologram menu, and tapping it again after the settings
            // changes closes it.
            Tap((RectTransform)watch.Find("face"));
            Assert.True(ElvomexMenu.HoloOpen);
            Assert.NotEmpty(Menu.Visible());
            Do.Touch("Analog face");
            Do.Touch("24-hour clock");
            Do.Slide("Watch size", 1f);
            Tap((RectTransform)GameObject.Find("ElvomexWatch").transform.Find("face"));
            Assert.False(ElvomexMenu.HoloOpen);
            Driver.Seconds(1f);
            watch = GameObject.Find("ElvomexWatch").transform;
            // The size slider at its right end gives a local scale of 0.0007, compared to five
            // decimals.
            Assert.Equal(0.0007f, watch.localScale.x, 5);
            var hands = watch.Cast<Transform>().Where(t => t.name == "hand").ToList();
            Assert.Equal(2, hands.Count);
            var now = DateTime.Now;
            // The minute hand turns 6 degrees a minute about z, negative for clockwise. At
            // 10:30:30 it sits at -(30.5 × 6) = -183 degrees and must be within half a degree of
            // that.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 0, -(now.Minute + now.Second / 60f) * 6f), hands[1].localRotation) < 0.5f);
            // 24-hour time reads with two-digit hours, like "09:05".
            Assert.Matches(@"^\d\d:\d\d$", Watch.Time());
            Game.NoErrors();
        }

        [Fact]
        public void WristWidgetShowsClockFpsPingAndBatteryBesideTheMenuHand()
        {
            Do.Unlocked();
            // A room is joined first so the ping part has a value.
            Photon.Pun.PhotonNetwork.JoinOrCreateRoom("WRIST1", new Photon.Realtime.RoomOptions { MaxPlayers = 10 });
            Menu.Tab("Accessibility");
            Do.Touch("Wrist widgets");
            Driver.Seconds(0.5f);
            var card = Do.Card("ElvomexWrist");
            Assert.Matches(@"^\d{1,2}:\d\d", card);
            // The card must repeat the values G.Ping and G.Battery return.
            Assert.Contains("60 fps  " + G.Ping + " ms", card);
            Assert.Contains(G.Battery(UnityEngine.XR.XRNode.Head), card);
            var wrist = GameObject.Find("ElvomexWrist").transform;
            // The widget stays within 0.2 m of the menu hand.
            Assert.True(Vector3.Distance(wrist.position, G.Hand(S.MenuHand.Value == 0).position) < 0.2f);
            Trainer.ToggleFocus();  // the clap gesture's effect
            Driver.Frame();
            // After the focus toggle no widget text is active, so the card reads empty.
            Assert.Equal("", Do.Card("ElvomexWrist"));
            Game.NoErrors();
        }
    }
}
