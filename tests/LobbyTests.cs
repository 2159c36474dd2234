/*
 * A static Lobby helper plays the game as a user would. It starts an unlocked game, joins a room
 * through the game's network controller, adds remote players and works the VR menu by pushing the
 * thumbstick to turn pages and placing the finger on text positions. LobbyTests uses it to check
 * the Home, Room, Voice, Reports, Alerts, Social and Stats tabs. A static constructor hooks Driver
 * so that, while a lobby test runs, every visible toast text is gathered after each GUI pass.
 * Fixed waits such as Driver.Seconds(0.6f) give the mod's periodic updates time to run before each
 * assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace TorriFen.Tests
{
    /// <summary>A lobby as the player meets it: a room joined through the game's computer, others added by the game stand-in.</summary>
    public static class Lobby
    {
        /// <summary>
        /// A set, so a toast that stays on screen for many frames is stored once; Start clears it.
        /// </summary>
        public static readonly HashSet<string> Toasts = new HashSet<string>();
        /// <summary>
        /// Collection flag: Start turns it on and a Driver reset turns it off, so tests that never
        /// call Start gather no toasts.
        /// </summary>
        static bool on;
        static Lobby()
        {
            // Every toast card drawn, title and body, while a lobby test runs.
            Driver.OnReset += () => on = false;
            // Runs after every GUI pass; a toast shown for even one frame is caught.
            Driver.AfterGUI += () =>
            {
                if (on) foreach (var t in UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
                    if (t.gameObject.activeInHierarchy && t.transform.root.name == "ElvomexToasts") Toasts.Add(t.text);
            };
        }

        /// <summary>
        /// The default joins room "ABC"; passing null starts unlocked without joining. A Skip
        /// offered on the first menu page is touched so tests begin at the tabs.
        /// </summary>
        public static void Start(string room = "ABC")
        {
            Game.Unlocked();
            Toasts.Clear();
            on = true;
            if (room != null) Join(room);
            Menu.Open();
            if (Menu.Shows("Skip")) Menu.Touch("Skip");
        }

        /// <summary>
        /// The 0.6-second wait lets the join complete before the caller checks the room.
        /// </summary>
        public static void Join(string code) { GorillaNetworking.PhotonNetworkController.Instance.AttemptToJoinSpecificRoom(code); Driver.Seconds(0.6f); }

        public static VRRig Add(string name, string owned = "S. FIRST LOGIN,LBAAA.,LFAAA.", Dictionary<string, object> props = null, string[] worn = null, Vector3? at = null)
        {
            // Each remote gets the same colour and, by default, the same owned-items string; the
            // 0.6-second wait lets the mod register the new player.
            var r = GameScene.AddRemote(name, new Color(0.9f, 0.2f, 0.1f), owned, props, worn, position: at);
            Driver.Seconds(0.6f);
            return r;
        }

        /// <summary>
        /// Null when no known player has that name.
        /// </summary>
        public static PInfo P(string name) => Players.All.FirstOrDefault(p => p.Name == name);

        /// <summary>Turns the menu's pages with the thumbstick until the words show.</summary>
        public static void Seek(string words) => Seek(() => Menu.Shows(words));

        /// <summary>
        /// Matches exact plain text only within an ancestor named "content", so a tab label or
        /// header with the same words is not chosen. InPage walks up the parents and stops false at
        /// the root.
        /// </summary>
        static IEnumerable<TMPro.TMP_Text> Item(string words) => Menu.Visible().Where(t => Menu.Plain(t.text) == words && InPage(t.transform));
        static bool InPage(Transform t) => t != null && (t.name == "content" || InPage(t.parent));

        static void Seek(Func<bool> shown)
        {
            // Up to 24 turns: the first 12 push the stick down and the last 12 push it up, each
            // for one frame, with three idle frames between so each push turns one page. It stops
            // as soon as the target shows. If the target never shows, it returns silently and the
            // caller's next step fails.
            for (int i = 0; i < 24 && !shown(); i++)
            {
                ControllerInputPoller.instance.leftControllerPrimary2DAxis = new Vector2(0, i < 12 ? -1 : 1); Driver.Frame();
                ControllerInputPoller.instance.leftControllerPrimary2DAxis = Vector2.zero; Driver.Frames(3);
            }
        }

        /// <summary>Touches the page item labelled with the words (turning pages to it), or else the shortest text holding them.</summary>
        public static void Touch(string words)
        {
            Seek(() => Item(words).Any());
            var item = Item(words).FirstOrDefault();
            // With no exact page item, it falls back to Menu.Touch, which takes the shortest text
            // holding the words.
            if (item != null) Press(item); else { Seek(words); Menu.Touch(words); }
        }

        /// <summary>Each of the words shows on the menu page now.</summary>
        public static void See(params string[] words)
        {
            // The message lists every menu text, so a failure shows what was on the page instead.
            foreach (var w in words) if (!Menu.Shows(w)) throw new Xunit.Sdk.XunitException("menu shows no \"" + w + "\": " + string.Join(" | ", Menu.Texts()));
        }

        /// <summary>The text shown right after the label on the page.</summary>
        public static string Value(string label) { Seek(label); var t = Menu.Texts(); return t[t.IndexOf(label) + 1]; }

        public static bool Toasted(string words) => Toasts.Any(t => t.Contains(words));

        /// <summary>Puts the pointer finger on any text drawn in the world (menu, info panel) for one frame.</summary>
        public static void Press(TMPro.TMP_Text t)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so the
            // midpoint of corners 0 and 2 is the centre of the text.
            var c = new Vector3[4];
            t.rectTransform.GetWorldCorners(c);
            Point((c[0] + c[2]) * 0.5f);
        }

        static void Point(Vector3 at)
        {
            Menu.Finger(at);
        }

        /// <summary>Drags the slider with this label to a fraction of its track.</summary>
        public static void Slide(string label, float u)
        {
            Seek(label);
            var t = Menu.Visible().First(x => Menu.Plain(x.text) == label);
            // The slider's touch area is a sibling of its label named "hit".
            var hit = (RectTransform)t.transform.parent.Find("hit");
            var r = hit.rect;
            // The track is inset 8 units at each end. For width 216 and u = 0.5, x = xMin + 8 +
            // 0.5 × 200 = xMin + 108, the centre; the point is then converted from local to world
            // space.
            Point(hit.TransformPoint(new Vector3(r.xMin + 8 + u * (r.width - 16), r.center.y, 0)));
        }

        /// <summary>
        /// Null when no active text under that root contains the words.
        /// </summary>
        public static TMPro.TMP_Text World(string root, string words) => UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.gameObject.activeInHierarchy && t.transform.root.name == root && t.text.Contains(words));

        /// <summary>
        /// First throws if the rig has no scoreboard line, which fails the test.
        /// </summary>
        public static GorillaPlayerScoreboardLine Line(VRRig r) => UnityEngine.Object.FindObjectsByType<GorillaPlayerScoreboardLine>(FindObjectsSortMode.None).First(l => l.playerVRRig == r);
        public static AudioSource Voice(VRRig r) => r.GetComponentInChildren<Photon.Voice.Unity.Speaker>().GetComponent<AudioSource>();
    }

    public class LobbyTests
    {
        [Fact]
        public void HomeSumsUpTheLobbyAndItsButtonsWork()
        {
            Lobby.Start();
            // Battery is set for the headset only, so both controllers show "-".
            UnityEngine.XR.InputDevices.Set(UnityEngine.XR.XRNode.Head, "BatteryLevel", 0.87f);
            // The GorillaWatch property makes this player count under Modded players.
            var ann = Lobby.Add("Ann", props: new Dictionary<string, object> { { "GorillaWatch", 1 } });
            Notes.SetLabel(ann.Creator.UserId, "Ann", 1);
            Menu.Tab("Home");
            Lobby.See("GORILLA", "Sleepy", "Ann", "ABC  (2/10)", "Default  |  Infection");
            Assert.Equal("HMD 87%  L -  R -", Lobby.Value("Battery"));
            Assert.Equal("1", Lobby.Value("Modded players"));
            Lobby.See("48 ms", "LIVE  (Open mic)");
            // Destructive buttons arm on the first touch and act on the second; the room is kept
            // until the confirm.
            Lobby.Touch("Quick disconnect");
            Assert.True(PhotonNetwork.InRoom);
            Lobby.Touch("Tap again to confirm");
            Assert.False(PhotonNetwork.InRoom);
            // The session recap toast appears within 4.5 seconds of leaving.
            Driver.Seconds(4.5f);
            Assert.True(Lobby.Toasted("Session recap"));
            Assert.Equal("ABC", Lobby.Value("Rejoin last room"));
            Lobby.Touch("Rejoin last room");
            Assert.Equal("ABC", PhotonNetwork.CurrentRoom?.Name);
            Lobby.Touch("HUD");
            Lobby.Touch("Info gun (grip + trigger)");
            Lobby.Touch("Mirror");
            Lobby.Touch("Time of day");
            // Touching Time of day twice moves the setting to 2; the game's day-night index reads
            // 1.
            Lobby.Touch("Time of day");
            // The single touch turns the info gun off while the HUD and the mirror come on.
            Assert.True(S.HudOn.Value && !S.InfoGun.Value && Mirror.On && S.TimeOfDay.Value == 2);
            Assert.Equal(1, BetterDayNightManager.instance.currentTimeIndex);
            Game.NoErrors();
        }

        [Fact]
        public void RoomTabJoinsByCodeKeepsFavouritesAndHistory()
        {
            Lobby.Start();
            Menu.Tab("Room");
            Lobby.See("ABC", "Private  |  Default", "Infection", "1 / 10", "USW  |  48 ms", "GORILLA");
            // Changing the room's gameMode property is picked up within 0.6 seconds and shown by
            // name.
            PhotonNetwork.CurrentRoom.CustomProperties["gameMode"] = "forestDEFAULTPROPHUNT";
            Driver.Seconds(0.6f);
            Assert.Equal("Prop Hunt", Lobby.Value("Mode"));
            Lobby.Touch("Copy room code");
            Assert.Equal("ABC", GUIUtility.systemCopyBuffer);
            Lobby.Touch("Add to favorites");
            Assert.Equal("ABC", S.Favorites.Value);
            Lobby.Touch("Join by code");
            // DEL removes the 7, so the typed code is "XYZ".
            foreach (var k in new[] { "X", "Y", "7", "DEL", "Z", "JOIN" }) Menu.Touch(k);
            Driver.Seconds(0.5f);
            Assert.Equal("XYZ", PhotonNetwork.CurrentRoom.Name);
            Menu.Touch("Back");
            Driver.Seconds(0.6f);
            Lobby.Seek("Favorites (1)");
            Lobby.Touch("Rejoin last room");
            Driver.Seconds(0.5f);
            Assert.Equal("ABC", PhotonNetwork.CurrentRoom.Name);
            // History lists rooms in order of first visit; rejoining ABC adds no second entry.
            Assert.Equal("ABC;XYZ", S.History.Value);
            Lobby.Touch("XYZ");
            Driver.Seconds(0.5f);
            Assert.Equal("XYZ", PhotonNetwork.CurrentRoom.Name);
            Lobby.Touch("join / remove");
            Lobby.Touch("Remove favorite");
            Lobby.Touch("Tap again to confirm");
            Assert.Equal("", S.Favorites.Value);
            Lobby.Touch("Clear history");
            Lobby.Touch("Tap again to confirm");
            Assert.Equal("", S.History.Value);
            Lobby.Touch("Disconnect");
            Lobby.Touch("Tap again to confirm");
            Assert.False(PhotonNetwork.InRoom);
            Game.NoErrors();
        }

        [Fact]
        public void VoiceTabShowsWhoIsTalkingAndMutesThroughTheLeaderboard()
        {
            Lobby.Start();
            // Ann at 3 m and Bob at 30 m lie on either side of the proximity limit set later.
            var ann = Lobby.Add("Ann", at: new Vector3(0, 0.3f, 3));
            var bob = Lobby.Add("Bob", at: new Vector3(0, 0.3f, 30));
            ann.GetComponent<GorillaSpeakerLoudness>().Loudness = 0.2f;
            G.T.offlineVRRig.GetComponent<GorillaSpeakerLoudness>().Loudness = 0.1f;
            Driver.Seconds(0.6f);
            Menu.Tab("Voice");
            Lobby.See("TALKING", "||||||");
            GorillaNetworking.GorillaComputer.instance.pttType = "PUSH TO TALK";
            Driver.Seconds(0.6f);
            Lobby.See("PTT");
            // Muting goes through the scoreboard mute buttons, which do nothing until the confirm.
            Lobby.Touch("Mute everyone (leaderboard)");
            Assert.False(Lobby.Line(ann).muteButton.isOn);
            Lobby.Touch("Tap again to confirm");
            Assert.True(Lobby.Line(ann).muteButton.isOn && Lobby.Line(bob).muteButton.isOn && Lobby.Voice(bob).mute);
            Lobby.Touch("Unmute everyone");
            Assert.False(Lobby.Line(ann).muteButton.isOn || Lobby.Voice(bob).mute);
            // Halfway along the slider gives 20 m, so Bob at 30 m is muted and Ann at 3 m is not;
            // moving the slider to 0 lifts the mute.
            Lobby.Slide("Proximity mute (m)", 0.5f);
            Driver.Seconds(0.6f);
            Lobby.See("You won't hear anyone over 20m away");
            Assert.True(Lobby.Voice(bob).mute && !Lobby.Voice(ann).mute);
            Lobby.Seek("WHO'S TALKING");
            Lobby.See("Ann", "100% talking");
            Lobby.Slide("Proximity mute (m)", 0f);
            Driver.Frames(2);
            Assert.False(Lobby.Voice(bob).mute);
            Game.NoErrors();
        }

        [Fact]
        public void LoudnessGuardAndBalancerTurnLoudPlayersDown()
        {
            Lobby.Start();
            var ann = Lobby.Add("Ann");
            var loud = ann.GetComponent<GorillaSpeakerLoudness>();
            loud.Loudness = 0.6f;
            Menu.Tab("Voice");
            Lobby.Touch("Loudness guard (ear-rape protection)");
            Driver.Frames(10);
            // A loudness of 0.6 brings the volume down to about 0.3 within 10 frames; after one
            // second of silence it climbs back to between 0.6 and 0.9.
            Assert.InRange(Lobby.Voice(ann).volume, 0.29f, 0.31f);
            loud.Loudness = 0f;
            Driver.Seconds(1);
            Assert.InRange(Lobby.Voice(ann).volume, 0.6f, 0.9f);
            Lobby.Touch("Loudness guard (ear-rape protection)");
            Driver.Frames(2);
            // Switching the guard off restores full volume within two frames.
            Assert.Equal(1f, Lobby.Voice(ann).volume);
            Lobby.Touch("Voice balancer");
            loud.Loudness = 0.3f;
            Driver.Seconds(5);
            // The balancer acts more slowly: after five seconds at loudness 0.3 the volume settles
            // between 0.45 and 0.7.
            Assert.InRange(Lobby.Voice(ann).volume, 0.45f, 0.7f);
            Game.NoErrors();
        }

        [Fact]
        public void ReportsGoThroughTheScoreboardOncePerPlayerAndReason()
        {
            Lobby.Start();
            var ann = Lobby.Add("Ann");
            var bob = Lobby.Add("Bob");
            Menu.Tab("Reports");
            Lobby.Touch("Ann");
            Lobby.Touch("Report: Cheating");
            // Nothing is reported until the confirm touch.
            Assert.Empty(GorillaPlayerScoreboardLine.reports);
            Lobby.Touch("Tap again to confirm");
            Assert.Equal((ann.Creator.UserId, "Ann", GorillaPlayerLineButton.ButtonType.Cheating), GorillaPlayerScoreboardLine.reports.Single());
            Lobby.See("Cheating  (confirmed)", "Ann (Cheating): Confirmed");
            Lobby.Touch("Cheating  (confirmed)");
            Lobby.Touch("Cheating  (confirmed)");
            // Touching a confirmed reason again sends nothing more.
            Assert.Single(GorillaPlayerScoreboardLine.reports);
            Lobby.Touch("Report: Toxicity");
            Lobby.Touch("Tap again to confirm");
            Assert.Equal(GorillaPlayerLineButton.ButtonType.Toxicity, GorillaPlayerScoreboardLine.reports[1].reason);
            Menu.Touch("Back");
            Lobby.See("Sent this session", "2");
            // With Bob's scoreboard line destroyed, his report goes through with status "Sent, not
            // confirmed".
            UnityEngine.Object.Destroy(Lobby.Line(bob).gameObject);
            Driver.Seconds(2.1f);
            Lobby.Touch("Bob");
            Lobby.Touch("Report: Hate Speech");
            // Waiting 3.1 seconds lets the armed confirm lapse, so the second touch only arms it
            // again and the count stays at 2.
            Driver.Seconds(3.1f);
            Lobby.Touch("Report: Hate Speech");
            Assert.Equal(2, GorillaPlayerScoreboardLine.reports.Count);
            Lobby.Touch("Tap again to confirm");
            Assert.Equal((bob.Creator.UserId, "Bob", GorillaPlayerLineButton.ButtonType.HateSpeech), GorillaPlayerScoreboardLine.reports[2]);
            Lobby.See("Hate Speech  (sent)", "Bob (Hate Speech): Sent, not confirmed");
            Game.NoErrors();
        }

        [Fact]
        public void AlertsPopUpAsChosen()
        {
            Lobby.Start();
            PhotonNetwork.LeaveRoom();
            // A four-player limit gives the "Room is full" alert something to fire on.
            GorillaNetworking.PhotonNetworkController.Instance.maxPlayers = 4;
            Lobby.Join("FULL");
            Menu.Tab("Alerts");
            Lobby.Touch("Room is full");
            // This touch switches the leave alert off, so "Ann left" reaches the timeline but
            // shows no toast.
            Lobby.Touch("Player leaves");
            S.AntiReportKeys.Value = "watch";
            var ann = Lobby.Add("Ann", props: new Dictionary<string, object> { { "GorillaWatch", 1 } });
            Assert.Equal("1", Lobby.Value("Flagged now"));
            // Bob, one metre away, switches to material 2; the local rig switching too is recorded
            // as a tag by Bob.
            Lobby.Add("Bob", at: new Vector3(0, 0.3f, 1f)).ChangeMaterialLocal(2);
            // Cal is added directly with a friend label, so the friend alert fires without the
            // usual wait.
            Notes.SetLabel(GameScene.AddRemote("Cal", Color.white, "LBAAA.").Creator.UserId, "Cal", 1);
            UnityEngine.XR.InputDevices.Set(UnityEngine.XR.XRNode.Head, "BatteryLevel", 0.15f);
            Driver.Seconds(0.6f);
            GameScene.RemoveRemote(ann);
            G.T.offlineVRRig.ChangeMaterialLocal(2);
            // 16 seconds give every queued toast time to be drawn and collected.
            Driver.Seconds(16);
            foreach (var t in new[] { "Ann joined", "Modded player", "Possible anti-report", "Room is full", "You got tagged!", "Your friend is here!", "Low headset battery" })
                Assert.True(Lobby.Toasted(t), t + ": " + string.Join(" | ", Lobby.Toasts));
            Assert.False(Lobby.Toasted("Ann left"));
            Assert.Contains(Timeline.Events, e => e.EndsWith("Ann left"));
            // TaggedBy entries hold the tagger's name before the "~".
            Assert.Equal("Bob", Social.TaggedBy.Single().Split('~')[0]);
            Lobby.Touch("Send a test alert");
            Assert.True(Lobby.Toasted("Test alert"));
            Assert.Contains("alert", Game.Played());
            Lobby.Touch("Alert sound");
            Assert.False(S.AlertSound.Value);
            Game.NoErrors();
        }

        [Fact]
        public void SocialAndStatsRememberTheLobby()
        {
            Lobby.Start();
            var ann = Lobby.Add("Ann", at: new Vector3(0, 0.3f, 1f));
            Lobby.Add("Bob");
            ann.ChangeMaterialLocal(2);
            Driver.Seconds(0.6f);
            G.T.offlineVRRig.ChangeMaterialLocal(2);
            Driver.Seconds(1);
            Menu.Tab("Social");
            // With Ann tagging the player, the Social tab shows a best time of 0:0.
            Lobby.See("Sleepy", "Bob", "best 0:0");
            Lobby.Touch("Lobby timeline");
            Lobby.See("Ann joined (STEAM)", "Ann got tagged", "You were tagged by Ann");
            Menu.Touch("Back");
            Lobby.Touch("Who tagged me");
            Lobby.See("Ann", "1 time");
            Menu.Touch("Back");
            Lobby.Seek("SESSION RECAP");
            Lobby.See("1 rooms  |  tagged 1x");

            Notes.SetLabel(ann.Creator.UserId, "Ann", 3);
            S.PlayDate.Value = DateTime.Now.ToString("yyyy-MM-dd");
            // 1795 seconds is five seconds short of the 30-minute goal that the slider sets next
            // (0.1 of its track), so the following ten seconds of play cross it and raise the
            // toast.
            S.PlaySeconds.Value = 1795;
            Menu.Tab("Stats");
            Lobby.See("Rooms joined", "Times tagged");
            Lobby.Slide("Daily goal (min)", 0.1f);
            Assert.Equal(30, S.GoalMinutes.Value);
            Driver.Seconds(10);
            Assert.True(Lobby.Toasted("Daily goal reached"));
            Lobby.Seek("Playtime today");
            Lobby.See("30:");
            Lobby.Seek("RECENTLY PLAYED WITH");
            Lobby.See("Ann", "1 room");
            Lobby.Seek("Good tagger");
            // Touching the room code opens that room's record, listing both players met there.
            Lobby.Touch("ABC");
            Lobby.See("Room ABC", "Ann", "Bob", "Join this room");
            Menu.Touch("Back");
            Lobby.Touch("Clear lobby history");
            Lobby.Touch("Tap again to confirm");
            // Clearing the lobby history after the confirm empties History.All.
            Assert.Empty(History.All);
            Game.NoErrors();
        }
    }
}
