/*
 * Tests for the player scanner, cheat checks, player detail page, code lists, nametags and aiming
 * gun, all run in a simulated lobby. Each test calls Lobby.Start, adds remote players with a name,
 * a cosmetics string, custom properties and a position, then advances time with Driver.Seconds or
 * Driver.Frames so the periodic scan and checks get to run. It then asserts on the scanned
 * records, on texts seen in the menu or world, and on files in the config folder. Most tests end
 * with Game.NoErrors, so a logged error anywhere fails the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace TorriFen.Tests
{
    public class ScanTests
    {
        [Fact]
        public void TheScanReadsEachPlayerAndThePlayersTabListsThem()
        {
            Lobby.Start();
            Lobby.Add("<b>A</b>lice_the_very_long", at: new Vector3(0, 0.3f, 6));
            var bob = Lobby.Add("Bob", "FIRST LOGIN,LBAAA.", at: new Vector3(0, 0.3f, 2));
            Lobby.Add("Cat", "LBAAA.,LMAAA.", at: new Vector3(0, 0.3f, 4));
            var dan = Lobby.Add("Dan", "", new Dictionary<string, object> { { "genesis", 1 } }, at: new Vector3(0, 0.3f, 8));
            // Before any time passes, Dan's platform reads "...", so platform is only filled in
            // once the scan has run.
            Assert.Equal("...", Lobby.P("Dan").Platform);
            // Material 2 makes Bob count as tagged, and the loudness of 0.4 makes him count as
            // speaking. Cat gets neither, which gives the negative case.
            bob.ChangeMaterialLocal(2);
            bob.GetComponent<GorillaSpeakerLoudness>().Loudness = 0.4f;
            // Nine seconds leaves room for every scan pass to finish before the asserts.
            Driver.Seconds(9);

            // The long name loses its angle brackets and is cut to 14 characters:
            // "<b>A</b>lice_the_very_long" becomes "bA/blice_the_very_long", and the first 14
            // characters of that are "bA/blice_the_v".
            Assert.Equal(new[] { "Bob", "Cat", "bA/blice_the_v", "Dan" }, Players.All.Select(p => p.Name));
            // The platform follows the cosmetics string given to Lobby.Add. Bob's, Cat's, the
            // default and Dan's empty string give these four values in that order.
            Assert.Equal(new[] { "OCULUS PC", "QUEST", "STEAM", "?" }, Players.All.Select(p => p.Platform));
            var b = Lobby.P("Bob");
            Assert.True(b.Tagged && b.Speaking && !Lobby.P("Cat").Tagged);
            Assert.Equal("8 2 1", b.ColorCode);
            // Bob stands 2 units away. The range allows for the head offset from the standing
            // position.
            Assert.InRange(b.Dist, 1.9f, 2.2f);
            Assert.Equal("GORILLA", Players.Self.Name);

            Menu.Tab("Players");
            // Dan's row reads "?  |  CHEAT" because his genesis key marks a cheat menu.
            Lobby.See("OCULUS PC", "bA/blice_the_v", "?  |  CHEAT");
            var list = Menu.Texts();
            // Dan's row comes ahead of nearer Bob, so the tab order is not the plain distance
            // order of Players.All.
            Assert.True(list.IndexOf("Dan") < list.IndexOf("Bob"));
            Game.NoErrors();
        }

        [Fact]
        public void ModsAreReadFromTheirKeysAndTheGamesOwnKeysAreLearned()
        {
            Lobby.Start();
            // The local player carries seasonPass too, so that key counts as seen on the local
            // player as well as on Ann.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "seasonPass", 1 } });
            Lobby.Add("Ann", props: new Dictionary<string, object> { { "GorillaWatch", 1 }, { "genesis", 1 }, { "mycamstream", 1 }, { "seasonPass", 1 }, { "PlayFabId", 1 }, { "shared", 1 } });
            Lobby.Add("Ben", props: new Dictionary<string, object> { { "void_menu_open", true }, { "mods", "Foo, Bar,Foo" }, { "shared", 1 } });
            Lobby.Add("Cal", props: new Dictionary<string, object> { { "shared", 1 } });
            // Learning needs enough players. With three property sets the shared key is still
            // shown as an unknown mod.
            Assert.Equal(new[] { "Other mod: shared" }, Lobby.P("Cal").Mods);          // three sets: nothing learned yet
            // Dee carries the first 26 known codes at once, and that is expected to mark her as
            // faked with no mods listed.
            Lobby.Add("Dee", props: CodeSet(26));
            Driver.Seconds(0.6f);

            // Learned game keys are kept in S.VanillaKeys as one semicolon-separated string.
            Assert.Contains("seasonPass", S.VanillaKeys.Value.Split(';'));
            // seasonPass, PlayFabId and shared are dropped from Ann's list. Only known codes and
            // the camera key remain, in this order.
            Assert.Equal(new[] { "Genesis (cheat menu)", "Gorilla Watch", "Camera mod: mycamstream" }, Lobby.P("Ann").Mods);
            Assert.True(Lobby.P("Ann").CheatMenu);
            // Ben's "mods" property "Foo, Bar,Foo" is shown with the duplicate Foo gone. The
            // void_menu_open flag shows as a separate "Now:" entry because it is live state.
            Assert.Equal(new[] { "Void (cheat menu)", "Other mod: mods", "Now: Void menu open right now", "Their mod list: Foo, Bar..." }, Lobby.P("Ben").Mods);
            Assert.Empty(Lobby.P("Cal").Mods);                                     // shared by 3 of 4: the game's own
            Assert.True(Lobby.P("Dee").Faked);
            Assert.Empty(Lobby.P("Dee").Mods);

            Menu.Tab("Players");
            Lobby.Touch("Browse everyone's mods");
            // Page one lists Ann and Ben with "!" marks, plus Ben's live Void entry.
            Lobby.See("1 OF 2", "Ann !", "Ben !", "Void menu open right now", "live");
            Menu.Touch("NEXT >");
            Lobby.See("2 OF 2", "Gorilla Watch", "not a cheat");
            // Touching Ben's entry from page two goes back to the page that shows his live entry.
            Lobby.Touch("Ben !");
            Lobby.See("1 OF 2", "Void menu open right now");
            Game.NoErrors();
        }

        /// <summary>
        /// Builds a property set from the first n keys of this fixed list of 27 known codes, each
        /// with value 1. Take stops at the list end, so any n above 27 gives all of them.
        /// </summary>
        static Dictionary<string, object> CodeSet(int n) => new[] { "genesis", "HP_Left", "GrateVersion", "BANANAOS", "GC", "CarName", "cronos", "ORBIT",
            "MP25", "GorillaWatch", "InfoWatch", "BananaPhone", "Vivid", "RGBA", "shirtversion", "gpronouns", "gfaces", "pmversion", "gtrials", "msp",
            "gorillastats", "tictactoe", "ccolor", "imposter", "cats", "elux", "obsidianmc" }.Take(n).ToDictionary(k => k, k => (object)1);

        [Fact]
        public void CheatFlagsAlertAndGoOnTheTimeline()
        {
            Lobby.Start();
            // Cat's worn item is not in her owned cosmetics string, which is what the unlocker
            // check looks for.
            Lobby.Add("Cat", "LBAAA.,LMAAA.,LFAAA.,LSAAA.", worn: new[] { "LBADE." });
            var eve = Lobby.Add("Eve", props: new Dictionary<string, object> { { "GorillaWatch", 1 }, { "BANANAOS", 1 } });
            var fox = Lobby.Add("Fox");
            // The keys are removed after Eve joined. Codes that vanish mid-room are reported as
            // "possible", not "detected".
            foreach (var k in new[] { "GorillaWatch", "BANANAOS" }) eve.Creator.PlayerRef.CustomProperties.Remove(k);
            // A code 68 event from Fox carrying "tp" is fed straight into the client's event
            // handler, as if it had arrived from the network.
            PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 68, Sender = fox.Creator.ActorNumber, CustomData = new object[] { "tp" } });
            // Eleven seconds gives the cosmetics check, which runs on a longer cycle than the
            // others here, time to finish.
            Driver.Seconds(11);

            Assert.Contains("Wiped their mod codes (checker bypass) - possible", Lobby.P("Eve").Cheats);
            Assert.Contains("Console admin command: tp - detected", Lobby.P("Fox").Cheats);
            Assert.Contains("Wearing cosmetics they don't own (cosmetics unlocker) - detected", Lobby.P("Cat").Cheats);
            Assert.True(Lobby.Toasted("Possible cheat") && Lobby.Toasted("Console admin") && Lobby.Toasted("Cat: Wearing cosmetics"));
            Assert.Contains(Timeline.Events, e => e.EndsWith("Eve: Wiped their mod codes (checker bypass)"));
            Assert.Contains(Timeline.Events, e => e.EndsWith("Cat: Wearing cosmetics they don't own (cosmetics unlocker)"));

            Menu.Tab("Players");
            // Takes the text right after Cat's name in the Players tab and checks that its last
            // "|" part reads CHEAT.
            Assert.Equal("CHEAT", Menu.Texts().SkipWhile(t => t != "Cat").Skip(1).First().Split("|").Last().Trim());
            Assert.Equal(3, Players.CheaterCount);
            // Leaving and rejoining "ABC" must clear the flags stored under Fox's actor number,
            // even though the room code is the same.
            PhotonNetwork.LeaveRoom();
            Driver.Frames(2);
            Lobby.Join("ABC");
            Assert.Empty(CheatCheck.Flags(fox.Creator.ActorNumber));
            Game.NoErrors();
        }

        [Fact]
        public void VerdictsStayInTheRoomTheyWereMadeIn()
        {
            Lobby.Start();
            var fox = Lobby.Add("Fox");
            int actor = fox.Creator.ActorNumber;
            // Fox is flagged in room ABC through the same event code, this time carrying "kick".
            PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 68, Sender = actor, CustomData = new object[] { "kick" } });
            Driver.Seconds(0.6f);
            Assert.NotEmpty(Lobby.P("Fox").Cheats);
            Menu.Tab("Room");
            Lobby.Touch("Join by code");
            // These keys spell NEW on the join keypad, then JOIN confirms.
            foreach (var k in new[] { "N", "E", "W", "JOIN" }) Menu.Touch(k);
            Driver.Seconds(1.5f);
            Assert.Equal("NEW", PhotonNetwork.CurrentRoom.Name);
            Lobby.Add("Amy");
            // Amy gets the same actor number Fox had in the old room. Her empty flags show that
            // verdicts are keyed to the room and not to the actor number alone.
            Assert.Equal(actor, Lobby.P("Amy").Actor);
            Assert.Empty(Lobby.P("Amy").Cheats);
            // Switching rooms writes a "Left ABC" event to the timeline.
            Assert.Contains(Timeline.Events, e => e.EndsWith("Left ABC"));
            Game.NoErrors();
        }

        [Fact]
        public void CheckerSettingsSwitchChecksOff()
        {
            Lobby.Start();
            Menu.Tab("Players");
            Lobby.Touch("Cheat checker settings");
            // Each touch switches one check off: console messages, the pop-up and the cosmetics
            // check.
            Lobby.Touch("Console menu messages");
            Lobby.Touch("Pop-up when something is spotted");
            Lobby.Touch("Cosmetics they don't own");
            Assert.False(S.CheckConsole.Value || S.AlertCheats.Value || S.CheckCosmetics.Value);
            var fox = Lobby.Add("Fox", "LBAAA.,LMAAA.,LFAAA.,LSAAA.", worn: new[] { "LBADE." });
            // Fox both wears an unowned item and sends a console event. With those checks off,
            // neither may produce a flag.
            PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 68, Sender = fox.Creator.ActorNumber, CustomData = new object[] { "confirmusing", "2.1", "Sample" } });
            Driver.Seconds(11);
            Assert.Empty(Lobby.P("Fox").Cheats);
            Game.NoErrors();
        }
    }

    public class PlayersTests
    {
        [Fact]
        public void PlayerDetailShowsWhoTheyAreAndActsOnThem()
        {
            Lobby.Start();
            var ann = Lobby.Add("Ann", props: new Dictionary<string, object> { { "GorillaWatch", 1 } });
            // Lobbies logged on earlier days (History.All, newest first), as read from ElvomexHistory.txt.
            string Day(int ago) => DateTime.Now.AddDays(-ago).ToString("MMM d  h:mm tt");
            // Ann appears in two earlier lobbies, one and three days ago. Counting the current
            // lobby gives "3 lobbies", and today plus yesterday make a run of 2 days. The gap at
            // day 3 ends that run.
            History.All.AddRange(new[] { new History.Entry { Time = Day(1), Code = "OLD", Names = { "Ann", "Zed" } }, new History.Entry { Time = Day(3), Code = "OLDER", Names = { "Ann" } } });
            string id = ann.Creator.UserId;
            Menu.Tab("Players");
            Lobby.Touch("Ann");
            Menu.Touch("Open info panel");
            Assert.True(InfoPanel.IsOpen);
            Lobby.See("STEAM", "3 lobbies, last " + Day(1), "played together 2 days in a row");
            // The account-created date is expected to show as 365 days before today in UTC.
            Lobby.See(DateTime.UtcNow.AddDays(-365).ToString("MMM d, yyyy"));
            Lobby.Seek("Gorilla Watch");
            Lobby.See("not a cheat");
            // One touch of Label sets the label to Friend, and the notes file stores it as index
            // 1.
            Lobby.Touch("Label");
            Assert.Equal("Friend", Notes.LabelName(id));
            Lobby.Touch("Add a note");
            foreach (var k in new[] { "H", "I", "SAVE" }) Menu.Touch(k);
            Assert.Equal("HI", Notes.Note(id));
            // A notes file line has the form id|label|note|name, so Ann's line is her id, 1, HI
            // and Ann.
            Assert.Contains(id + "|1|HI|Ann", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "ElvomexNotes.txt")));
            Lobby.Touch("Copy color code");
            Assert.Equal("8 2 1", GUIUtility.systemCopyBuffer);
            Lobby.Touch("Mute (leaderboard)");
            // Mute from the detail page must set both the leaderboard line's mute button and the
            // voice source's mute.
            Assert.True(Lobby.Line(ann).muteButton.isOn && Lobby.Voice(ann).mute);
            Lobby.Slide("Volume", 0.5f);
            // The volume is saved per player id and applied to that player's voice source.
            Assert.Equal(0.5f, Voice.Get(id), 3);
            Assert.Equal(0.5f, Lobby.Voice(ann).volume, 3);
            Lobby.Touch("Copy player ID");
            Assert.Equal(id, GUIUtility.systemCopyBuffer);
            Lobby.Touch("Report this player");
            // Opening a report from the detail page starts with the Cheating reason.
            Lobby.See("Reporting", "Report: Cheating");
            Game.NoErrors();
        }

        [Fact]
        public void AccountAgeFallsBackToTheProfileAndSaysWhenTheGameBlocksIt()
        {
            Lobby.Start();
            // With account info refused, the created date must come from the profile instead, and
            // it is expected to be the same date.
            PlayFab.PlayFabServer.AllowAccountInfo = false;
            Lobby.Add("Ann");
            Menu.Tab("Players");
            Lobby.Touch("Ann");
            Driver.Seconds(0.6f);
            Lobby.See(DateTime.UtcNow.AddDays(-365).ToString("MMM d, yyyy"));
            Menu.Touch("Back");
            // With both sources refused, the page shows the refusal reason. Both flags stay off
            // for the rest of this test.
            PlayFab.PlayFabServer.AllowProfileCreated = false;
            Lobby.Add("Bob");
            Lobby.Touch("Bob");
            Driver.Seconds(0.6f);
            Lobby.See("Blocked by game (NotAuthorized)");
            Game.NoErrors();
        }

        // A small site on this machine stands in for the code list's web address.
        sealed class Site : IDisposable
        {
            /// <summary>
            /// The listener answers every request with whatever Body and Code hold at that moment,
            /// so a test can change the reply between fetches.
            /// </summary>
            readonly HttpListener http = new HttpListener();
            /// <summary>
            /// Both fields are volatile because the test thread writes them while the listener task
            /// reads them.
            /// </summary>
            public volatile string Body = "";
            public volatile int Code = 200;
            /// <summary>
            /// Keeps the earlier value of the redirect variable so Dispose can put it back.
            /// </summary>
            readonly string was = Environment.GetEnvironmentVariable("TUM_URL_REDIRECT");
            public Site()
            {
                // Binding port 0 lets the system pick a free port. The port is then released and
                // reused for the HTTP listener.
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                http.Prefixes.Add($"http://127.0.0.1:{port}/");
                http.Start();
                // The variable holds a "from=>to" pair, so requests to the code list's address are
                // sent to this local listener.
                Environment.SetEnvironmentVariable("TUM_URL_REDIRECT", $"https://tackzysutility.example/=>http://127.0.0.1:{port}/");
                Task.Run(() =>
                {
                    // Close makes IsListening false and makes GetContext throw. The empty catch
                    // swallows that throw and the loop ends.
                    while (http.IsListening)
                    {
                        try
                        {
                            var c = http.GetContext();
                            var b = System.Text.Encoding.UTF8.GetBytes(Body);
                            c.Response.StatusCode = Code;
                            c.Response.OutputStream.Write(b, 0, b.Length);
                            c.Response.Close();
                        }
                        catch { }
                    }
                });
            }
            /// <summary>
            /// The variable is restored before the listener closes, so later tests do not keep
            /// pointing at a dead port.
            /// </summary>
            public void Dispose() { Environment.SetEnvironmentVariable("TUM_URL_REDIRECT", was); http.Close(); }
        }

        static void Fetched(string was = "x")
        {
            // Polls at most 500 times, sleeping 10 ms and stepping one frame each time, until the
            // status is neither the old value nor "checking...". That gives roughly five seconds
            // before it gives up, and the 0.6 s after it lets the menu update.
            for (int i = 0; i < 500 && (CheatCheck.OnlineStatus == was || CheatCheck.OnlineStatus == "checking..."); i++) { Thread.Sleep(10); Driver.Frame(); }
            Driver.Seconds(0.6f);
        }

        static void GetTheLatestList()
        {
            // Setting the status to "x" first lets Fetched notice a new result even when the new
            // status text matches the old one.
            CheatCheck.OnlineStatus = "x";
            Lobby.Touch("Get the latest list");
            Fetched();
        }

        [Fact]
        public void TheLatestCodeListIsDownloadedCachedAndKeptWhenTheSiteFails()
        {
            // The site is running before Lobby.Start, so the fetch made at startup already reaches
            // it.
            using var site = new Site { Body = "zzcode = Zed Menu | Cheat\n" };
            Lobby.Start();
            Fetched("not checked yet");
            // builtin is taken after the startup fetch, so it already counts zzcode.
            int builtin = CheatCheck.CodeCount;
            Assert.StartsWith("updated", CheatCheck.OnlineStatus);
            Menu.Tab("Players");
            Lobby.Touch("Cheat checker settings");
            site.Body = "# list\nzzcode = Zed Menu | Cheat\nnewcode = New Thing | utility\n~fragx = Frag Mod | ut\n";
            GetTheLatestList();
            Assert.StartsWith("updated", CheatCheck.OnlineStatus);
            // The new list names zzcode again plus two more lines, and the count is expected to
            // rise by exactly one.
            Assert.Equal(builtin + 1, CheatCheck.CodeCount);
            Lobby.Seek("Codes loaded");
            Lobby.See((builtin + 1).ToString());
            // The cache file holds the downloaded text exactly as received, comment lines
            // included.
            Assert.Equal(site.Body, File.ReadAllText(CheatCheck.CachePath));
            Lobby.Add("Ann", props: new Dictionary<string, object> { { "zzcode", 1 }, { "myFRAGXkey", 1 }, { "NEWCODE", 1 } });
            // zzcode matches exactly, NEWCODE matches regardless of case, and myFRAGXkey matches
            // the "~fragx" entry as a substring. Only the "Cheat" type adds "(cheat menu)".
            Assert.Equal(new[] { "Zed Menu (cheat menu)", "Frag Mod", "New Thing" }, Lobby.P("Ann").Mods);

            site.Body = "# nothing here\n";
            GetTheLatestList();
            // A list with only comment lines is refused, so the earlier codes and cache stay in
            // place.
            Assert.Equal("the online list was empty", CheatCheck.OnlineStatus);
            site.Code = 500;
            GetTheLatestList();
            // An HTTP 500 falls back to the cached download. The cache text and the code count are
            // both unchanged.
            Assert.Equal("offline, using last download", CheatCheck.OnlineStatus);
            Assert.Contains("newcode", File.ReadAllText(CheatCheck.CachePath));
            Assert.Equal(builtin + 1, CheatCheck.CodeCount);
            Game.NoErrors();
        }

        [Fact]
        public void MyCodesFileIsWrittenWithItsTemplateAndReloadedOnTop()
        {
            Lobby.Start();
            var file = Path.Combine(BepInEx.Paths.ConfigPath, "ElvomexModKeys.txt");
            // Lobby.Start creates the file with its template header when it is missing.
            Assert.StartsWith("# Elvomex known mod codes", File.ReadAllText(file));
            // The genesis line overrides the built-in name and type. The mine line keeps its inner
            // "|" in the name and takes its type from the last part. The bad=line entry is not
            // taken as a code.
            File.AppendAllLines(file, new[] { "genesis = Not Genesis | Utility", "mine = My Menu|With Bar | cheater", "bad=line" });
            Menu.Tab("Players");
            Lobby.Touch("Cheat checker settings");
            Lobby.Touch("Reload my codes file");
            Assert.True(Lobby.Toasted("Codes reloaded"));
            Lobby.Add("Ann", props: new Dictionary<string, object> { { "genesis", 1 }, { "MINE", 1 }, { "bad", 1 } });
            // MINE matches "mine" regardless of case. Because bad=line did not register, Ann's
            // "bad" key still shows as an unknown mod.
            Assert.Equal(new[] { "My Menu|With Bar (cheat menu)", "Not Genesis", "Other mod: bad" }, Lobby.P("Ann").Mods);
            File.Delete(file);
            // Reloading after the file is deleted writes the template again.
            Lobby.Touch("Reload my codes file");
            Assert.True(File.Exists(file));
            Game.NoErrors();
        }
    
        /// <summary>
        /// Finds the world text under the nametag objects whose text equals the name; the result is
        /// null when no tag shows that name.
        /// </summary>
        static TMPro.TMP_Text Tag(string name) => Lobby.World("ElvomexTag", name);
        /// <summary>
        /// Reads the "info" text next to the name tag and passes it through Menu.Plain before it is
        /// compared.
        /// </summary>
        static string Info(string name) => Menu.Plain(Tag(name).transform.parent.Find("info").GetComponent<TMPro.TMP_Text>().text);

        [Fact]
        public void NametagsFloatOverPlayersAndShowWhatIsChosen()
        {
            Lobby.Start();
            var ann = Lobby.Add("Ann", props: new Dictionary<string, object> { { "genesis", 1 } }, at: new Vector3(0, 0.3f, 5));
            var bob = Lobby.Add("Bob", "LBAAA.", at: new Vector3(0, 0.3f, 50));
            bob.ChangeMaterialLocal(1);
            Driver.Seconds(0.6f);
            // Ann is 5 units away. Her default info line shows platform, cheat mark, mod count and
            // FPS.
            Assert.Equal("STEAM  |  CHEAT  |  1 MOD  |  72 FPS", Info("Ann"));
            Assert.Equal(ann.headMesh.transform.position.y + 0.3f, Tag("Ann").transform.root.position.y, 3);
            // At 50 units Bob is beyond the default maximum distance, so he has no tag.
            Assert.Null(Tag("Bob"));

            Menu.Tab("Nametags");
            Lobby.Slide("Max distance", 1f);
            Lobby.Slide("Height", 1f);
            // Each touch toggles one field: Platform, FPS and Mod count go off, and Distance goes
            // on.
            foreach (var t in new[] { "Platform", "FPS", "Mod count", "Distance" }) Lobby.Touch(t);
            Driver.Seconds(0.3f);
            Assert.Equal("5m", Info("Ann"));
            Assert.Equal("50m  |  TAGGED", Info("Bob"));
            // The height slider at 1 lifts the tag from 0.3 to 0.8 above the head.
            Assert.Equal(ann.headMesh.transform.position.y + 0.8f, Tag("Ann").transform.root.position.y, 3);
            // Bob is tagged through material 1, so his tag's lava background is enabled.
            Assert.True(Tag("Bob").transform.parent.Find("bg/lava").GetComponent<UnityEngine.UI.RawImage>().enabled);
            ann.GetComponent<GorillaSpeakerLoudness>().Loudness = 0.3f;
            // The preview option adds a tag over the local player, named GORILLA.
            Lobby.Touch("My own tag (preview)");
            Driver.Seconds(0.6f);
            Assert.NotNull(Tag("GORILLA"));
            var dot = Tag("Ann").transform.parent.Find("dot").GetComponent<UnityEngine.UI.Image>();
            // The talking dot is this green while Ann's loudness of 0.3 counts as speaking.
            Assert.Equal(new Color(0.35f, 1f, 0.55f), dot.color);
            Lobby.Touch("Talking dot");
            Driver.Frames(10);
            Assert.NotEqual(new Color(0.35f, 1f, 0.55f), dot.color);   // off while Ann still talks
            Lobby.Touch("Nametags");
            Assert.False(S.Tags.Value);
            // Switching nametags off removes the tags from the world.
            Assert.Null(Tag("Ann"));
            Game.NoErrors();
        }

        [Fact]
        public void NametagStylesCycleAndResetTogether()
        {
            Lobby.Start();
            Lobby.Add("Ann", at: new Vector3(0, 0.3f, 5));
            Menu.Tab("Nametags");
            Lobby.Touch("Tag style");
            Lobby.See("Badges", "Card with coloured info badges");
            Driver.Seconds(0.3f);
            // The Badges style writes its info as TMP mark tags.
            Assert.Contains("<mark=", Tag("Ann").transform.parent.Find("info").GetComponent<TMPro.TMP_Text>().text);
            Lobby.Touch("Font");
            Assert.Equal("Match menu", S.TagFont.Value);
            Lobby.Touch("Name color");
            Lobby.Touch("Info style");
            Lobby.See("Their color", "Plain text");
            Lobby.Slide("Size", 1f);
            Driver.Seconds(0.3f);
            // The size slider at 1 gives a font size of 80.
            Assert.Equal(80f, Tag("Ann").fontSize, 2);
            // With "Their color", the name takes Ann's own color.
            Assert.Equal(new Color(0.9f, 0.2f, 0.1f), Tag("Ann").color);
            Lobby.Touch("Reset nametag style");
            // Reset needs a second tap to confirm. Afterwards all five style settings are back to
            // their defaults.
            Lobby.Touch("Tap again to confirm");
            Assert.Equal((0, "Preset", -1, -1, 1f), (S.TagPreset.Value, S.TagFont.Value, S.TagColorMode.Value, S.TagBadges.Value, S.TagSize.Value));
            Game.NoErrors();
        }

        [Fact]
        public void OwnIconPicturesAreTakenFromTheFolder()
        {
            Lobby.Start();
            Lobby.Add("Ann", at: new Vector3(0, 0.3f, 5));
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "ElvomexIcons");
            var pic = new Texture2D(8, 6);
            File.WriteAllBytes(Path.Combine(dir, "steam.png"), pic.EncodeToPNG());
            File.WriteAllText(Path.Combine(dir, "quest.png"), "not a picture");
            // 2.2 seconds gives the icon folder time to be read again.
            Driver.Seconds(2.2f);
            var icon = Tag("Ann").transform.parent.Find("icon").GetComponent<UnityEngine.UI.Image>();
            // A custom picture is used at its own size, 8 wide, and is not tinted: the image color
            // stays white.
            Assert.Equal((8, Color.white), (icon.sprite.texture.width, icon.color));
            Menu.Tab("Nametags");
            Lobby.Seek("steam.png");
            // One of the three icon slots has a custom picture. The unreadable quest.png is
            // reported rather than used.
            Lobby.See("1/3 custom", "custom (8x6)");
            Lobby.Seek("quest.png");
            Lobby.See("couldn't load");
            File.Delete(Path.Combine(dir, "steam.png"));
            Lobby.Touch("Reload icon images");
            Lobby.See("0/3 custom");
            Driver.Seconds(0.3f);
            // With the picture deleted and the icons reloaded, the built-in icon returns, tinted
            // with the platform color.
            Assert.Equal(Themes.PlatformColor("STEAM"), Tag("Ann").transform.parent.Find("icon").GetComponent<UnityEngine.UI.Image>().color);
            Game.NoErrors();
        }

        [Fact]
        public void TheInfoGunPicksThePlayerItPointsAtAndOpensTheirPanel()
        {
            Lobby.Start();
            // Ann and Bob stand on either side at the same distance, so only the aim decides who
            // gets picked.
            var ann = Lobby.Add("Ann", at: new Vector3(2, 0.3f, 6));
            Lobby.Add("Bob", at: new Vector3(-2, 0.3f, 6));
            var hand = G.Hand(false);
            // The hand from G.Hand(false) is turned to point at Ann's head before the grab is
            // pressed.
            hand.rotation = Quaternion.LookRotation(ann.headMesh.transform.position - hand.position);
            ControllerInputPoller.instance.rightGrab = true;
            Driver.Frames(2);
            // Holding grab shows a hover card naming the player in line, with a prompt to pull the
            // trigger.
            Assert.Contains("Ann", Lobby.World("ElvomexHoverCard", "pull trigger").text);
            // A full trigger press held for two frames picks Ann, then both inputs are released.
            ControllerInputPoller.instance.rightControllerIndexFloat = 1f;
            Driver.Frames(2);
            ControllerInputPoller.instance.rightControllerIndexFloat = 0f;
            ControllerInputPoller.instance.rightGrab = false;
            Driver.Seconds(1);
            Assert.True(InfoPanel.IsOpen);
            // Picking sends a vibration at amplitude 0.3 to the hand that is not the left one.
            Assert.Contains(G.T.vibrations, v => !v.left && v.amplitude == 0.3f);
            Assert.NotNull(Lobby.World("ElvomexInfoPanel", DateTime.UtcNow.AddDays(-365).ToString("MMM d, yyyy")));
            Lobby.Press(Lobby.World("ElvomexInfoPanel", "Copy ID"));
            Assert.Equal(ann.Creator.UserId, GUIUtility.systemCopyBuffer);
            Lobby.Press(Lobby.World("ElvomexInfoPanel", "Mute"));
            Assert.True(Lobby.Line(ann).muteButton.isOn);
            Lobby.Press(Lobby.World("ElvomexInfoPanel", "Report"));
            // A report from the world panel starts with Toxicity, unlike the detail page's
            // Cheating.
            Lobby.See("Reporting", "Ann", "Report: Toxicity");
            Game.NoErrors();
        }
    }
}
