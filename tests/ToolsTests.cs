/*
 * Drives the Tools tab end to end: screenshots, pinning, undo, settings search, the tour,
 * auto-rejoin, focus mode, room-code and lobby helpers, Gorilla Computer shortcuts, stopwatch and
 * timer, distance and reminders, and settings profiles. Each test starts from Do.Unlocked, acts
 * through menu touches, sliders and simulated time, and checks settings values, saved files,
 * toasts, played sounds and game state, ending with Game.NoErrors.
 */
using System;
using System.IO;
using System.Linq;
using GorillaNetworking;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests.Features
{
    public class ToolsTests
    {
        [Fact]
        public void ScreenshotPinUndoSearchAndTour()
        {
            Do.Unlocked();
            Menu.Tab("Tools");
            Do.Touch("Take screenshot");
            var shot = Directory.GetFiles(Path.Combine(Game.Root, "BepInEx", "config", "ElvomexScreenshots"), "elvomex_*.png").Single();
            // 0x89 is the first byte of the PNG signature, so the saved file is a real PNG and not
            // just a named one.
            Assert.Equal(0x89, File.ReadAllBytes(shot)[0]);
            Assert.Contains("Screenshot saved", Do.Toasts());
            Assert.Contains("shutter", Game.Played());

            Do.Touch("Pin menu here");
            // The title's world position is recorded, then the hand moves 0.5 m for 30 frames. An
            // unchanged title shows that the pinned menu ignores the hand.
            var title = Menu.Visible().First(t => t.text.Contains("Tools")).transform;
            var at = title.position;
            Menu.Key(UnityEngine.InputSystem.Key.Tab);  // the keyboard lets go; the pin keeps it open
            var hand = G.Hand(S.MenuHand.Value == 0);
            hand.position += Vector3.right * 0.5f;
            Driver.Frames(30);
            Assert.Equal(at, title.position);
            hand.position -= Vector3.right * 0.5f;
            Do.Touch("Unpin menu");
            Driver.Frames(30);
            // Tab had already closed the menu, so unpinning leaves nothing visible, and Menu.Open
            // restores it for the steps that follow.
            Assert.Empty(Menu.Visible());
            Menu.Open();

            Do.Touch("Auto-rejoin after disconnect");
            Assert.True(S.AutoRejoin.Value);
            Do.Touch("Undo last change");
            // Undo reverts only the most recent change, here the auto-rejoin toggle.
            Assert.False(S.AutoRejoin.Value);
            Assert.Contains("Undone", Do.Toasts());

            Do.Touch("Search settings");
            foreach (var k in new[] { "F", "O", "G" }) Menu.Touch(k);
            // Three key touches build the query "FOG", and the setting found is toggled directly
            // from the results.
            Assert.Equal("FOG", Do.Value("Search"));
            Do.Find("PERFORMANCE");
            Do.Touch("Remove fog");  // a found setting works in place
            Assert.True(S.NoFog.Value);
            Do.Touch("Back");

            Do.Touch("Replay the tour");
            Menu.Tab("Tools");  // the card over a full page of rows
            Assert.True(Menu.Shows("Welcome!"));
            // Five Next taps lead to the Done button, and both Done and Skip set TourDone.
            for (int i = 0; i < 5; i++) Do.Touch("Next");
            Do.Touch("Done");
            Assert.True(S.TourDone.Value);
            Assert.False(Menu.Shows("Welcome!"));
            Do.Touch("Replay the tour");
            Do.Touch("Skip");
            Assert.True(S.TourDone.Value);
            Game.NoErrors();
        }

        [Fact]
        public void AutoRejoinAfterADropButNotAfterMyOwnLeave()
        {
            Do.Unlocked();
            Menu.Tab("Tools");
            Do.Touch("Auto-rejoin after disconnect");
            PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("TREE22");
            Driver.Seconds(1f);
            // A room leave not started by the menu counts as a drop, so within 3.8 s the same room
            // is joined again and a toast says so.
            PhotonNetwork.LeaveRoom();  // dropped by the server
            Driver.Seconds(3.8f);
            Assert.Equal("TREE22", PhotonNetwork.CurrentRoom?.Name);
            Assert.Contains("Rejoining TREE22", Do.Toasts());
            // A deliberate disconnect must not rejoin, even after 4 s.
            G.Disconnect();  // leaving on purpose
            Driver.Seconds(4f);
            Assert.False(PhotonNetwork.InRoom);
            Game.NoErrors();
        }

        [Fact]
        public void FocusModeHidesTheHudUntilTheMenuOpensAgain()
        {
            Do.Unlocked();
            S.HudOn.Value = true;
            Menu.Tab("Tools");
            Do.Touch("Focus mode (hide everything)");
            Driver.Seconds(0.5f);
            Assert.True(Trainer.Focus);
            Menu.Key(UnityEngine.InputSystem.Key.Tab);
            Driver.Seconds(0.5f);
            // In focus mode the HUD card text is empty, and reopening the menu ends focus mode and
            // brings the FPS readout back.
            Assert.Equal("", Do.Card("ElvomexHud"));
            Menu.Open();
            Driver.Seconds(0.5f);
            Assert.False(Trainer.Focus);
            Assert.Contains("FPS", Do.Card("ElvomexHud"));
            Game.NoErrors();
        }

        [Fact]
        public void RoomCodeGeneratorAndLobbyGames()
        {
            Do.Unlocked();
            Menu.Tab("Tools");
            Do.Touch("Generate new code");
            string code = Do.Value("Code");
            Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", code);
            Do.Touch("Save to favorites");
            Assert.Contains(code, RoomTools.Favorites);
            Do.Touch("Join it");
            Driver.Frames(2);
            Assert.Equal(code, PhotonNetwork.CurrentRoom?.Name);

            GameScene.AddRemote("BOB", Color.red, "");
            Driver.Seconds(1f);
            Do.Touch("Pick a random player");
            Assert.Contains(Do.Value("Pick a random player"), new[] { "BOB", PhotonNetwork.LocalPlayer.NickName });
            Do.Touch("Flip a coin");
            Assert.Contains(Do.Value("Flip a coin"), new[] { "Heads", "Tails" });
            Do.Touch("Copy lobby snapshot");
            // The snapshot starts with the room code and a count of 2 for the local player plus
            // BOB, and it lists BOB on a line of its own.
            Assert.StartsWith("Room " + code + "  |  2/10", GUIUtility.systemCopyBuffer);
            Assert.Contains("- BOB  [", GUIUtility.systemCopyBuffer);
            Do.Touch("Race countdown");
            Driver.Seconds(3.1f);
            Assert.Contains("GO!", Do.Toasts());
            // After 3.1 s the countdown must have played exactly three count sounds and then go,
            // in that order.
            Assert.Equal(new[] { "count", "count", "count", "go" }, Game.Played().Where(n => n == "count" || n == "go"));
            Game.NoErrors();
        }

        [Fact]
        public void ComputerShortcutsSetColourNameQueueModeAndTurning()
        {
            Do.Unlocked();
            var rig = G.T.offlineVRRig;
            Menu.Tab("Tools");
            Do.Touch("Gorilla Computer shortcuts");
            // From 9 5 9, Red wraps 9 to 0 and Green steps 5 to 6. Applying divides each by 9,
            // which gives the colour (0, 6/9, 1) and the same green in PlayerPrefs.
            Do.Touch("Red"); Do.Touch("Green");  // 9 5 9 becomes 0 6 9
            Do.Touch("Apply this color");
            Assert.Equal(new Color(0f, 6f / 9f, 1f), rig.playerColor);
            Assert.Equal(6f / 9f, PlayerPrefs.GetFloat("greenValue", 0f));
            Assert.Equal(0f, GorillaComputer.instance.redValue);
            Do.Touch("Save as preset");
            Assert.Equal("0 6 9", Do.Value("Preset 1"));
            Do.Touch("Red");
            Do.Touch("Apply preset 1");
            // After Red is moved, applying preset 1 returns red to 0. Deleting needs the confirm
            // tap and empties the stored colours.
            Assert.Equal("0  >", Do.Value("Red"));
            Do.Touch("Delete preset 1"); Do.Touch("Tap again");
            Assert.Empty(ComputerPrefs.Colors);

            Do.Touch("Type a name to save");
            foreach (var k in new[] { "M", "O", "N", "K" }) Do.Touch(k);
            Do.Touch("SAVE");
            // SAVE stores the typed name, and touching it afterwards applies it to PlayerPrefs and
            // the computer.
            Do.Touch("MONK");
            Assert.Equal("MONK", PlayerPrefs.GetString("playerName", ""));
            Assert.Equal("MONK", GorillaComputer.instance.savedName);

            Do.Touch("Queue"); Do.Touch("Game mode"); Do.Touch("Turning");
            // One tap each sets the queue to MINIGAMES, the game mode to CASUAL and snap turning
            // to SMOOTH.
            Assert.Equal(("MINIGAMES", "MINIGAMES", "CASUAL"), (PlayerPrefs.GetString("currentQueue", ""), GorillaComputer.instance.currentQueue, PlayerPrefs.GetString("currentGameMode", "")));
            Assert.Equal("SMOOTH", Object.FindObjectOfType<GorillaSnapTurn>().turnType);
            Game.NoErrors();
        }

        [Fact]
        public void StopwatchTimerAndColourCode()
        {
            Do.Unlocked();
            S.HudOn.Value = true;
            Menu.Tab("Tools");
            Do.Touch("Start");
            Driver.Seconds(2f);
            Do.Touch("Stop");
            Assert.Equal("0:02", Do.Value("Time"));
            Driver.Seconds(2f);
            // A stopped stopwatch holds its time while more seconds pass, and Reset returns it to
            // 0:00.
            Assert.Equal("0:02", Do.Value("Time"));
            Do.Touch("Reset");
            Assert.Equal("0:00", Do.Value("Time"));

            // The slider's low end still gives a one-minute timer, so 0.5 s later 0:59 remains, in
            // both the menu and the HUD.
            Do.Slide("Minutes", 0f);  // at least one minute
            Do.Touch("Start timer");
            Driver.Seconds(0.5f);
            Assert.Equal("0:59", Do.Value("Left"));
            Assert.Contains("Timer 0:59", Do.Card("ElvomexHud"));
            var buzz = G.T.vibrations.Count;
            Driver.Seconds(60f);
            Assert.Contains("Timer done", Do.Toasts());
            // Among vibrations with a third value of 0.3, the finish records exactly two, with
            // Item1 true and then false.
            Assert.Equal(new[] { true, false }, G.T.vibrations.Skip(buzz).Where(v => v.Item3 == 0.3f).Select(v => v.Item1));
            Assert.Equal("-", Do.Value("Left"));
            Do.Touch("Start timer"); Do.Touch("Cancel timer");
            // "-" marks no running timer, and cancelling straight after starting returns to it.
            Assert.Equal("-", Do.Value("Left"));

            Do.Touch("Red"); Do.Touch("Blue"); Do.Touch("Blue");
            Assert.Equal("0 5 1", Do.Value("Preview"));
            Game.NoErrors();
        }

        [Fact]
        public void DistanceGoalAndReminders()
        {
            Do.Unlocked();
            Menu.Tab("Tools");
            var body = G.Cam.transform.parent;
            for (int i = 0; i < 12; i++) { body.position += Vector3.forward; Driver.Frame(); }
            // A 50 m jump in one frame is not counted, so only the twelve 1 m steps add up to the
            // 12 m shown.
            body.position += Vector3.forward * 50f;  // a teleport is not walked
            Driver.Frames(30);
            Assert.Equal("12 m here  |  12 m total", Do.Value("Distance moved"));

            Do.Touch("10");
            Do.Touch("5");
            // Reminders are listed smallest first, whatever order they were added in.
            Assert.Equal("5 min, 10 min", Do.Value("Set"));
            Do.Slide("Playtime goal (min)", 0f);
            Do.Touch("Start goal");
            Assert.Equal("5 min left", Do.Value("Start goal"));
            Menu.Key(UnityEngine.InputSystem.Key.Tab);
            // With the menu closed, 300.5 s passes the five-minute goal, and the toasts are
            // checked after reopening.
            Driver.Seconds(300.5f);
            Menu.Open();
            Assert.Contains("5 minute reminder", Do.Toasts());
            Assert.Contains("Goal reached!", Do.Toasts());
            Assert.Equal("done!", Do.Value("Start goal"));
            Assert.Equal("5 min", Do.Value("Set"));
            Do.Touch("Clear reminders");
            Assert.Equal("none", Do.Value("Set"));
            Game.NoErrors();
        }

        [Fact]
        public void SettingsProfilesSaveLoadAndDelete()
        {
            Do.Unlocked();
            Menu.Tab("Tools");
            Do.Touch("Save current settings");
            var file = Path.Combine(Game.Root, "BepInEx", "config", "ElvomexProfiles", "Profile #1.cfg");
            Assert.True(File.Exists(file));
            Do.Touch("Auto-rejoin after disconnect");
            Assert.True(S.AutoRejoin.Value);
            // The profile is saved before auto-rejoin is turned on, so loading it with the confirm
            // tap turns that setting off again.
            Do.Touch("Profile #1");
            Do.Touch("Load this profile");
            Assert.True(S.AutoRejoin.Value);  // the first tap only arms it
            Do.Touch("Tap again");
            Assert.False(S.AutoRejoin.Value);
            Assert.Contains("Profile loaded", Do.Toasts());
            Do.Touch("Delete"); Do.Touch("Tap again");
            // Deleting with the confirm tap removes the .cfg file and leaves the menu on the Tools
            // page.
            Assert.False(File.Exists(file));
            Do.Find("Save current settings");  // back on the Tools page
            Game.NoErrors();
        }
    }
}
