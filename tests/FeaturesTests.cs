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
        /// <summary>Turns the page with the pager arrow until the words show.</summary>
        public static void Find(string words)
        {
            for (int i = 0; i < 12 && !Menu.Shows(words); i++) Menu.Touch(">");
            Assert.True(Menu.Shows(words), "no page shows \"" + words + "\"");
        }

        /// <summary>Touches the menu row (not a header) whose text holds the words, turning pages until it shows.</summary>
        public static void Touch(string words)
        {
            Find(words);
            var t = Menu.Visible().Where(x => Menu.Plain(x.text).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(x => System.Text.RegularExpressions.Regex.IsMatch(x.transform.parent.name, @"^i\d+:") ? 0 : 1).ThenBy(x => x.text.Length).First();
            Put(t.rectTransform, 0.5f);
        }

        static void Put(RectTransform rt, float u)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            var hand = G.Hand(S.MenuHand.Value != 0);
            var was = hand.position;
            hand.position = Vector3.Lerp(c[0], c[3], u) + (c[1] - c[0]) * 0.5f - hand.forward * S.Reach.Value;
            Driver.Frame();
            hand.position = was;
            Driver.Frames(12);
        }

        /// <summary>Puts the pointer finger on the slider's track at fraction u (0 = left end, 1 = right end).</summary>
        public static void Slide(string label, float u)
        {
            Find(label);
            var t = Menu.Visible().First(x => Menu.Plain(x.text) == label);
            Put(t.transform.parent.Find("hit") as RectTransform, 0.03f + 0.94f * u);   // the ends of the hit area reach past the track
        }

        /// <summary>The value shown at the right of a menu row.</summary>
        public static string Value(string label)
        {
            Find(label);
            var t = Menu.Visible().First(x => Menu.Plain(x.text) == label);
            return string.Join(" ", t.transform.parent.GetComponentsInChildren<TMP_Text>().Where(x => x != t).Select(x => Menu.Plain(x.text)));
        }

        /// <summary>All text under a world-space root object (HUD, watch, wrist widget).</summary>
        public static string Card(string root) => string.Join(" | ", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == root).Select(t => Menu.Plain(t.text)));

        public static string Toasts() => string.Join(" | ", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name.Contains("Toast")).Select(t => Menu.Plain(t.text)));
    }

    public class WorldTests
    {
        [Fact]
        public void TimeWeatherAndFogFollowTheWorldTab()
        {
            Game.Unlocked();
            var dn = BetterDayNightManager.instance;
            var rain = dn.weatherCycle.ToArray();
            Menu.Tab("World");
            Menu.Touch("Time of day"); Menu.Touch("Time of day");           // Dawn: game slot 1
            Assert.Equal(1, dn.currentTimeIndex);
            Menu.Touch("Lock time");
            Driver.Seconds(64f);                                            // the game moves on a slot; the lock pulls it back
            Assert.Equal(1, dn.currentTimeIndex);

            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.All(dn.weatherCycle, w => Assert.Equal(BetterDayNightManager.WeatherType.None, w));
            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.All(dn.weatherCycle, w => Assert.Equal(BetterDayNightManager.WeatherType.Raining, w));
            Menu.Touch("Weather"); Driver.Seconds(3.1f);
            Assert.Equal(rain, dn.weatherCycle);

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
            Game.Unlocked();
            Menu.Tab("World");
            Do.Touch("HUD");
            Driver.Seconds(0.5f);
            string hud = Do.Card("ElvomexHud");
            Assert.Contains("FPS", hud);
            Assert.Contains("Not in a room", hud);
            Do.Touch("FPS + frametime");
            Do.Touch("Room, region, queue");
            Driver.Seconds(0.5f);
            hud = Do.Card("ElvomexHud");
            Assert.DoesNotContain("FPS", hud);
            Assert.DoesNotContain("room", hud);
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
            Game.Unlocked();
            var desk = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).First(c => c.name == "Shoulder Camera");
            var brain = desk.GetComponent<Cinemachine.CinemachineBrain>();
            float fov0 = desk.fieldOfView;
            var head = G.Cam.transform;
            Menu.Tab("Camera");
            Do.Touch("Elvomex Cam not installed");
            Assert.Contains("Put ElvomexCam.dll in BepInEx/plugins", Do.Toasts());

            Do.Touch("Mode");                                               // smooth first person
            Driver.Frames(2);
            Assert.Equal("Game's desktop camera", Do.Value("Using"));
            Assert.False(brain.enabled);
            Assert.Equal(S.CamFov.Value, desk.fieldOfView);
            Do.Slide("FOV", 1f);
            Do.Slide("Smoothing", 0f);
            Driver.Frames(2);
            Assert.Equal(120f, desk.fieldOfView);
            Assert.True(Vector3.Distance(head.position, desk.transform.position) < 0.01f);

            Do.Touch("Mode");                                               // third person
            Do.Slide("3rd person distance", 1f);
            Driver.Frames(2);
            var back = head.InverseTransformPoint(desk.transform.position);
            Assert.Equal(-3f, back.z, 1);
            Assert.True(back.x > 0f);                                       // over the right shoulder
            Do.Touch("Right shoulder"); Driver.Frames(2);
            Assert.True(head.InverseTransformPoint(desk.transform.position).x < 0f);

            Do.Touch("Place tripod here");
            Assert.Equal(3, S.CamMode.Value);
            var spot = head.position;
            G.Cam.transform.parent.position += Vector3.forward * 2f;         // the player walks on; the tripod stays
            Driver.Frames(2);
            Assert.True(Vector3.Distance(spot, desk.transform.position) < 0.01f);

            Do.Touch("Mode");                                               // back to the game's own view
            Driver.Frames(2);
            Assert.True(brain.enabled);
            Assert.Equal(fov0, desk.fieldOfView);
            Game.NoErrors();
        }

        [Fact]
        public void RecordingHidesTheMenuAndTagsFromDesktopCameras()
        {
            Game.Unlocked();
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
            Assert.Equal(0, desk.cullingMask & (1 << UiKit.UiLayer));
            Assert.NotEqual(0, G.Cam.cullingMask & (1 << UiKit.UiLayer));
            Game.NoErrors();
        }

        [Fact]
        public void PersonalMirrorStandsBeforeMeAndFollowsItsSettings()
        {
            Game.Unlocked();
            Menu.Tab("Camera");
            Do.Touch("Personal mirror");
            Driver.Frame();
            var quad = GameObject.Find("ElvomexMirror");
            var head = G.Cam.transform;
            Assert.Equal(0.75f, Vector3.Distance(Vector3.ProjectOnPlane(quad.transform.position - head.position, Vector3.up), Vector3.zero), 2);
            var cam = GameObject.Find("ElvomexMirrorCam").GetComponent<Camera>();
            Assert.Equal(480, cam.targetTexture.width);
            Do.Touch("Mirror quality"); Driver.Frame();
            Assert.Equal(640, cam.targetTexture.width);
            Do.Slide("Mirror size", 1f); Driver.Frame();
            Assert.Equal(1.2f, quad.transform.localScale.y, 2);
            head.parent.Rotate(Vector3.up, 90f, Space.World);             // turn right; the menu follows the hand
            Driver.Frames(30);
            Do.Touch("Move mirror in front of me"); Driver.Frame();
            Assert.True(Vector3.Dot(quad.transform.position - head.position, head.forward) > 0.6f);
            Do.Touch("Personal mirror"); Driver.Frame();
            Assert.False(quad.activeSelf);
            Game.NoErrors();
        }
    }
}
