/*
 * xUnit tests that start the plugin through Game.Start, or through Game.Unlocked past both gates,
 * then step frames with Driver and check the two gates in order: terms consent first, then the
 * licence key. Tests act as a player would, through the VR menu (Menu, TouchObject), the desktop
 * window (GUI) or the clipboard. They read the results back from License, Consent, the S config
 * entries and the cfg file on disk. A licence request is answered on another thread, so any test
 * that needs the answer calls AwaitCheck, which keeps frames running until the state leaves
 * Checking.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests
{
    /// <summary>Start-up and the two gates: the terms consent and the licence check (issue 8).</summary>
    public class GateTests
    {
        /// <summary>
        /// Two well-formed keys; Other is used wherever a second, different key is needed, such as
        /// a stamp signed for another key or a paste that replaces the current key.
        /// </summary>
        const string AKey = "TUM-ABCDE-FGHJK-MNPQR-STUVW", Other = "TUM-22222-33333-44444-55555";

        /// <summary>
        /// Only active texts under the toast root are joined, so dismissed cards drop out; the " |
        /// " join lets one Assert.Contains search every card at once.
        /// </summary>
        static string Toasts() => string.Join(" | ", Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == "ElvomexToasts").Select(t => t.text));

        /// <summary>
        /// Empty when the window drew nothing in the last frame, which is how the first desktop
        /// test sees that the window is hidden while the terms are pending.
        /// </summary>
        static string Window() => string.Join(" | ", GUI.Recorded.Select(i => i.Text));

        // A cfg entry as a user editing the file would change it.
        static BepInEx.Configuration.ConfigEntryBase Cfg(string section, string key) =>
            S.File.First(kv => kv.Key.Section == section && kv.Key.Key == key).Value;

        // The terms accepted as by hand in the cfg (the other way through, Consent notes).
        static void TermsDone() { S.TermsAccepted.Value = true; License.TermsRev.Value = Consent.Rev; Driver.Frames(2); }

        // Frames until the licence request is answered or gives up; the request runs on another thread (bounded).
        static void AwaitCheck()
        {
            // The 20-second wall-clock bound keeps a request that never answers from looping
            // forever. Sleep(5) gives the request thread time between frames. The two frames after
            // the loop let the new state reach the screen before the asserts read it.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (License.Now == License.State.Checking && DateTime.UtcNow < until) { Driver.Frame(); System.Threading.Thread.Sleep(5); }
            Driver.Frames(2);
        }

        // Touches a menu button that has no text (an arrow) as Menu.Touch touches a text.
        static void TouchObject(string name)
        {
            // First throws when no active object of that name lies under the menu root, which
            // fails the test; the root filter skips same-named objects on other canvases.
            var rt = (RectTransform)Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                .First(r => r.name == name && r.gameObject.activeInHierarchy && r.transform.root.name == "EldeRa");
            Menu.Finger(Menu.On(rt));
        }

        // Sign as License documents it: the first 12 bytes of SHA256(key|hwid|date|tum-grace) in lowercase hex.
        static string Stamp(string key, int daysAgo)
        {
            // The date is UTC today minus daysAgo, formatted with the invariant culture so the
            // machine locale cannot change it; a negative daysAgo gives a future date.
            string date = DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            using var sha = SHA256.Create();
            // License.Hwid is hashed with the key and date, so a stamp only matches this machine,
            // this key and this day.
            var m = sha.ComputeHash(Encoding.UTF8.GetBytes(key + "|" + License.Hwid + "|" + date + "|tum-grace"));
            // Twelve bytes give 24 hex characters, so a stamp reads "yyyy-MM-dd|" plus 24 hex
            // digits, 35 characters in all.
            return date + "|" + string.Concat(m.Take(12).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void FreshStartLogsWritesEverySettingAndStartsTheCoreUi()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // The player copied their key before starting the game: the first ready frame takes it.
            Action copied = () => { if (Time.frameCount == 1) GUIUtility.systemCopyBuffer = "my key: " + AKey.ToLowerInvariant(); };
            Console.SetOut(log);
            Driver.PreFrame += copied;
            Plugin p;
            // The finally block removes the hook and restores the console even if start-up throws,
            // so later tests neither log into this writer nor get the clipboard write.
            try { p = Game.Start(); }
            finally { Driver.PreFrame -= copied; Console.SetOut(console); }

            Assert.Contains("Elvomex's Utility Menu v2.5.6 loaded", log.ToString());
            var path = Path.Combine(Game.Root, "BepInEx", "config", Plugin.Guid + ".cfg");
            Assert.Equal(path, S.File.ConfigFilePath);
            string section = "";
            // Blank lines and "#" comment lines are skipped. A "[Section]" header updates the
            // running section and is tagged with "\n" so the next Where drops it; every other line
            // becomes "Section.Key". For example, "[License]" followed by "Key = X" yields
            // "License.Key". This depends on the lines being handled in order, which ToList does.
            var saved = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.StartsWith("[") ? (section = l.Trim('[', ']')) + "\n" : section + "." + l.Split('=')[0].Trim())
                .Where(s => !s.EndsWith("\n")).ToList();
            // Each static config entry on S is named by its definition, plus three entries bound
            // outside S. The sorted comparison fails on a missing entry, an extra entry or a
            // duplicate.
            var bound = typeof(S).GetFields().Select(f => f.GetValue(null)).OfType<BepInEx.Configuration.ConfigEntryBase>()
                .Select(e => e.Definition.ToString()).Concat(new[] { "License.Key", "License.Verified", "Legal.Revision" }).ToList();
            Assert.Equal(bound.OrderBy(s => s), saved.OrderBy(s => s));

            foreach (var t in new[] { typeof(Sounds), typeof(TorriFen.Toasts), typeof(Confetti), typeof(ElvomexMenu), typeof(LicenseWindow) })
                Assert.NotNull(p.GetComponent(t));
            Assert.Null(p.GetComponent<Music>());                   // no feature module before the gates
            Assert.Equal(AKey, License.Key);                        // License.Start took the key off the clipboard
            Assert.Equal(License.State.Checking, License.Now);
            Assert.Contains("Key = " + AKey, File.ReadAllText(path));

            // A single setting change must add exactly one Undo step.
            int before = Undo.Count;
            S.Opacity.Value = 0.5f;
            Assert.Equal(before + 1, Undo.Count);                   // Undo hooked to the cfg
            Driver.Frames(30);
            Game.NoErrors();
        }

        [Fact]
        public void TermsAreAcceptedPageByPageAfterTheWait()
        {
            // No key is set here, so the gates open on the consent pages.
            Game.Start();
            Menu.Open();
            Assert.True(Menu.Shows("Terms of Service"));
            // The Accept button counts down first; touching it during the countdown leaves the
            // consent on page 0.
            Assert.True(Menu.Shows("Accept in 2"));
            Menu.Touch("Accept in");                       // too early: nothing happens
            Assert.Equal(0, Consent.Page);

            // A positive MaxScroll means the text is longer than the view, so scroll steps can be
            // measured.
            Assert.True(Consent.MaxScroll > 0);
            TouchObject("consentDown");
            // One arrow step is 90 units. A second step down followed by one step up returns to
            // 90, so up and down steps are equal.
            Assert.Equal(90f, Consent.Scroll, 2);
            TouchObject("consentDown");
            TouchObject("consentUp");
            Assert.Equal(90f, Consent.Scroll, 2);
            // Holding the stick down for half a second scrolls continuously, ending between 200
            // and 230 units.
            ControllerInputPoller.instance.leftControllerPrimary2DAxis = new Vector2(0f, -1f);   // the stick pushed down reads on
            Driver.Seconds(0.5f);
            ControllerInputPoller.instance.leftControllerPrimary2DAxis = Vector2.zero;
            Assert.InRange(Consent.Scroll, 200f, 230f);

            // Each page has its own countdown, so the test waits 2.1 seconds before every Accept;
            // a new page starts scrolled to the top.
            Driver.Seconds(2.1f);
            Menu.Touch("Accept");
            Assert.True(Menu.Shows("Privacy Policy"));
            Assert.Equal(0f, Consent.Scroll);
            Driver.Seconds(2.1f);
            Menu.Touch("Accept");
            Driver.Seconds(2.1f);
            Menu.Touch("I understand");
            Assert.False(Consent.LaunchNeeded);
            Assert.Equal(Consent.Rev, License.TermsRev.Value);
            var cfg = File.ReadAllText(S.File.ConfigFilePath);
            Assert.Contains("Accepted = true", cfg);
            Assert.Contains("Revision = " + Consent.Rev, cfg);
            // AcceptedOn uses the local date (DateTime.Now), not UTC.
            Assert.Contains("AcceptedOn = " + DateTime.Now.ToString("yyyy-MM-dd"), cfg);
            Assert.Contains("Welcome", Toasts());
            // Accepting the terms opens no features; the licence screen follows.
            Assert.True(License.Needed);                   // the licence check stays in force
            Assert.True(Menu.Shows("Activate TUM"));
            Game.NoErrors();
        }

        [Fact]
        public void DesktopWindowTakesKeysButTheUnreachableServerKeepsItLocked()
        {
            Game.Start();
            Driver.Frame();
            // TermsDone then sets the consent directly in config, after which the window appears.
            Assert.Empty(GUI.Recorded);                              // hidden while the terms are open
            TermsDone();
            Assert.Contains("Paste your key to activate TUM.", Window());

            var cfg = File.ReadAllText(S.File.ConfigFilePath);
            // Text with no key in it leaves the state NoKey and the cfg file unchanged.
            GUI.Type("not a key"); GUI.Press("Activate"); Driver.Frames(2);
            Assert.Contains("That isn't a TUM key", Window());
            Assert.Equal(License.State.NoKey, License.Now);
            Assert.Equal(cfg, File.ReadAllText(S.File.ConfigFilePath));

            // Surrounding spaces and lower case are accepted; the key is stored upper-cased and a
            // check starts at once.
            GUI.Type(" " + AKey.ToLowerInvariant() + " "); GUI.Press("Activate"); Driver.Frame();
            Assert.Equal(AKey, License.Key);
            Assert.Contains("Key = " + AKey, File.ReadAllText(S.File.ConfigFilePath));
            Assert.Equal(License.State.Checking, License.Now);
            AwaitCheck();
            // No server answers in these tests, so the check ends Offline, and with no stamp the
            // gate stays shut.
            Assert.Equal(License.State.Offline, License.Now);
            Assert.True(License.Needed);
            Assert.Contains("Couldn't reach utility-menu.example. Check your internet", Window());

            // Paste key finds the key inside the surrounding text of the clipboard.
            GUIUtility.systemCopyBuffer = "Thanks for your order! Key: " + Other;
            GUI.Press("Paste key"); Driver.Frames(2);
            Assert.Equal(Other, License.Key);
            GUI.Press("Get a key"); Driver.Frames(2);
            Assert.Equal(new[] { License.BuyUrl }, Application.OpenedURLs);
            // Still locked, so no feature module has been added.
            Assert.Null(Plugin.Instance.GetComponent<Music>());
            Game.NoErrors();
        }

        [Fact]
        public void VrLicenceScreenPastesChecksAgainAndOpensTheShop()
        {
            Game.Start();
            TermsDone();
            Menu.Open();
            Assert.True(Menu.Shows("Activate TUM"));
            // Unity texture rows count up from the bottom, so an opaque pixel at y 53 and a clear
            // one at y 10 (both at x 32) put the point at the top.
            var star = Do.Find("keyIcon").GetComponent<UnityEngine.UI.Image>().sprite.texture;
            Assert.True(star.GetPixel(32, 53).a > 0.5f && star.GetPixel(32, 10).a < 0.5f);   // the star's point is up
            GUIUtility.systemCopyBuffer = AKey;
            Menu.Touch("Paste key");
            Assert.Equal(AKey, License.Key);
            AwaitCheck();
            Assert.Equal(License.State.Offline, License.Now);
            Assert.True(Menu.Shows("Couldn't reach utility-menu.example"));
            // The masked key shows the first and last groups and stars the three in between.
            Assert.True(Menu.Shows("TUM-ABCDE-*****-*****-STUVW"));
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            // The captured log proves that Check again sent a second request instead of reusing
            // the first result.
            try { Menu.Touch("Check again"); AwaitCheck(); }
            finally { Console.SetOut(console); }
            Assert.Contains("License: server unreachable", log.ToString());   // a second request was sent
            Menu.Touch("Get a key");
            Assert.Contains("#buy", Application.OpenedURLs.Single());
            Assert.Contains("Opened on your PC", Toasts());
            Assert.True(License.Needed);
            Game.NoErrors();
        }

        [Fact]
        public void BehindTheGatesTheFeatureModulesStartAndTick()
        {
            // Game.Unlocked passes both gates, and every feature module must then be attached.
            var p = Game.Unlocked();
            foreach (var t in new[] { typeof(Music), typeof(Trainer), typeof(InfoPanel), typeof(InfoGun), typeof(Nametags), typeof(Hud),
                typeof(Voice), typeof(StreamCam), typeof(Mirror), typeof(CosmeticPreview), typeof(PostFx), typeof(WatchFace), typeof(Movement),
                typeof(OpMods), typeof(ModsKit), typeof(CheatCheck), typeof(ReShadeLink), typeof(MoreTools), typeof(Menu3D) })
                Assert.NotNull(p.GetComponent(t));
            Assert.True(Directory.Exists(Icons.Folder));
            GorillaNetworking.PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("GATES");
            Driver.Frames(5);
            GameScene.AddRemote("Remote", Color.red, "FIRST LOGIN");
            // 1.5 seconds of frames let the periodic ticks see the new remote player and add
            // playtime.
            Driver.Seconds(1.5f);
            Assert.Contains(Players.All, x => x.Name == "Remote");   // Players.Tick runs
            Assert.True(S.PlaySeconds.Value > 0f);                  // Tracker.Tick runs
            Game.NoErrors();
        }

        [Fact]
        public void KeysAreFoundInTextAndMasked()
        {
            Game.Start();
            Assert.Equal("", License.Masked);
            // Each rejected input leaves Key empty, including a null.
            Assert.False(License.TryKey("TUM-ABCDE-FGHJK-MNPQR"));              // four groups needed
            Assert.False(License.TryKey("TUM-ABCDE-FGHJK-MNPQR-STUV0"));        // no 0, 1, I or O
            Assert.False(License.TryKey(null));
            Assert.Equal("", License.Key);
            // The key is still found in lower case, across a newline and a tab, with spaces before
            // dashes and trailing punctuation.
            Assert.True(License.TryKey("key:\n tum-abcde -fghjk-mnpqr -stuvw\t!"));
            Assert.Equal(AKey, License.Key);
            Assert.Equal("TUM-ABCDE-*****-*****-STUVW", License.Masked);
            // Writing the cfg entry bypasses TryKey; text that is not in key form is shown as is,
            // unmasked.
            Cfg("License", "Key").BoxedValue = "hand-typed";                    // a key edited into the cfg shows as it is
            Assert.Equal("hand-typed", License.Masked);
        }

        [Fact]
        public void GraceNeedsAFreshStampSignedForThisKey()
        {
            Game.Start();
            var key = Cfg("License", "Key");
            var stamp = Cfg("License", "Verified");
            key.BoxedValue = AKey;
            // The state is set to Offline directly, since grace applies only while the server is
            // unreachable.
            License.Now = License.State.Offline;
            // Opens writes a stamp into the cfg and reports whether the licence gate is open.
            bool Opens(string s) { stamp.BoxedValue = s; return !License.Needed; }

            // Grace covers stamps from today back to 14 days inclusive; 15 days and any future
            // date are refused.
            Assert.True(Opens(Stamp(AKey, 0)));
            Assert.True(Opens(Stamp(AKey, 14)));
            Assert.False(Opens(Stamp(AKey, 15)));
            Assert.False(Opens(Stamp(AKey, -1)));                           // a future date
            Assert.False(Opens(Stamp(Other, 0)));                           // signed for another key
            var good = Stamp(AKey, 0);
            // The last hex digit is flipped, so the signature no longer matches.
            Assert.False(Opens(good.Substring(0, good.Length - 1) + (good.EndsWith("0") ? "1" : "0")));   // tampered
            Assert.False(Opens(good.Split('|')[0]));                        // no signature

            Assert.True(Opens(good));
            License.Now = License.State.Invalid;
            Assert.True(License.Needed);                                    // a rejected key has no grace
            License.Now = License.State.Offline;
            // Entering the same key again keeps its stamp. A new check starts, and a valid stamp
            // keeps the gate open while it runs.
            Assert.True(License.TryKey(AKey.ToLowerInvariant()));           // the same key again keeps its stamp
            Assert.Equal(License.State.Checking, License.Now);
            Assert.False(License.Needed);                                   // checking during grace doesn't lock
            // Bad text during a check neither stops nor restarts that check.
            Assert.False(License.TryKey("nonsense"));
            Assert.Equal(License.State.Checking, License.Now);              // a running check is left alone
            License.Now = License.State.Offline;
            // A different key clears the stamp to empty, so it is locked until its own check
            // succeeds.
            Assert.True(License.TryKey(Other));                             // a new key earns its own grace
            Assert.Equal("", stamp.BoxedValue);
            Assert.True(License.Needed);
        }

        [Fact]
        public void ANewTermsRevisionAsksAgain()
        {
            Game.Start();
            S.TermsAccepted.Value = true;
            // An accepted revision older than Consent.Rev counts as not accepted.
            License.TermsRev.Value = Consent.Rev - 1;
            Assert.True(Consent.LaunchNeeded);
            Menu.Open();
            Assert.True(Menu.Shows("Terms of Service"));
            License.TermsRev.Value = Consent.Rev;
            Assert.False(Consent.LaunchNeeded);
        }
    }
}
