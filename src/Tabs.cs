/*
 * Builds every page of the in-game menu as data. The All table pairs each tab with a factory that
 * returns a Page, and each Page holds a builder that returns a fresh list of items (info rows,
 * buttons, toggles, steppers, cycles, key rows, tiles) each time it runs. Moving between pages
 * goes through ElvomexMenu.Push, Pop, ResetPage and Refresh. Static fields keep state across
 * rebuilds: the keypad buffers, the selected modded player, the mods sub-tab, the sandbox
 * category, the 0-9 colour digits and the theme editor's HSV buffer. Text passed as a plain string
 * is fixed when the builder runs, while text passed as a lambda is read through the delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen
{
    /// <summary>
    /// Static holder of the tab table and of every page factory and builder. No instance exists, so
    /// all state the pages share lives in static fields further down.
    /// </summary>
    public static class Tabs
    {
        /// <summary>
        /// Index of the "Reports" entry in All. Counting from Home at 0, Reports is the ninth
        /// entry, so this constant must move if entries are inserted or reordered before it.
        /// </summary>
        public const int ReportTab = 8;
        /// <summary>
        /// Keypad alphabet: 26 letters and 10 digits, 36 characters in all. Row and TextKeypad cut
        /// it into 4 rows of 9, so its length must stay 4 × 9.
        /// </summary>
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// Code shown by the room code generator on the Tools page. It is filled once when the
        /// class first initialises and replaced only by the "Generate new code" button.
        /// </summary>
        private static string genCode = Social.NewCode();
        /// <summary>
        /// Labels for the Mods strip. Their order must match the switch in ModsPage: 0 Movement, 1
        /// Visual, 2 Fun, 3 Sandbox, 4 Tools.
        /// </summary>
        private static readonly string[] ModsSubs = new[] { "Movement", "Visual", "Fun", "Sandbox", "Tools" };
        /// <summary>
        /// Index of the selected Mods sub-page. It starts at 0 (Movement) and is set only by the
        /// strip buttons.
        /// </summary>
        private static int modsSub;

        /// <summary>
        /// Tab table in display order. Each entry gives a full name, a short caps label, an icon
        /// key and the factory that builds the page. Several tabs reuse an icon key, for example
        /// "perf", "players" and "move".
        /// </summary>
        public static readonly TabDef[] All =
        {
            new TabDef("Home", "HOME", "home", Home),
            new TabDef("Players", "PLAYERS", "players", PlayerList),
            new TabDef("Nametags", "TAGS", "tag", NametagPage),
            new TabDef("World", "WORLD", "world", WorldPage),
            new TabDef("Room", "ROOM", "room", RoomPage),
            new TabDef("Voice", "VOICE", "voice", VoicePage),
            new TabDef("Camera", "CAMERA", "camera", CameraPage),
            new TabDef("Cosmetics", "ITEMS", "cosmetics", CosmeticsPage),
            new TabDef("Reports", "REPORT", "report", ReportList),
            new TabDef("Style", "STYLE", "style", StylePage),
            new TabDef("Modes", "MODES", "modes", ModesPage),
            new TabDef("Shaders", "SHADERS", "shaders", ShadersPage),
            new TabDef("Performance", "PERF", "perf", PerformancePage),
            new TabDef("Accessibility", "ACCESS", "access", AccessPage),
            new TabDef("Music", "MUSIC", "music", MusicPage),
            new TabDef("Alerts", "ALERTS", "alerts", AlertsPage),
            new TabDef("Stats", "STATS", "stats", StatsPage),
            new TabDef("Tools", "TOOLS", "tools", ToolsPage),
            new TabDef("Trainer", "TRAINER", "perf", TrainerPage),
            new TabDef("Social", "SOCIAL", "players", SocialPage),
            new TabDef("Awards", "AWARDS", "star", AwardsPage),
            new TabDef("Mods", "MODS", "move", ModsPage),
        };

        // ---------------------------------------------------- home and players

        private static string Fps => Mathf.RoundToInt(Hud.Fps).ToString();

        /// <summary>
        /// Home dashboard. The fixed rows come first, then QuickPanel.Items is spliced in between
        /// the "Quick panel" header and the edit button by two Concat calls. That is why the list
        /// is built in three parts and turned into a List at the end.
        /// </summary>
        private static Page Home() => new Page("Home", () => new List<Item>
        {
            new ProfileItem { },
            new InfoItem("Lobby vibe", () => G.InRoom ? Social.Vibe : "-"),
            new InfoItem("Friends here", () => Social.FriendsHere.Count > 0
                ? string.Join(", ", Social.FriendsHere) : "none"),
            new InfoItem("Room", () => G.InRoom
                ? $"{G.RoomCode}  ({G.PlayerCount}/{G.MaxPlayers})" : "Not in a room"),
            new InfoItem("Queue / Mode", () => G.InRoom ? $"{G.Queue}  |  {G.Mode}" : "-"),
            new InfoItem("Ping / FPS", () => $"{G.Ping} ms  |  {Fps} ({Hud.FrameMs:0.0}ms)"),
            new InfoItem("Battery", () => G.BatteryLine),
            new InfoItem("Mic", () => $"{Mic.State}  ({Mic.Names[Mic.Index]})"),
            new InfoItem("Modded players", () => Players.ModdedCount.ToString()),
            new BtnItem(Confirm.Label("dc", "Quick disconnect"),
                () => { if (Confirm.Try("dc")) G.Disconnect(); },
                null, () => Confirm.Armed("dc")),
            new BtnItem("Rejoin last room", () => RoomTools.Rejoin(),
                () => RoomTools.RejoinTarget.Length > 0 ? RoomTools.RejoinTarget : "none"),

            new HeaderItem("Quick toggles"),
            new ToggleItem("Nametags", S.Tags),
            new ToggleItem("HUD", S.HudOn),
            new ToggleItem("Info gun (grip + trigger)", S.InfoGun),
            new ToggleItem("Shaders (ReShade)", S.RsOn),
            new ToggleItem("Mirror", () => Mirror.On, v => Mirror.Toggle()),
            new CycleItem("Time of day", World.TimeNames, S.TimeOfDay, World.ApplyTime),
            new HeaderItem("Quick panel"),
        }.Concat(QuickPanel.Items).Concat(new List<Item>
        {
            new BtnItem("Edit quick panel", () => ElvomexMenu.Push(QuickPanel.EditPage())) { Icon = "star" },
        }).ToList());

        /// <summary>
        /// Player list. It is rebuilt from Players.All, with a summary row and two shortcut buttons
        /// placed above one button per player.
        /// </summary>
        private static Page PlayerList() => new Page("Players", () =>
        {
            // These three rows always come first, even when nobody else is in the room.
            var items = new List<Item>
            {
                new InfoItem("Lobby", () => $"{Players.ModdedCount} modded  |  {Players.CheaterCount} flagged"),
                new BtnItem("Browse everyone's mods", () => ElvomexMenu.Push(LobbyMods()),
                    () => Players.All.Count(x => x.Mods.Count > 0) + " modded"),
                new BtnItem("Cheat checker settings", () => ElvomexMenu.Push(CheckerSettings())) { Icon = "report" },
            };
            // An empty lobby gets a single hint row. Its right text is empty inside a room and a
            // prompt to join one when outside.
            if (Players.All.Count == 0)
                items.Add(new InfoItem("No other players", G.InRoom ? "" : "join a room"));
            // Sorting by a bool in descending order puts players with a cheat menu or any cheat
            // signs before everyone else. The original order is kept within each group.
            foreach (var p in Players.All.OrderByDescending(x => x.CheatMenu || x.Cheats.Count > 0))
            {
                // The actor number is copied so the button pushes a PlayerDetail page that looks
                // the player up again when it is built, instead of holding on to this PInfo.
                var actor = p.Actor;
                bool bad = p.CheatMenu || p.Cheats.Count > 0;
                // The right-hand text is fixed when the list is built. For example, Platform
                // "STEAM" with 2 mods and no cheat signs gives "STEAM  |  2 mods". With 1 mod it
                // gives "1 mod", and any cheat sign replaces the count with "CHEAT".
                var right = p.Platform + (bad ? "  |  CHEAT" : p.Mods.Count > 0 ? "  |  " + p.Mods.Count + " mod" + (p.Mods.Count == 1 ? "" : "s") : "");
                items.Add(new BtnItem(p.Name, () => ElvomexMenu.Push(PlayerDetail(actor)),
                    () => right, () => bad || p.Mods.Count > 0) { Platform = p.Platform });
            }
            // Returning the list ends this build. The page runs the builder again whenever it is
            // rebuilt.
            return items;
        });

        /// <summary>
        /// Players with at least one mod, a cheat menu or a cheat sign. Flagged players come first,
        /// then players are ordered by mod count from high to low. LobbyMods and its strip both use
        /// this order, so the prev/next ring and the strip buttons match.
        /// </summary>
        private static List<PInfo> ModdedPlayers() =>
            Players.All.Where(x => x.Mods.Count > 0 || x.CheatMenu || x.Cheats.Count > 0)
                .OrderByDescending(x => x.CheatMenu || x.Cheats.Count > 0)
                .ThenByDescending(x => x.Mods.Count).ToList();

        /// <summary>
        /// Selects a player for the Lobby mods page and asks the menu to rebuild the current page,
        /// so the builder runs again with the new modsActor.
        /// </summary>
        private static void ShowModsOf(int actor) { modsActor = actor; ElvomexMenu.ResetPage(); }

        /// <summary>
        /// Shows one modded player at a time, with prev/next keys and a strip of every modded
        /// player for jumping between them.
        /// </summary>
        private static Page LobbyMods() => new Page("Lobby mods", () =>
        {
            // The list is recomputed on every build, so players who join or leave are picked up
            // the next time the page is rebuilt.
            var mods = ModdedPlayers();
            // When nobody is modded, only one row is shown. The key row and the strip's selection
            // are then left unbuilt.
            if (mods.Count == 0) return new List<Item> { new InfoItem("No mods seen in this lobby", G.InRoom ? "" : "join a room") };

            // If the stored actor is no longer in the list (or is still the starting -1), the
            // first modded player is used. The choice is written back so the strip highlights the
            // player who is shown.
            var cur = mods.FirstOrDefault(x => x.Actor == modsActor) ?? mods[0];
            modsActor = cur.Actor;
            int i = mods.IndexOf(cur);
            // Prev and next wrap around the list. With 3 modded players and i = 0, prev is mods[(0
            // - 1 + 3) % 3] = mods[2] and next is mods[1]. With one player, both point back to
            // that same player.
            int prev = mods[(i - 1 + mods.Count) % mods.Count].Actor;
            int next = mods[(i + 1) % mods.Count].Actor;

            var items = new List<Item>();
            // The middle key only shows the position, for example "2 OF 5". The handler reacts
            // only to the two arrow labels, so pressing the middle key does nothing.
            items.Add(new KeysItem(new[] { "< PREV", $"{i + 1} OF {mods.Count}", "NEXT >" }, k =>
            {
                if (k == "< PREV") ShowModsOf(prev);
                else if (k == "NEXT >") ShowModsOf(next);
            }));

            // The flag and the actor are taken once for this build. The button's lambdas capture
            // them and the current PInfo.
            bool bad = cur.CheatMenu || cur.Cheats.Count > 0;
            int actor = cur.Actor;
            items.Add(new BtnItem(cur.Name, () => ElvomexMenu.Push(PlayerDetail(actor)),
                () => cur.Platform + (bad ? "  |  CHEAT" : ""), () => bad) { Platform = cur.Platform });

            // The "Cheat signs" header appears only when there is at least one sign. PlayerDetail
            // instead always shows it, with a placeholder row.
            if (cur.Cheats.Count > 0)
            {
                items.Add(new HeaderItem($"Cheat signs ({cur.Cheats.Count})"));
                foreach (var e in cur.Cheats)
                {
                    // Each sign is split at its last " - " into a title and a detail. For example,
                    // "Cosmetic X - detected" gives "Cosmetic X" and "detected". When no " - " is
                    // found, or it is at position 0, the whole text becomes the title and the
                    // detail is empty.
                    int cut = e.LastIndexOf(" - ");
                    items.Add(new InfoItem(cut > 0 ? e.Substring(0, cut) : e, cut > 0 ? e.Substring(cut + 3) : ""));
                }
            }
            items.Add(new HeaderItem($"Mods ({cur.Mods.Count})"));
            // Faked codes are reported with a single row, but the mods listed below are still
            // shown.
            if (cur.Faked) items.Add(new InfoItem("Codes faked by someone else", "ignored"));
            // Mods are sorted into three groups: codes ending in "(cheat menu)" first, then codes
            // starting with "Now: ", then everything else. The sort is stable, so the original
            // order is kept within each group.
            foreach (var m in cur.Mods.OrderBy(x => x.EndsWith("(cheat menu)") ? 0 : x.StartsWith("Now: ") ? 1 : 2))
            {
                // The " (cheat menu)" suffix is removed from the name, and the same tests used for
                // sorting decide the right-hand tag: "cheat menu", "live" or "not a cheat".
                items.Add(new InfoItem(m.Replace(" (cheat menu)", ""),
                    m.EndsWith("(cheat menu)") ? "cheat menu" : m.StartsWith("Now: ") ? "live" : "not a cheat"));
            }
            return items;
        })
        {
            // The strip lists every modded player in the same order as ModdedPlayers, and marks
            // the one whose actor equals modsActor as selected.
            Strip = () =>
            {
                // Name, and '!' for cheat signs, number of mods otherwise.
                var l = new List<StripBtn>();
                foreach (var p in ModdedPlayers())
                {
                    int actor = p.Actor;
                    // The badge is "!" for a player with a cheat menu or cheat signs, and
                    // otherwise the mod count. A modded player with 3 mods shows "Name 3".
                    string badge = p.CheatMenu || p.Cheats.Count > 0 ? "!" : p.Mods.Count.ToString();
                    l.Add(new StripBtn(p.Name + " " + badge, () => ShowModsOf(actor), actor == modsActor));
                }
                return l;
            }
        };

        /// <summary>
        /// Full profile of one player. It is looked up by actor number on each build, so it tracks
        /// the live player and stops showing data once they leave.
        /// </summary>
        private static Page PlayerDetail(int actor) => new Page("Player", () =>
        {
            // Returns null once the actor has left. The page then collapses to a single "Player
            // left" row.
            var p = Players.ByActor(actor);
            if (p == null) return new List<Item> { new InfoItem("Player left", "") };
            // The ID is copied into a local string. Notes, voice settings and the copy button are
            // all keyed by it, while note and label saving also receive the name.
            string id = p.Id;

            var items = new List<Item>();
            items.Add(new BtnItem("Open info panel", () => InfoPanel.Show(actor)) { Platform = p.Platform });
            // The "(host)" suffix comes from p.Master at build time. It does not change until the
            // page is rebuilt.
            items.Add(new InfoItem("Name", p.Name + (p.Master ? "  (host)" : "")));
            items.Add(new InfoItem("Platform", p.Platform));
            // Passed as a lambda, so the account date is read through the delegate instead of
            // being fixed at build time like the rows around it.
            items.Add(new InfoItem("Started playing", () => G.AccountCreated(id)));
            items.Add(new InfoItem("Seen before", Social.SeenBefore(p.Name)));
            int streak = Social.Streak(p.Name);
            // The streak row is only added for more than one day, so streaks of 0 or 1 produce no
            // row.
            if (streak > 1) items.Add(new InfoItem("Streak", $"played together {streak} days in a row"));
            // A value of 0 or below is treated as unknown and shown as "?".
            items.Add(new InfoItem("FPS", p.Fps > 0 ? p.Fps.ToString() : "?"));
            items.Add(new InfoItem("Color", p.ColorCode));
            items.Add(new InfoItem("Status", (p.Tagged ? "Tagged" : "Not tagged") + (p.Speaking ? ", talking" : "")));
            // Distance is formatted to one decimal place, so 3.456 is shown as "3.5 m".
            items.Add(new InfoItem("Distance", p.Dist.ToString("0.0") + " m"));

            // Unlike LobbyMods, this header is always added, and an empty list gets a "Nothing
            // suspicious seen" row.
            items.Add(new HeaderItem($"Cheat signs ({p.Cheats.Count})"));
            if (p.Cheats.Count == 0) items.Add(new InfoItem("Nothing suspicious seen", ""));
            foreach (var e in p.Cheats)
            {
                // Same split rule as LobbyMods: the text before the last " - " is the title and
                // the text after it is the detail.
                int cut = e.LastIndexOf(" - ");
                items.Add(new InfoItem(cut > 0 ? e.Substring(0, cut) : e, cut > 0 ? e.Substring(cut + 3) : ""));
            }

            items.Add(new HeaderItem($"Mods ({p.Mods.Count})"));
            // Faked codes take priority over the "None detected" row. A player with faked codes
            // and no mods therefore shows only the faked row.
            if (p.Faked) items.Add(new InfoItem("Codes faked by someone else", "ignored"));
            else if (p.Mods.Count == 0) items.Add(new InfoItem("None detected", ""));
            // Mods are listed in their stored order, with no "live" tag. LobbyMods is the page
            // that sorts them and tags "Now: " entries.
            foreach (var m in p.Mods)
            {
                items.Add(new InfoItem(m.Replace(" (cheat menu)", ""),
                    m.EndsWith("(cheat menu)") ? "cheat menu" : "not a cheat"));
            }

            items.Add(new HeaderItem("Your notes"));
            // The name is copied so the label and note setters store it alongside the ID, even
            // after the PInfo is gone.
            string pname = p.Name;
            // The label cycles through Notes.Labels. The current value is read through
            // Notes.Label(id), and each change is saved with both the ID and the name.
            items.Add(new CycleItem("Label", Notes.Labels, () => Notes.Label(id), v => Notes.SetLabel(id, pname, v)));
            // The button text is fixed at build time: the note's content if there is one,
            // otherwise "Add a note". The keypad starts with the existing note, and its SAVE key
            // hands the trimmed text to SetNote.
            items.Add(new BtnItem(Notes.Note(id).Length > 0 ? "Note: " + Notes.Note(id) : "Add a note",
                () => ElvomexMenu.Push(TextKeypad("Note for " + pname, Notes.Note(id), t => Notes.SetNote(id, pname, t)))) { Icon = "tools" });

            items.Add(new BtnItem("Copy color code", () => G.Copy(p.ColorCode), () => p.ColorCode));
            items.Add(new HeaderItem("Voice"));
            // The toggle's value comes from Voice.IsMuted. The new value passed in is ignored, and
            // Voice.ToggleMute flips the mute instead.
            items.Add(new ToggleItem("Mute (leaderboard)", () => Voice.IsMuted(id), v => Voice.ToggleMute(id)));
            // Per-player volume from 0 to 1 in steps of 0.1, shown with a percent format, so 0.7
            // is shown as "70%".
            items.Add(new StepItem("Volume", () => Voice.Get(id), v => Voice.Set(id, v), 0f, 1f, 0.1f, "0%"));
            items.Add(new HeaderItem("Actions"));
            // IDs longer than 8 characters are shortened for display to their first 8 characters
            // plus "...". The copy button still copies the full ID.
            items.Add(new BtnItem("Copy player ID", () => G.Copy(id), () => id.Length > 8 ? id.Substring(0, 8) + "..." : id));
            // Opens the same ReportPlayer page as the Reports tab, for this actor.
            items.Add(new BtnItem("Report this player", () => ElvomexMenu.Push(ReportPlayer(actor))));
            return items;
        });

        /// <summary>
        /// Settings for the cheat checker, plus a legend that explains each confidence word shown
        /// on player pages.
        /// </summary>
        private static Page CheckerSettings() => new Page("Cheat checker", () => new List<Item>
        {
            new InfoItem("", "Evidence only: mod codes, Console messages, cosmetics. Movement is never guessed."),
            new HeaderItem("What to check"),
            new ToggleItem("Cosmetics they don't own", S.CheckCosmetics),
            new ToggleItem("Console menu messages", S.CheckConsole),
            new ToggleItem("Pop-up when something is spotted", S.AlertCheats),
            new HeaderItem("Known mod codes"),
            new InfoItem("Codes loaded", () => CheatCheck.CodeCount.ToString()),
            new InfoItem("Online list", () => CheatCheck.OnlineStatus),
            new BtnItem("Get the latest list", CheatCheck.UpdateOnline) { Icon = "undo" },
            new BtnItem("Reload my codes file", () =>
            {
                // The codes file is loaded again first, so the toast that follows reports the new
                // count.
                CheatCheck.LoadCodes();
                Toasts.Show("Codes reloaded", CheatCheck.CodeCount + " codes", "check");
            }) { Icon = "undo" },
            new InfoItem("", "Add your own in BepInEx/config/ElvomexModKeys.txt"),
            new HeaderItem("How sure"),
            new InfoItem("cheat menu", "their player carries a known cheat menu's code"),
            new InfoItem("detected", "proof: a Console message or a cosmetic they don't own"),
            new InfoItem("possible", "their mod codes vanished (often a checker bypass)"),
        }, false);

        // ---------------------------------------------------- look stuff

        private static Page NametagPage() => new Page("Nametags", () =>
        {
            // Copies the font names and puts "Match menu" at index 1, which moves every later font
            // down one place. Insert(1) throws if FontLib.Names is empty, so at least one name is
            // needed.
            var fonts = new List<string>(FontLib.Names); fonts.Insert(1, "Match menu");
            // The toggles, steppers and cycles below write straight to the S settings they are
            // given.
            return new List<Item>
            {
                new ToggleItem("Nametags", S.Tags),
                new CycleItem("Tag style", Themes.TagNames, S.TagPreset),
                new InfoItem("", () => Themes.CurrentTag.Blurb),
                CycleItem.Strings("Font", fonts, S.TagFont),
                CycleItem.Offset("Name color", Themes.NameModes, S.TagColorMode),
                CycleItem.Offset("Info style", new[] { "Preset", "Plain text", "Colored badges" }, S.TagBadges),
                new StepItem("Size", S.TagSize, 0.5f, 2f, 0.1f, "0.0"),
                new StepItem("Height", S.TagHeight, 0.1f, 0.8f, 0.05f, "0.00"),
                new StepItem("Max distance", S.TagMaxDist, 5f, 100f, 5f, "0"),
                new HeaderItem("Platform icons"),
                new ToggleItem("Icons beside names", S.TagIcons),
                new StepItem("Icon size", S.IconSize, 0.5f, 2f, 0.1f, "0.0"),
                new BtnItem("Reload icon images", Icons.Reload, () => $"{Icons.CustomCount}/3 custom"),
                new InfoItem("steam.png", () => Icons.Status("STEAM")),
                new InfoItem("quest.png", () => Icons.Status("QUEST")),
                new InfoItem("oculuspc.png", () => Icons.Status("OCULUS PC")),
                new InfoItem("", "Folder: BepInEx/config/ElvomexIcons (loads automatically)"),
                new HeaderItem("Show on tag"),
                new ToggleItem("Lava tags (tagged players)", S.TagLava),
                new ToggleItem("Platform", S.TagPlatform),
                new ToggleItem("Mod count", S.TagMods),
                new ToggleItem("FPS", S.TagFps),
                new ToggleItem("Distance", S.TagDistance),
                new ToggleItem("Tagged status", S.TagStatus),
                new ToggleItem("Talking dot", S.TagSpeaking),
                new ToggleItem("My own tag (preview)", S.TagSelf),
                new BtnItem(Confirm.Label("rtags", "Reset nametag style"),
                    () => { if (Confirm.Try("rtags")) S.ResetTags(); }, null, () => Confirm.Armed("rtags")),
            };
        }, false);

        /// <summary>
        /// Visual world options and HUD parts, all bound directly to settings.
        /// </summary>
        private static Page WorldPage() => new Page("World", () => new List<Item>
        {
            new HeaderItem("Only you see these"),
            new CycleItem("Time of day", World.TimeNames, S.TimeOfDay, World.ApplyTime),
            new ToggleItem("Lock time", S.LockTime),
            new CycleItem("Weather", World.WeatherNames, S.Weather),
            new ToggleItem("Remove fog", S.NoFog),
            new HeaderItem("HUD"),
            new ToggleItem("HUD", S.HudOn),
            new ToggleItem("FPS + frametime", S.HudFps),
            new ToggleItem("Ping", S.HudPing),
            new ToggleItem("Clock", S.HudClock),
            new ToggleItem("Room, region, queue", S.HudRoom),
            new ToggleItem("Battery", S.HudBattery),
            new ToggleItem("Mic indicator", S.HudMic),
        }, false);

        /// <summary>
        /// Room info, favorites and recent rooms. The favorite button's text and the headers are
        /// fixed at build time.
        /// </summary>
        private static Page RoomPage() => new Page("Room", () =>
        {
            // Live values such as the code, player count and ping use lambdas. The "Add to
            // favorites" text is chosen once, when the list is built.
            var list = new List<Item>
            {
                new InfoItem("Code", () => G.InRoom ? G.RoomCode : "-"),
                new InfoItem("Lobby / Queue", () => G.InRoom ? $"{G.LobbyType}  |  {G.Queue}" : "-"),
                new InfoItem("Mode", () => G.Mode),
                new InfoItem("Players", () => G.InRoom ? $"{G.PlayerCount} / {G.MaxPlayers}" : "-"),
                new InfoItem("Region / Ping", () => $"{G.Region}  |  {G.Ping} ms"),
                new InfoItem("Host", () => G.InRoom ? Players.Clean(G.Master) : "-"),
                new BtnItem("Copy room code", () => G.Copy(G.RoomCode)),
                new BtnItem(G.InRoom && RoomTools.IsFav(G.RoomCode) ? "Remove from favorites" : "Add to favorites",
                    () => { if (G.InRoom) RoomTools.ToggleFav(G.RoomCode); }),
                new BtnItem("Join by code", () => ElvomexMenu.Push(Keypad())),
                new BtnItem("Rejoin last room", () => RoomTools.Rejoin(),
                    () => RoomTools.RejoinTarget.Length > 0 ? RoomTools.RejoinTarget : "none"),
                new BtnItem(Confirm.Label("dc2", "Disconnect"), () => { if (Confirm.Try("dc2")) G.Disconnect(); },
                    null, () => Confirm.Armed("dc2")),
                new HeaderItem($"Favorites ({RoomTools.Favorites.Count})"),
            };
            // An empty favorites list gets a hint row.
            if (RoomTools.Favorites.Count == 0)
                list.Add(new InfoItem("", "Join a room and tap Add to favorites"));
            // Each favorite gets its own button, which opens FavPage to join or remove that code.
            foreach (var code in RoomTools.Favorites)
            {
                // The loop variable is copied so each lambda keeps its own code.
                var c = code;
                // The right text shows "here now" when the current room code equals this favorite.
                list.Add(new BtnItem(c, () => ElvomexMenu.Push(FavPage(c)), () => G.RoomCode == c ? "here now" : "join / remove"));
            }
            // Recent rooms come from RoomTools.History. Pressing one joins it straight away
            // instead of opening a sub-page.
            list.Add(new HeaderItem("Recent rooms"));
            var hist = RoomTools.History;
            if (hist.Count == 0) list.Add(new InfoItem("", "No rooms yet"));
            foreach (var r in hist)
            {
                var c = r;
                list.Add(new BtnItem(c, () => G.JoinCode(c), () => RoomTools.IsFav(c) ? "fav | join" : "join"));
            }
            // The "Clear history" button only exists when there is history. Its label and Try
            // share the key "ch".
            if (hist.Count > 0) list.Add(new BtnItem(Confirm.Label("ch", "Clear history"),
                () => { if (Confirm.Try("ch")) RoomTools.ClearHistory(); }));
            return list;
        });

        /// <summary>
        /// Sub-page for one favorite code. After a confirmed removal it pops itself, because the
        /// code is no longer a favorite.
        /// </summary>
        private static Page FavPage(string code) => new Page("Favorite: " + code, () => new List<Item>
        {
            new InfoItem("Code", code),
            new BtnItem("Join", () => G.JoinCode(code)),
            new BtnItem(Confirm.Label("rf" + code, "Remove favorite"),
                () => { if (Confirm.Try("rf" + code)) { RoomTools.ToggleFav(code); ElvomexMenu.Pop(); } }),
        }, false);

        /// <summary>
        /// Returns keypad row r as 9 one-character strings taken from Chars. For example, row 3
        /// uses indices 27 to 35.
        /// </summary>
        private static string[] Row(int r)
        {
            // The row is always 9 wide. With r limited to 0 to 3, the highest index is 3 × 9 + 8 =
            // 35, the last character of Chars.
            var row = new string[9];
            for (int c = 0; c < 9; c++) row[c] = Chars[r * 9 + c].ToString();
            return row;
        }

        /// <summary>
        /// Room-code keypad. keypadCode and joinStatus are static, so a half-typed code is kept
        /// when the page is closed and opened again.
        /// </summary>
        private static Page Keypad() => new Page("Join by code", () =>
        {
            // The label shows joinStatus when it is set, otherwise "Code". It is read when the
            // list is built, while the value uses a lambda and updates through the delegate.
            var items = new List<Item> { new InfoItem(joinStatus.Length > 0 ? joinStatus : "Code", () => keypadCode.Length > 0 ? keypadCode : "-") };
            // Each letter key adds to the code, up to 12 characters, and clears joinStatus so an
            // old "Join failed" does not stay on screen.
            for (int r = 0; r < 4; r++) items.Add(new KeysItem(Row(r), k => { if (keypadCode.Length < 12) keypadCode += k; joinStatus = ""; }));
            // Control row. DEL and FAV need a non-empty code, and JOIN reports success or failure
            // from G.JoinCode's bool.
            items.Add(new KeysItem(new[] { "DEL", "CLEAR", "FAV", "JOIN" }, k =>
            {
                // The checks are chained, so each press does at most one thing. DEL on an empty
                // code and JOIN on an empty code are ignored.
                if (k == "DEL" && keypadCode.Length > 0) keypadCode = keypadCode.Substring(0, keypadCode.Length - 1);
                else if (k == "CLEAR") keypadCode = "";
                else if (k == "FAV" && keypadCode.Length > 0) { RoomTools.ToggleFav(keypadCode); joinStatus = RoomTools.IsFav(keypadCode) ? "Saved" : "Removed"; }
                else if (k == "JOIN" && keypadCode.Length > 0) joinStatus = G.JoinCode(keypadCode) ? "Joining..." : "Join failed";
            }));
            // The second constructor argument is false here, as it is for most pages that do not
            // list live players.
            return items;
        }, false);

        /// <summary>
        /// Own mic level, loudness protections, bulk mute, the list of people talking, and a row
        /// for each player's volume.
        /// </summary>
        private static Page VoicePage() => new Page("Voice", () =>
        {
            // The level bar is Mic.Level × 14 rounded, with a minimum of one bar. A level of 0.5
            // gives 7 bars.
            var items = new List<Item>
            {
                new InfoItem("My mic", () => Mic.State),
                new InfoItem("", "Change your mic on the Gorilla Computer's MIC page"),
                new InfoItem("Your level", () => new string('|', Mathf.Max(1, Mathf.RoundToInt(Mic.Level * 14))))
            };
            items.Add(new HeaderItem("Other players"));
            items.Add(new ToggleItem("Loudness guard (ear-rape protection)", S.LoudGuard));
            items.Add(new ToggleItem("Voice balancer", S.VoiceBalance));
            // Muting everyone goes through Confirm with the key "muteall". Unmuting happens
            // immediately.
            items.Add(new BtnItem(Confirm.Label("muteall", "Mute everyone (leaderboard)"),
                () => { if (Confirm.Try("muteall")) Voice.MuteEveryone(true); }, null, () => Confirm.Armed("muteall")));
            items.Add(new BtnItem("Unmute everyone", () => Voice.MuteEveryone(false)));
            // Proximity mute runs from 0 to 40 m in steps of 2. A value of 0 or below is treated
            // as off by the info row below.
            items.Add(new StepItem("Proximity mute (m)", S.ProxMute, 0f, 40f, 2f, "0"));
            // The row explains the current setting. For example, 12 gives "You won't hear anyone
            // over 12m away".
            items.Add(new InfoItem("", () => S.ProxMute.Value <= 0
                ? "Proximity mute is off (0)"
                : $"You won't hear anyone over {S.ProxMute.Value:0}m away"));
            items.Add(new HeaderItem("Who's talking"));
            // Counts talkers while building, so the "Nobody is talking" row can be added when none
            // are found.
            int talking = 0;
            foreach (var p in Players.All)
            {
                if (!p.Speaking) continue;
                talking++;
                // The player is copied so each meter lambda keeps its own PInfo.
                var pp = p;
                items.Add(new InfoItem(pp.Name, () => Meter(pp)));
            }
            if (talking == 0) items.Add(new InfoItem("", "Nobody is talking right now"));

            items.Add(new HeaderItem("Per player"));
            foreach (var p in Players.All)
            {
                // The ID and actor are copied for the lambdas. The right text shows "muted", or
                // the volume as a percentage plus " talking".
                string id = p.Id;
                int actor = p.Actor;
                items.Add(new BtnItem(p.Name, () => ElvomexMenu.Push(PlayerDetail(actor)),
                    () => Voice.IsMuted(id) ? "muted" : $"{Voice.Get(id) * 100f:0}%" + (p.Speaking ? " talking" : ""),
                    () => Voice.IsMuted(id)) { Platform = p.Platform });
            }
            // A lobby with nobody else gets a single row after the empty section header.
            if (Players.All.Count == 0) items.Add(new InfoItem("No other players", ""));
            return items;
        });

        /// <summary>
        /// Links to the separate camera mod, plus desktop camera, recording and mirror options.
        /// </summary>
        private static Page CameraPage() => new Page("Camera", () => new List<Item>
        {
            new HeaderItem("Elvomex Cam (separate mod)"),
            new BtnItem(CamBridge.Installed
                    ? (CamBridge.IsOpen ? "Put Elvomex Cam away" : "Take out Elvomex Cam")
                    : "Elvomex Cam not installed",
                CamBridge.Toggle,
                () => CamBridge.Installed ? "double-tap B" : "") { Icon = "camera" },
            new HeaderItem("Desktop / stream camera (monitor only)"),
            new CycleItem("Mode", StreamCam.Modes, S.CamMode),
            new InfoItem("Using", () => S.CamMode.Value == 0 ? "-" : StreamCam.Using),
            new StepItem("FOV", S.CamFov, 60f, 120f, 5f, "0"),
            new StepItem("Smoothing", S.CamSmooth, 0f, 0.95f, 0.05f, "0.00"),
            new StepItem("3rd person distance", S.CamDistance, 0.5f, 3f, 0.1f, "0.0"),
            new ToggleItem("Right shoulder", S.CamRightShoulder),
            new BtnItem("Place tripod here", () => { StreamCam.PlaceTripodHere(); S.CamMode.Value = 3; }),
            new HeaderItem("Recording"),
            new ToggleItem("Hide menu + HUD from PC view", S.HideUi, ElvomexMenu.Refresh),
            new ToggleItem("Hide nametags from PC view", S.HideTags),
            new HeaderItem("Mirror"),
            new ToggleItem("Personal mirror", () => Mirror.On, v => Mirror.Toggle()),
            new BtnItem("Move mirror in front of me", Mirror.MoveHere),
            new StepItem("Mirror size", S.MirrorSize, 0.3f, 1.2f, 0.05f, "0.00"),
            new CycleItem("Mirror quality", Mirror.QualityNames, S.MirrorQuality),
        }, false);

        /// <summary>
        /// Cosmetics browser. The filtered list is read once per build, and the buttons below it
        /// come from that snapshot.
        /// </summary>
        private static Page CosmeticsPage() => new Page("Cosmetics", () =>
        {
            string[] cats = Cosmetics.Categories;
            // f is captured by the "Showing" lambda, so that row shows the count from this build
            // until the page is rebuilt.
            var f = Cosmetics.Filtered;
            // Each filter setter calls ResetPage, so the list is rebuilt with the new filter
            // straight away.
            var items = new List<Item>
            {
                new InfoItem("Shiny rocks", () => ToolsKit.ShinyRocks >= 0 ? ToolsKit.ShinyRocks.ToString() : "?"),
                new InfoItem("Wishlist total", () => $"{ToolsKit.WishTotal} SR ({ToolsKit.Wishlist.Count} items)"),
                new InfoItem("Showing", () => $"{f.Count} of {Cosmetics.All.Count}"),
                new CycleItem("Category", cats, () => Cosmetics.Cat, v => { Cosmetics.Cat = v; ElvomexMenu.ResetPage(); }),
                new CycleItem("Owned", Cosmetics.OwnNames, () => Cosmetics.Own, v => { Cosmetics.Own = v; ElvomexMenu.ResetPage(); }),
                new CycleItem("Starts with", Cosmetics.Letters, () => Cosmetics.Letter, v => { Cosmetics.Letter = v; ElvomexMenu.ResetPage(); }),
                new BtnItem("Outfit presets", () => ElvomexMenu.Push(OutfitPage())),
                new BtnItem("Close preview", CosmeticPreview.Close, () => CosmeticPreview.Showing.Length > 0 ? CosmeticPreview.Showing : "none"),
                new BtnItem("Reload list", Cosmetics.Reload, () => Cosmetics.Status)
            };
            foreach (var c in f)
            {
                string id = c.Id;
                // Only the ID is captured for the detail page, which looks the cosmetic up again.
                // The right text shows "owned", the price in SR, or the category for free items.
                items.Add(new BtnItem(c.Name, () => ElvomexMenu.Push(CosmeticDetail(id)),
                    () => c.Owned ? "owned" : (c.Cost > 0 ? c.Cost + " SR" : c.Category), () => c.Owned));
            }
            return items;
        }, false);

        /// <summary>
        /// Detail page for one cosmetic, looked up by ID on each build.
        /// </summary>
        private static Page CosmeticDetail(string id) => new Page("Cosmetic", () =>
        {
            // An unknown ID collapses the page to a single "Not found" row.
            var c = Cosmetics.ById(id);
            if (c == null) return new List<Item> { new InfoItem("Not found", "") };
            var items = new List<Item>();
            items.Add(new InfoItem("Name", c.Name));
            items.Add(new InfoItem("ID", c.Id));
            items.Add(new InfoItem("Category", c.Category));
            // A cost of 0 or below is shown as "Free / event".
            items.Add(new InfoItem("Price", c.Cost > 0 ? c.Cost + " Shiny Rocks" : "Free / event"));
            items.Add(new InfoItem("You own it", c.Owned ? "Yes" : "No"));
            // The preview button is highlighted while CosmeticPreview.Showing equals this
            // cosmetic's name.
            items.Add(new BtnItem("Preview in front of me", () => CosmeticPreview.Show(c),
                null, () => CosmeticPreview.Showing == c.Name));
            items.Add(new BtnItem("Close preview", CosmeticPreview.Close));
            // The text is fixed at build time, while the highlight reads Wished through the
            // delegate.
            items.Add(new BtnItem(ToolsKit.Wished(c.Id) ? "Remove from wishlist" : "Add to wishlist",
                () => ToolsKit.ToggleWish(c.Id), null, () => ToolsKit.Wished(c.Id)) { Icon = "star" });
            items.Add(new BtnItem("Personal mirror", Mirror.Toggle, null, () => Mirror.On));
            items.Add(new InfoItem("", () => Cosmetics.Status));
            return items;
        }, false);

        /// <summary>
        /// Three outfit slots, numbered 0 to 2 in code and shown as 1 to 3.
        /// </summary>
        private static Page OutfitPage() => new Page("Outfits", () =>
        {
            var items = new List<Item> { new InfoItem("", "Only equips cosmetics you own") };
            for (int i = 0; i < 3; i++)
            {
                // The index is copied so each slot's lambdas and Confirm key ("os0", "os1", "os2")
                // refer to their own slot.
                int k = i;
                // The slot summary is baked into the header when the list is built.
                items.Add(new HeaderItem($"Outfit {i + 1}  ({Outfits.Summary(k)})"));
                items.Add(new BtnItem("Wear outfit " + (k + 1), () => Outfits.Apply(k)));
                // Saving over a slot needs a confirmation under the slot's own key. Wearing an
                // outfit does not.
                items.Add(new BtnItem(Confirm.Label("os" + k, "Save what I'm wearing"),
                    () => { if (Confirm.Try("os" + k)) Outfits.Save(k); }, null, () => Confirm.Armed("os" + k)));
            }
            items.Add(new InfoItem("Status", () => Outfits.Status));
            return items;
        }, false);

        /// <summary>
        /// Reports tab. Shows the last result and session count, then one button per player that
        /// opens ReportPlayer.
        /// </summary>
        private static Page ReportList() => new Page("Reports", () =>
        {
            var items = new List<Item>
            {
                new InfoItem("Last", () => Reports.LastStatus),
                new InfoItem("Sent this session", () => Reports.SentCount.ToString()),
                new InfoItem("", "Sent through the stump leaderboard"),
                new HeaderItem("Pick a player")
            };
            foreach (var p in Players.All)
            {
                // Only the actor is captured. ReportPlayer looks the player up again and shows
                // "Player left" if they are gone.
                int actor = p.Actor;
                items.Add(new BtnItem(p.Name, () => ElvomexMenu.Push(ReportPlayer(actor)), () => p.Platform) { Platform = p.Platform });
            }
            if (Players.All.Count == 0) items.Add(new InfoItem("No other players", ""));
            return items;
        });

        /// <summary>
        /// Public so other code can open a report page for an actor. There is one button per entry
        /// in Reports.Reasons.
        /// </summary>
        public static Page ReportPlayer(int actor) => new Page("Report", () =>
        {
            var p = Players.ByActor(actor);
            var items = new List<Item>();
            // A player who left stops the build with a single row.
            if (p == null) { items.Add(new InfoItem("Player left", "")); return items; }
            items.Add(new InfoItem("Reporting", p.Name));
            for (int r = 0; r < Reports.Reasons.Length; r++)
            {
                // The reason index is copied so each button reports its own reason.
                int rr = r;
                // The highlight checks Confirm.Armed with a key made of the player ID followed by
                // the reason text, so each player and reason pair has its own key.
                items.Add(new BtnItem(Reports.Label(p, rr), () => Reports.Press(p, rr), null, () => Confirm.Armed(p.Id + Reports.Reasons[rr])));
            }
            items.Add(new InfoItem("Result", () => Reports.LastStatus));
            items.Add(new InfoItem("", "Every report is also written to the BepInEx log"));
            return items;
        });

        // ---------------------------------------------------- style + modes + more

        private static Page StylePage() => new Page("Style", () => new List<Item>
        {
            new CycleItem("Preset", Themes.Names, S.Preset),
            new InfoItem("", () => Themes.All[Mathf.Clamp(S.Preset.Value, 0, Themes.All.Length - 1)].Blurb),
            new CycleItem("Colors", Themes.PaletteNames, S.Palette),
            CycleItem.Strings("Font", FontLib.Names, S.MenuFont),
            CycleItem.Offset("Background", Themes.PatternNames, S.Pattern),
            CycleItem.Offset("Corners", Themes.CornerNames, S.Corners),
            CycleItem.Offset("Buttons", Themes.BtnStyleNames, S.BtnStyleOv),
            CycleItem.Offset("Glow", Themes.OnOffPreset, S.GlowOv),
            CycleItem.Offset("Gradient title", Themes.OnOffPreset, S.TitleGrad),
            CycleItem.Offset("Layout", new[] { "Preset", "Sidebar", "Top bar", "App grid", "Dock", "Wheel", "Compact", "Tablet", "Rail (right)", "Mirror (right)", "Pills", "Banner", "Minimal" }, S.LayoutOverride),
            CycleItem.Strings("Title font", TitleFonts, S.TitleFont),
            new InfoItem("", () => FontLib.IsBroken(S.MenuFont.Value) ? "That font couldn't load, using default" : "Fonts come from the game + your PC"),
            new BtnItem("Theme editor", () => ElvomexMenu.Push(ThemeEditor())) { Icon = "style" },
            new HeaderItem("Pizzazz"),
            new CycleItem("Auto theme", Themes.AutoThemeNames, S.AutoTheme),
            new ToggleItem("Intro on first open", S.Splash),
            new BtnItem("Intro scene", () => ElvomexMenu.Push(IntroSettings.Open())) { Icon = "style" },
            new BtnItem("Play intro", ElvomexMenu.PlayIntro),
            new ToggleItem("Depth / parallax", S.Parallax, ElvomexMenu.Refresh),
            new ToggleItem("Shimmer sweep", S.Shimmer, ElvomexMenu.Refresh),
            new ToggleItem("Toggle sparks", S.Bursts),
            new ToggleItem("Music visualizer", S.Visualizer, ElvomexMenu.Refresh),
            new ToggleItem("3D menu", S.Menu3D, ElvomexMenu.Refresh),
            new StepItem("3D depth", S.Depth3D, 0.3f, 2f, 0.1f, "0.0x", ElvomexMenu.Refresh),
            new ToggleItem("Liquid glass: see-through", S.GlassLive, ElvomexMenu.Refresh),
            new CycleItem("Liquid glass: frost", LiquidGlass.Frosts, S.GlassFrost),
            new HeaderItem("Look"),
            new CycleItem("Open animation", ElvomexMenu.OpenAnimNames, S.OpenAnim),
            new CycleItem("Tab style", new[] { "Pills", "Underline", "Segmented", "Icons only" }, S.TabStyle),
            new CycleItem("Toggle style", new[] { "Switch", "Checkbox", "Glow pill" }, S.ToggleStyle),
            CycleItem.Offset("Button shape", Themes.ShapeNames, S.BtnShape),
            CycleItem.Offset("Animated background", IconSet.BgAnimNames, S.BgAnim),
            CycleItem.Strings("Wallpaper", Wallpapers.Names, S.Wallpaper),
            new StepItem("Wallpaper dim", S.WallpaperDim, 0f, 0.9f, 0.05f, "0.00"),
            new ToggleItem("Shadows", S.Shadows),
            new ToggleItem("Sliding pages", S.PageSlide),
            new CycleItem("Pointer", Pointer.Styles, S.PointerStyle),
            new CycleItem("Click sounds", Sounds.Packs, S.SoundPack),
            new CycleItem("Haptic pattern", Sounds.Haptics, S.HapticPattern),
            new CycleItem("Language", Lang.Names, S.Lang),
            new HeaderItem("Behaviour"),
            new CycleItem("Menu hand", new[] { "Left", "Right (left-handed)" }, S.MenuHand),
            new CycleItem("Open with (Classic)", new[] { "Hold", "Tap", "Double-tap" }, S.OpenMode),
            new ToggleItem("Lock to palm (Classic)", S.PalmLock),
            new CycleItem("Open button", new[] { "Y / B (secondary)", "X / A (primary)" }, S.OpenButton),
            new StepItem("Menu size", S.Scale, 0.5f, 1.4f, 0.05f, "0.00"),
            new StepItem("Opacity", S.Opacity, 0.3f, 1f, 0.05f, "0.00"),
            new StepItem("Height (Classic)", S.Height, 0.05f, 0.35f, 0.01f, "0.00"),
            new StepItem("Pointer reach", S.Reach, 0f, 0.15f, 0.01f, "0.00"),
            new ToggleItem("Animations", S.Animations),
            new ToggleItem("Smooth follow", S.Smooth),
            new ToggleItem("Click sounds", S.Sounds),
            new ToggleItem("Haptics", S.Haptics),
            new ToggleItem("Show pointer", S.ShowPointer),
            new BtnItem(Confirm.Label("reset", "Reset menu style"),
                () => { if (Confirm.Try("reset")) S.ResetStyle(); }, null, () => Confirm.Armed("reset")),
        }, false);

        /// <summary>
        /// Picks the menu mode and sets the hologram, palm and watch options.
        /// </summary>
        private static Page ModesPage() => new Page("Modes", () => new List<Item>
        {
            new CycleItem("Mode", Modes.Names, () => S.Mode.Value, v => { S.Mode.Value = v; ElvomexMenu.HoloOpen = false; }),
            new InfoItem("", () => Modes.Blurbs[Mathf.Clamp(S.Mode.Value, 0, Modes.Blurbs.Length - 1)]),
            new HeaderItem("Hologram look (Watch + Holo Projector)"),
            new CycleItem("Tint", Themes.HoloTintNames, S.HoloTint),
            new ToggleItem("Flicker", S.HoloFlicker),
            new ToggleItem("Scanlines", S.HoloScan),
            new ToggleItem("Light beam", S.HoloBeam),
            new StepItem("Projection height", S.HoloHeight, 0.02f, 0.3f, 0.01f, "0.00"),
            new HeaderItem("Holo Projector"),
            new BtnItem("Calibrate palm", () => Palm.Calibrate(MenuLeft), () => Palm.IsCalibrated ? "done" : "not set"),
            new InfoItem("", "Hold your menu hand palm-up, then tap Calibrate"),
            new StepItem("Palm tilt allowed", S.PalmAngle, 20f, 80f, 5f, "0"),
            new InfoItem("", () => MenuLeft ? "Open with Y (left hand)" : "Open with B (left-handed mode)"),
            new HeaderItem("Watch"),
            new ToggleItem("Analog face", S.WatchAnalog),
            new ToggleItem("24-hour clock", S.Clock24),
            new CycleItem("Date format", Watch.DateNames, S.DateFormat),
            new StepItem("Watch size", S.WatchSize, 0.5f, 2f, 0.1f, "0.0"),
            new StepItem("Watch position", S.WatchForward, -0.15f, 0.15f, 0.01f, "0.00"),
            new StepItem("Watch height", S.WatchUp, -0.1f, 0.1f, 0.01f, "0.00"),
        }, false);

        // Where the menu is opened from, which decides the hand.
        private static bool MenuLeft => S.MenuHand.Value == 0;

        /// <summary>
        /// ReShade page. The rows change with install state: setup hints, missing packages, a
        /// one-time setup button, then looks, sliders and saving.
        /// </summary>
        private static Page ShadersPage() => new Page("Shaders", () =>
        {
            var items = new List<Item>();
            items.Add(new ToggleItem("Shaders on", S.RsOn));
            // A pending restart takes priority over the normal status text.
            items.Add(new InfoItem("ReShade", () =>
                ReShadeLink.needsRestart ? "Restart the game to finish" : ReShadeLink.Status));
            // When ReShade is not installed, install hints are shown. When it is installed but
            // packages are missing, those are listed instead. Only one of the two blocks appears.
            if (!ReShadeLink.Installed)
            {
                items.Add(new InfoItem("", "Get ReShade from reshade.me"));
                items.Add(new InfoItem("", "Tick Standard effects, SweetFX and qUINT"));
                items.Add(new InfoItem("", "Full steps: #reshade-setup in the Discord"));
            }
            else if (ReShadeLink.MissingPackages.Length > 0)
            {
                items.Add(new InfoItem("Still need", () => ReShadeLink.MissingPackages));
                items.Add(new InfoItem("", "Run the ReShade installer again and tick them"));
            }
            // The setup button appears only when ReShade is installed, not yet linked, and not
            // waiting for a restart.
            if (ReShadeLink.Installed && !ReShadeLink.Linked && !ReShadeLink.needsRestart)
                items.Add(new BtnItem("Set up ReShade (one time)", ReShadeLink.Setup) { Icon = "check" });

            items.Add(new HeaderItem("Looks"));
            foreach (var l in ReShadeLink.Looks)
            {
                // Each look is copied for its own Apply lambda. A look shows "on" while its name
                // matches S.RsLookName.
                var look = l;
                items.Add(new BtnItem(look.Name, () => ReShadeLink.Apply(look),
                    () => S.RsLookName.Value == look.Name ? "on" : ""));
            }
            items.Add(new HeaderItem("Color (Lightroom)"));
            // Vibrance, vignette, bloom and sharpen run from 0 to 1. The other colour sliders run
            // from -1 to 1. All use steps of 0.05.
            items.Add(new StepItem("Vibrance", S.RsVibrance, 0f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Saturation", S.RsSaturation, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Contrast", S.RsContrast, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Brightness", S.RsExposure, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Shadows", S.RsShadows, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Highlights", S.RsHighlights, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Warmth", S.RsWarmth, -1f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Vignette", S.RsVignette, 0f, 1f, 0.05f, "0.00"));
            items.Add(new HeaderItem("Detail"));
            items.Add(new StepItem("Bloom", S.RsBloom, 0f, 1f, 0.05f, "0.00"));
            items.Add(new StepItem("Sharpen (AMD CAS)", S.RsSharpen, 0f, 1f, 0.05f, "0.00"));
            items.Add(new ToggleItem("Smooth sky banding", S.RsDeband));
            items.Add(new HeaderItem("Save"));
            // The preset name depends on the current look. "Custom" becomes "My look " followed by
            // month, day, a dash, then hour and minute from DateTime.Now. Any other look becomes
            // its name plus " custom".
            items.Add(new BtnItem("Save as a ReShade preset", () =>
                    ReShadeLink.SaveNamed(S.RsLookName.Value == "Custom"
                        ? DateTime.Now.ToString("'My look 'MMdd-HHmm")
                        : S.RsLookName.Value + " custom")) { Icon = "check" });
            items.Add(new BtnItem("Check ReShade again", ReShadeLink.Refresh) { Icon = "undo" });
            return items;
        }, false);

        /// <summary>
        /// Live frame stats, one-tap presets, then separate graphics settings.
        /// </summary>
        private static Page PerformancePage() => new Page("Performance", () =>
        {
            var items = new List<Item>
            {
                new InfoItem("FPS / frametime", () => $"{Fps}  |  {Hud.FrameMs:0.0} ms"),
                new InfoItem("Menu cost", () => Perf.Text),
                new HeaderItem("One-tap presets")
            };
            // One button per preset name. The copied index k is passed to ApplyPreset.
            for (int i = 0; i < PerfTools.PresetNames.Length; i++)
            {
                int k = i;
                items.Add(new BtnItem(PerfTools.PresetNames[k], () => PerfTools.ApplyPreset(k)));
            }
            items.Add(new HeaderItem("Settings"));
            items.Add(new StepItem("Render scale", S.RenderScale, 0.6f, 1.6f, 0.05f, "0.00"));
            items.Add(new CycleItem("Shadows", PerfTools.ShadowNames, S.ShadowMode));
            items.Add(new CycleItem("Anti-aliasing", PerfTools.MsaaNames, S.Msaa));
            items.Add(new CycleItem("Textures", PerfTools.TexNames, S.TexQuality));
            // A detail distance of 0 is labelled as leaving the game's own value.
            items.Add(new StepItem("Detail distance (0 = game)", S.LodBias, 0f, 3f, 0.1f, "0.0"));
            items.Add(new ToggleItem("Particles", S.Particles));
            items.Add(new ToggleItem("Remove fog", S.NoFog));
            items.Add(new CycleItem("Mirror quality", Mirror.QualityNames, S.MirrorQuality));
            return items;
        });

        /// <summary>
        /// Colour-blind filter and comfort options.
        /// </summary>
        private static Page AccessPage() => new Page("Accessibility", () => new List<Item>
        {
            new HeaderItem("Color blind filter (only you see it)"),
            new CycleItem("Type", PostFx.CbNames, S.ColorBlind),
            new InfoItem("Group", () => S.ColorBlind.Value == 0 ? "-" : PostFx.CbGroups[Mathf.Clamp(S.ColorBlind.Value, 0, PostFx.CbGroups.Length - 1)]),
            new StepItem("Strength", S.CbStrength, 0f, 1.5f, 0.1f, "0.0"),
            new HeaderItem("Menu + nametags"),
            new ToggleItem("Color-blind-safe badges", S.SafeBadges),
            new ToggleItem("High contrast menu", S.HighContrast),
            new StepItem("Text size", S.TextScale, 0.8f, 1.4f, 0.05f, "0.00", ElvomexMenu.Refresh),
            new HeaderItem("Comfort (all off by default)"),
            new ToggleItem("Comfort vignette when moving fast", S.ComfortVignette),
            new StepItem("Vignette strength", S.ComfortStrength, 0.1f, 1f, 0.05f, "0.00"),
            new ToggleItem("Night dimmer (10pm - 6am)", S.NightDimmer),
            new ToggleItem("Clap to toggle focus mode", S.ClapGesture),
            new ToggleItem("Wrist widgets", S.WristWidgets),
            new ToggleItem("Reduce motion", S.ReduceMotion),
            new StepItem("Haptic strength", S.HapticStrength, 0.5f, 3f, 0.25f, "0.00"),
        }, false);

        /// <summary>
        /// Title font choices: a copy of FontLib.Names with entry 0 renamed "Same as body". The
        /// list is rebuilt on each read, and FontLib.Names must not be empty.
        /// </summary>
        private static List<string> TitleFonts
        {
            get
            {
                var list = new List<string>(FontLib.Names);
                // Only the label changes. The index stored in S.TitleFont still lines up with
                // FontLib.Names.
                list[0] = "Same as body";
                return list;
            }
        }

        // ---------------------------------------------------- little stuff

        private static string Meter(PInfo p)
        {
            // The loudness component is looked up by type name on the player's rig. Without a rig,
            // l stays null.
            var l = p.Rig != null ? p.Rig.GetComponent("GorillaSpeakerLoudness") : null;
            // Loudness is scaled by 4 and clamped to 0 to 1. A loudness of 0.3 gives 1.2, which is
            // clamped to 1.
            float lvl = Mathf.Clamp01(Reflect.Get<float>(l, "Loudness", 0.3f) * 4f);
            // The meter is 12 characters wide. For example, loudness 0.1 gives 0.4 × 12 = 4.8,
            // which rounds to 5 bars.
            int bars = Mathf.RoundToInt(lvl * 12);
            // At least one bar is drawn, and the rest is padded with dots. 5 bars gives
            // "|||||.......", and a level of 0 gives "|" plus 11 dots.
            return new string('|', Math.Max(1, bars)) + new string('.', 12 - Math.Max(1, bars));
        }

        /// <summary>
        /// Text entry page shared by notes, names and theme renames. On SAVE it passes the trimmed
        /// text to done and pops itself.
        /// </summary>
        public static Page TextKeypad(string title, string start, Action<string> done)
        {
            // The static buffer is seeded when the page is created, not on each rebuild, so typing
            // survives refreshes. A null start gives an empty buffer.
            typed = start ?? "";
            return new Page(title, () =>
            {
                var items = new List<Item> { new InfoItem("Text", () => typed.Length > 0 ? typed : "-") };
                // Same 4 × 9 layout as Row, built inline from Chars.
                for (int r = 0; r < 4; r++)
                {
                    var row = new string[9];
                    for (int c = 0; c < 9; c++) row[c] = Chars[r * 9 + c].ToString();
                    // Letter keys stop adding once the text reaches 24 characters.
                    items.Add(new KeysItem(row, k => { if (typed.Length < 24) typed += k; }));
                }
                // SPACE and "!" follow the same 24-character cap. DEL does nothing on empty text.
                items.Add(new KeysItem(new[] { "SPACE", "!", "DEL", "SAVE" }, k =>
                {
                    // The chain handles one key per press. SAVE trims, so "  HI " is saved as
                    // "HI", and text that is only spaces is saved as an empty string.
                    if (k == "SPACE" && typed.Length < 24) typed += " ";
                    else if (k == "!" && typed.Length < 24) typed += "!";
                    else if (k == "DEL" && typed.Length > 0) typed = typed.Substring(0, typed.Length - 1);
                    else if (k == "SAVE") { done(typed.Trim()); ElvomexMenu.Pop(); }
                }));
                return items;
            }, false);
        }

        /// <summary>
        /// Music player. The play button's text and icon are chosen once, from Music.Playing at
        /// build time.
        /// </summary>
        private static Page MusicPage() => new Page("Music", () =>
        {
            // The track list is read once per build. Each song button shows the file name without
            // its folder or extension.
            var tracks = Music.Tracks;
            var items = new List<Item>();
            items.Add(new InfoItem("Now playing", () => Music.Current));
            // The progress text is only added while music is playing.
            items.Add(new InfoItem("Status", () => Music.Status + (Music.Playing ? "  " + Music.Progress : "")));
            items.Add(new BtnItem(Music.Playing ? "Pause" : "Play", Music.PlayPause, null, () => Music.Playing) { Icon = Music.Playing ? "pause" : "play" });
            items.Add(new BtnItem("Next", Music.Next) { Icon = "next" });
            items.Add(new BtnItem("Previous", Music.Prev) { Icon = "back" });
            items.Add(new BtnItem("Stop", Music.Stop) { Icon = "close" });
            items.Add(new StepItem("Volume", S.MusicVol, 0f, 1f, 0.05f, "0%"));
            items.Add(new ToggleItem("Shuffle", S.MusicShuffle));
            items.Add(new HeaderItem($"Songs ({tracks.Count})"));
            // With no tracks, a hint row is shown that says where to put the files.
            if (tracks.Count == 0)
                items.Add(new InfoItem("", "Put mp3 / ogg / wav files in BepInEx/config/ElvomexMusic"));
            for (int i = 0; i < tracks.Count; i++)
            {
                // The index is copied for PlayIndex. The highlight compares Music.Current with the
                // name shown on the button.
                int k = i;
                string name = Path.GetFileNameWithoutExtension(tracks[i]);
                items.Add(new BtnItem(name, () => Music.PlayIndex(k), null, () => Music.Current == name) { Icon = "music" });
            }
            return items;
        });

        // ---------------------------------------------------- alerts, stats, tools

        private static Page AlertsPage() => new Page("Alerts", () => new List<Item>
        {
            new HeaderItem("Pop-up notifications"),
            new ToggleItem("Player joins", S.AlertJoin),
            new ToggleItem("Player leaves", S.AlertLeave),
            new ToggleItem("Modded player joins", S.AlertModded),
            new ToggleItem("Possible anti-report", S.AlertAntiReport),
            new ToggleItem("You got tagged", S.AlertTagged),
            new ToggleItem("Room is full", S.AlertFull),
            new ToggleItem("Friend joins (Friend label)", S.FriendAlerts),
            new ToggleItem("Smart alerts (battery, ping, FPS)", S.SmartAlerts),
            new ToggleItem("Alert sound", S.AlertSound),
            new BtnItem("Send a test alert", () => Toasts.Show("Test alert", "Notifications are working", "alerts")) { Icon = "alerts" },
            new HeaderItem("Anti-report detector"),
            new InfoItem("Keys", () => S.AntiReportKeys.Value.Length > 0 ? S.AntiReportKeys.Value : "none set"),
            new InfoItem("", "Add mod keys to AntiReportKeys in the config file"),
            new InfoItem("Flagged now", () => Players.All.Count(AntiReport.Has).ToString())
        }, false);

        /// <summary>
        /// Session and daily stats, who you played with, lobby history and labeled players.
        /// </summary>
        private static Page StatsPage() => new Page("Stats", () =>
        {
            // Durations are passed to Tracker.Fmt in seconds, measured with Time.unscaledTime.
            var items = new List<Item>
            {
                new HeaderItem("This session"),
                new InfoItem("Session time", () => Tracker.Fmt(Time.unscaledTime - Tracker.SessionStart)),
                new InfoItem("Time in this lobby", () => G.InRoom ? Tracker.Fmt(Time.unscaledTime - Tracker.RoomJoinedAt) : "-"),
                new InfoItem("Rooms joined", () => Tracker.RoomsJoined.ToString()),
                new InfoItem("Times tagged", () => Tracker.TimesTagged.ToString()),
                new InfoItem("Longest survival", () => Tracker.Fmt(Mathf.Max(Tracker.LongestSurvival,
                    Players.Self != null && !Players.Self.Tagged ? Time.unscaledTime - Tracker.UntaggedSince : 0f))),
                new HeaderItem("Today"),
                new InfoItem("Playtime today", () => Tracker.Fmt(Tracker.TodaySeconds)),
                new StepItem("Daily goal (min)", () => S.GoalMinutes.Value, v => S.GoalMinutes.Value = Mathf.RoundToInt(v), 0f, 300f, 15f, "0"),
                new StepItem("Break reminder (min)", () => S.BreakMinutes.Value, v => S.BreakMinutes.Value = Mathf.RoundToInt(v), 0f, 180f, 15f, "0"),
                new HeaderItem("Recently played with")
            };
            // Shows at most 12 names, each with a room count, for example "1 room" or "4 rooms".
            var played = History.PlayedWith;
            if (played.Count == 0) items.Add(new InfoItem("", "Nobody yet"));
            foreach (var kv in played.Take(12))
                items.Add(new InfoItem(kv.Key, kv.Value + (kv.Value == 1 ? " room" : " rooms")));

            items.Add(new HeaderItem("Lobby history"));
            // Shows at most 15 history entries. Each one opens HistoryPage with its own copied
            // entry.
            foreach (var entry in History.All.Take(15))
            {
                var e = entry;
                items.Add(new BtnItem(e.Code, () => ElvomexMenu.Push(HistoryPage(e)), () => e.Time) { Icon = "room" });
            }

            items.Add(new HeaderItem("Labeled players"));
            var labeled = Notes.AllLabeled;
            if (labeled.Count == 0) items.Add(new InfoItem("", "Label players from their player page"));
            // Each labeled entry is read as three strings: name, label, and an optional note added
            // after " - ".
            foreach (var l in labeled)
                items.Add(new InfoItem(l[0], l[1] + (l[2].Length > 0 ? " - " + l[2] : "")));
            // Clearing lobby history needs a confirmation under the key "clrhist".
            items.Add(new BtnItem(Confirm.Label("clrhist", "Clear lobby history"),
                () => { if (Confirm.Try("clrhist")) History.Clear(); }));
            return items;
        });

        /// <summary>
        /// One past lobby: its code, time, a join button and the names recorded with it.
        /// </summary>
        private static Page HistoryPage(History.Entry e) => new Page("Room " + e.Code, () =>
        {
            var items = new List<Item>
            {
                new InfoItem("Code", e.Code),
                new InfoItem("When", e.Time),
                new BtnItem("Join this room", () => G.JoinCode(e.Code)) { Icon = "room" },
                new HeaderItem($"Players ({e.Names.Count})")
            };
            foreach (var n in e.Names) items.Add(new InfoItem(n, ""));
            return items;
        }, false);

        /// <summary>
        /// Utilities page. The top list is built as one literal, then the profiles, session,
        /// reminder, game, debug and help rows are appended.
        /// </summary>
        private static Page ToolsPage() => new Page("Tools", () =>
        {
            var items = new List<Item>
            {
                new BtnItem("Take screenshot", ToolsKit.Screenshot, () => "desktop view") { Icon = "shot" },
                new BtnItem(S.Pinned ? "Unpin menu" : "Pin menu here", ElvomexMenu.TogglePin, null, () => S.Pinned) { Icon = "pin" },
                new BtnItem("Undo last change", Undo.Pop, () => Undo.Count + " saved") { Icon = "undo" },
                new BtnItem("Search settings", () => { Search.Query = ""; ElvomexMenu.Push(Search.Page()); }) { Icon = "search" },
                new ToggleItem("Auto-rejoin after disconnect", S.AutoRejoin),
                new ToggleItem("Focus mode (hide everything)", () => Trainer.Focus, v => Trainer.ToggleFocus()),
                new BtnItem("Gorilla Computer shortcuts", () => ElvomexMenu.Push(ComputerPage())) { Icon = "tools" },
                new HeaderItem("Room code generator"),
                new InfoItem("Code", () => genCode),
                new BtnItem("Generate new code", () => genCode = Social.NewCode()) { Icon = "room" },
                new BtnItem("Join it", () => G.JoinCode(genCode)) { Icon = "play" },
                new BtnItem("Save to favorites", () => RoomTools.ToggleFav(genCode)) { Icon = "star" },
                new HeaderItem("Stopwatch"),
                new InfoItem("Time", () => Tracker.Fmt(Tracker.Stopwatch)),
                new BtnItem(Tracker.SwRunning ? "Stop" : "Start", Tracker.SwToggle, null, () => Tracker.SwRunning) { Icon = Tracker.SwRunning ? "pause" : "play" },
                new BtnItem("Reset", Tracker.SwReset) { Icon = "undo" },
                new HeaderItem("Timer"),
                new StepItem("Minutes", () => Tracker.TimerMinutes, v => Tracker.TimerMinutes = Mathf.Max(1f, v), 1f, 60f, 1f, "0"),
                new InfoItem("Left", () => Tracker.TimerLeft),
                new BtnItem(Tracker.TimerEnd > 0f ? "Cancel timer" : "Start timer",
                    () => { if (Tracker.TimerEnd > 0f) Tracker.TimerStop(); else Tracker.TimerStart(); },
                    null, () => Tracker.TimerEnd > 0f) { Icon = "alerts" },
                new HeaderItem("Color code tool (0-9)"),
                new CycleItem("Red", ColorNums, () => cr, v => cr = v),
                new CycleItem("Green", ColorNums, () => cg, v => cg = v),
                new CycleItem("Blue", ColorNums, () => cb, v => cb = v),
                new ColorItem("Preview", () => new Color(cr / 9f, cg / 9f, cb / 9f), () => $"{cr} {cg} {cb}"),
                new HeaderItem("Settings profiles"),
                new BtnItem("Save current settings", ToolsKit.SaveProfile) { Icon = "star" }
            };
            // One button per saved profile. Each one opens ProfilePage with its own copied name.
            foreach (var prof in ToolsKit.Profiles)
            {
                string n = prof;
                items.Add(new BtnItem(n, () => ElvomexMenu.Push(ProfilePage(n)), () => "load / delete") { Icon = "tools" });
            }
            items.Add(new InfoItem("", "Profiles are .cfg files in BepInEx/config/ElvomexProfiles (share or import them there)"));
            items.Add(new HeaderItem("Session"));
            // Shows the distance moved in this room and in the whole session, each formatted by
            // MoreTools.Distance.
            items.Add(new InfoItem("Distance moved", () => MoreTools.Distance(MoreTools.RoomMeters) + " here  |  " + MoreTools.Distance(MoreTools.SessionMeters) + " total"));
            items.Add(new StepItem("Playtime goal (min)", () => MoreTools.GoalMinutes, v => MoreTools.GoalMinutes = v, 5f, 180f, 5f, "0"));
            items.Add(new BtnItem("Start goal", MoreTools.StartGoal, () => MoreTools.GoalText) { Icon = "star" });
            items.Add(new HeaderItem("Reminders"));
            // Each key label is a whole number of minutes, so int.Parse always succeeds on these
            // five labels.
            items.Add(new KeysItem(new[] { "5", "10", "15", "30", "60" }, k => MoreTools.Remind(int.Parse(k))));
            items.Add(new InfoItem("Set", () => MoreTools.ReminderText));
            items.Add(new BtnItem("Clear reminders", MoreTools.ClearReminders) { Icon = "close" });
            items.Add(new HeaderItem("Games"));
            items.Add(new BtnItem("Race countdown (3, 2, 1, go)", MoreTools.Countdown) { Icon = "play" });
            items.Add(new BtnItem("Pick a random player", MoreTools.PickRandom, () => MoreTools.LastPick) { Icon = "players" });
            items.Add(new BtnItem("Flip a coin", MoreTools.Flip, () => MoreTools.LastFlip) { Icon = "star" });
            items.Add(new BtnItem("Copy lobby snapshot", MoreTools.CopySnapshot, () => "clipboard") { Icon = "room" });
            items.Add(new HeaderItem("Debug"));
            items.Add(new InfoItem("Platform field", () => Players.PlatformDebug));
            items.Add(new HeaderItem("Help"));
            items.Add(new BtnItem("Replay the tour", Tour.Restart) { Icon = "modes" });
            return items;
        });

        /// <summary>
        /// Load or delete one saved profile. Both need a confirmation under a key that includes the
        /// profile name, and deleting also pops back.
        /// </summary>
        private static Page ProfilePage(string name) => new Page(name, () => new List<Item>
        {
            new BtnItem(Confirm.Label("pl" + name, "Load this profile"),
                () => { if (Confirm.Try("pl" + name)) ToolsKit.LoadProfile(name); }, null, () => Confirm.Armed("pl" + name)),
            new BtnItem(Confirm.Label("pd" + name, "Delete"),
                () => { if (Confirm.Try("pd" + name)) { ToolsKit.DeleteProfile(name); ElvomexMenu.Pop(); } }, null, () => Confirm.Armed("pd" + name)),
        }, false);

        // ---------------------------------------------------- Mods

        private static int modsActor = -1;
        /// <summary>
        /// Text typed on the room-code keypad. It is static, so it is kept between visits.
        /// </summary>
        private static string keypadCode = "";
        /// <summary>
        /// Status shown in place of "Code" on the keypad after FAV or JOIN. Any letter key clears
        /// it.
        /// </summary>
        private static string joinStatus = "";
        /// <summary>
        /// Buffer for TextKeypad. Only one text keypad can be in use at a time, because they all
        /// share it.
        /// </summary>
        private static string typed = "";

        /// <summary>
        /// Mods tab. Until the warning is accepted, only a hint row is returned, and after that
        /// modsSub picks the sub-page.
        /// </summary>
        private static Page ModsPage() => new Page("Mods", () =>
        {
            // Until the warning has been accepted, no mods sub-page is built. Each opening of the
            // tab (ElvomexMenu.SetTab) starts the consent flow again.
            if (!S.MoveWarned.Value) return new List<Item> { new InfoItem("", "Read the warning to continue") };
            // Index 0, and any value outside 1 to 4, falls through to MovementMods.
            switch (modsSub)
            {
                case 1: return VisualMods();
                case 2: return FunMods();
                case 3: return SandboxMods();
                case 4: return ToolMods();
                default: return MovementMods();
            }
        })
        {
            // The strip shows the five sub-page names. Tapping one sets modsSub and rebuilds the
            // page.
            Strip = () =>
            {
                var l = new List<StripBtn>();
                for (int i = 0; i < ModsSubs.Length; i++)
                {
                    // The index is copied so each strip button sets its own sub-page.
                    int k = i;
                    l.Add(new StripBtn(ModsSubs[i], () => { modsSub = k; ElvomexMenu.ResetPage(); }, modsSub == i));
                }
                return l;
            }
        };

        /// <summary>
        /// Movement options. They are only listed when Movement.Allowed is true, and otherwise the
        /// page explains the lock.
        /// </summary>
        private static List<Item> MovementMods()
        {
            var items = new List<Item> { new InfoItem("Status", () => Movement.LockText) };
            // While locked, the page stops after the status row and the two hint rows.
            if (!Movement.Allowed)
            {
                items.Add(new InfoItem("", "Join a private room or a modded lobby to use these"));
                items.Add(new InfoItem("", "They only change how you move, never other players"));
                return items;
            }
            // When the menu button already uses the fly or dash button, the label says so instead
            // of naming the button.
            string flyKey = Movement.FlyBlocked ? "used by your menu button" : "hold A";
            string dashKey = Movement.DashBlocked ? "used by your menu button" : "tap X";
            // Hand names in the labels depend on S.MenuHand. With the left hand holding the menu
            // (0), the teleport gun and jetpack use the right hand, and air jump and blink use the
            // left.
            items.AddRange(new List<Item> {
                new HeaderItem("Flight"),
                new ToggleItem("Fly (" + flyKey + ")", S.MoveFly),
                new StepItem("Fly speed", S.MoveFlySpeed, 4f, 30f, 1f, "0"),
                new ToggleItem("Noclip (" + flyKey + " to fly)", S.MoveNoclip),
                new ToggleItem("Iron Monke (hold triggers)", S.MoveIron),
                new StepItem("Thrust", S.MoveIronPower, 4f, 25f, 1f, "0"),
                new HeaderItem("Movement"),
                new ToggleItem("Speed boost", S.MoveSpeed),
                new StepItem("Speed", S.MoveSpeedMult, 1.1f, 4f, 0.1f, "0.0x"),
                new ToggleItem("Dash (" + dashKey + ")", S.MoveDash),
                new StepItem("Dash power", S.MoveDashPower, 5f, 25f, 1f, "0"),
                new ToggleItem("Joystick walk (left stick)", S.MoveStick),
                new StepItem("Walk speed", S.MoveWalkSpeed, 1f, 10f, 0.5f, "0.0"),
                new ToggleItem("Low gravity", S.MoveLowGrav),
                new StepItem("Gravity", S.MoveGravity, 0f, 0.9f, 0.05f, "0.00"),
                new ToggleItem("Long arms", S.MoveLongArms),
                new StepItem("Arm length", S.MoveArmScale, 1.05f, 1.6f, 0.05f, "0.00x"),
                new HeaderItem("Climbing"),
                new ToggleItem("Platforms (hold grip)", S.MovePlatforms),
                new ToggleItem("Wall walk (touch a wall)", S.MoveWallWalk),
                new ToggleItem("Grapple (hold " + Movement.GrappleButton + ")", S.MoveGrapple),
                new StepItem("Grapple pull", S.MoveGrapplePull, 6f, 40f, 1f, "0"),
                new HeaderItem("Overpowered"),
                new ToggleItem("Teleport gun (hold " + (S.MenuHand.Value == 0 ? "right" : "left") + " trigger, let go)", S.OpTeleGun),
                new ToggleItem("Air jump (tap " + (S.MenuHand.Value == 0 ? "left" : "right") + " trigger in the air)", S.OpAirJump),
                new StepItem("Jump power", S.OpJumpPower, 4f, 14f, 0.5f, "0.0"),
                new ToggleItem("Rewind (keeps your last 5 seconds)", S.OpRewind),
                new BtnItem("Rewind now", OpMods.Rewind) { Icon = "undo" },
                new BtnItem("Save checkpoint here", OpMods.SetCheckpoint) { Icon = "check" },
                new BtnItem("Go to checkpoint", OpMods.GoToCheckpoint, () => OpMods.HasCheckpoint ? "saved" : "none"),
                new ToggleItem("Hover (hold both grips)", S.OpHover),
                new ToggleItem("Jetpack (hold " + (S.MenuHand.Value == 0 ? "right" : "left") + " stick up)", S.OpJetpack),
                new StepItem("Jetpack power", S.OpJetPower, 12f, 35f, 1f, "0"),
                new ToggleItem("Blink (flick " + (S.MenuHand.Value == 0 ? "left" : "right") + " stick up)", S.OpBlink),
                new StepItem("Blink distance", S.OpBlinkDist, 2f, 15f, 0.5f, "0.0 m"),
                new ToggleItem("Size changer", S.OpSize),
                new StepItem("Size", S.OpSizeScale, 0.3f, 2.5f, 0.05f, "0.00x"),
                new InfoItem("", "Triggers are shared with Iron Monke, doodle and bubbles"),
                new InfoItem("", "Grips are shared with platforms; sticks pause while the menu is open"),
            });
            // The returned list is wrapped by ModsPage's Page, so it is rebuilt with the rest of
            // the tab.
            return items;
        }

        /// <summary>
        /// Visual effects that only you see, bound straight to settings.
        /// </summary>
        private static List<Item> VisualMods() => new List<Item>
        {
            new InfoItem("", "Only you can see these"),
            new HeaderItem("Your hands"),
            new ToggleItem("Hand trails", S.ModTrails),
            new StepItem("Trail length", S.ModTrailLength, 0.1f, 1.5f, 0.1f, "0.0 s"),
            new ToggleItem("Handprints where you touch", S.ModPrints),
            new ToggleItem("Impact rings", S.ModRings),
            new HeaderItem("Around you"),
            new CycleItem("Weather", ModsKit.WeatherNames, S.ModWeather),
            new ToggleItem("Speed lines when you're fast", S.ModSpeedLines),
        };

        /// <summary>
        /// Playful extras: a ball, bubbles, air doodles and fireworks.
        /// </summary>
        private static List<Item> FunMods() => new List<Item>
        {
            new InfoItem("", "Only you can see and hear these"),
            new HeaderItem("Play"),
            new ToggleItem("Pocket ball (grab with grip)", S.ModBall),
            new BtnItem("Bring the ball back", ModsKit.BringBallBack) { Icon = "undo" },
            new ToggleItem("Bubble wand (hold left trigger)", S.ModBubbles),
            new HeaderItem("Air doodle"),
            new ToggleItem("Draw in the air (hold right trigger)", S.ModDoodle),
            new ToggleItem("Rainbow ink", S.ModDoodleRainbow),
            new BtnItem("Clear my doodles", ModsKit.ClearDoodles) { Icon = "close" },
            new HeaderItem("Celebrate"),
            new BtnItem("Launch fireworks", ModsKit.LaunchFireworks) { Icon = "star" },
        };

        /// <summary>
        /// Selected sandbox category. It is clamped into range before it is cast to the Cat enum.
        /// </summary>
        private static int sandCat;

        /// <summary>
        /// Spawn sandbox. It is locked outside allowed lobbies. Otherwise it shows category chips,
        /// three quick actions, then rows of three spawn tiles.
        /// </summary>
        private static List<Item> SandboxMods()
        {
            var items = new List<Item>();
            // Uses the same lock as MovementMods, so both sub-pages open and close together.
            if (!Movement.Allowed)
            {
                items.Add(new InfoItem("Status", "Locked: public lobby"));
                items.Add(new InfoItem("", "Join a private room or a modded lobby to use the sandbox"));
                return items;
            }
            // The clamp keeps the cast valid even if sandCat was left past the last category name.
            var cat = (ModsKit.Sandbox.Cat)Mathf.Clamp(sandCat, 0, ModsKit.Sandbox.CatNames.Length - 1);
            // Picking a chip stores the index and rebuilds the page, so the tiles switch to the
            // new category.
            items.Add(new ChipsItem(ModsKit.Sandbox.CatNames, () => sandCat, v => { sandCat = v; ElvomexMenu.ResetPage(); }));
            // Three actions, each with a label, a handler and a highlight getter. The third has no
            // highlight.
            items.Add(new ActionsItem(
                (() => S.ModSpawnGravity.Value ? "Gravity on" : "Gravity off",
                    () => { S.ModSpawnGravity.Value = !S.ModSpawnGravity.Value; ModsKit.Sandbox.ApplyGravity(); ElvomexMenu.Refresh(); },
                    () => S.ModSpawnGravity.Value),
                (() => ModsKit.Sandbox.Frozen ? "Frozen" : "Freeze",
                    () => { ModsKit.Sandbox.ToggleFreeze(); ElvomexMenu.Refresh(); },
                    () => ModsKit.Sandbox.Frozen),
                (() => "Clear " + ModsKit.SandboxCount + "/40",
                    () => { ModsKit.ClearSandbox(); ElvomexMenu.Refresh(); },
                    null)
            ));
            var list = ModsKit.Sandbox.Get(cat);
            // An empty category shows a hint. The Cosmetics category gets a room-specific message.
            if (list.Count == 0)
                items.Add(new InfoItem("", cat == ModsKit.Sandbox.Cat.Cosmetics
                    ? "No cosmetics loaded yet. Try again once you're in a room."
                    : "Nothing to spawn on this map yet"));
            // Items are grouped in threes. For 7 items the loop runs at i = 0, 3 and 6, and the
            // last row gets only tiles[0], so the other two slots stay null.
            for (int i = 0; i < list.Count; i += 3)
            {
                var tiles = new Tile[3];
                // The bound i + c < list.Count stops the last row from reading past the end of the
                // list.
                for (int c = 0; c < 3 && i + c < list.Count; c++)
                {
                    // The entry is copied so each tile's Press and Thumb lambdas keep their own
                    // entry.
                    var e = list[i + c];
                    // The icon is "modes" when e.Pad is 0 or above, "star" for cosmetics, and
                    // "grid" for everything else.
                    tiles[c] = new Tile
                    {
                        Label = e.Name,
                        Icon = e.Pad >= 0 ? "modes" : cat == ModsKit.Sandbox.Cat.Cosmetics ? "star" : "grid",
                        Press = () => ModsKit.Sandbox.Spawn(e),
                        Thumb = ri => Thumbs.Get(e, ri),
                    };
                }
                items.Add(new TileRowItem(tiles, 3));
            }
            // Spawn size runs from 0.25 to 3 in steps of 0.25.
            items.Add(new StepItem("Size", S.ModSpawnSize, 0.25f, 3f, 0.25f, "0.00x"));
            // The help text depends on the category: pads get touch instructions, other categories
            // get grab-and-throw instructions.
            items.Add(new InfoItem("", cat == ModsKit.Sandbox.Cat.Pads
                ? "Touch a pad with your body or a hand. Grab to move it."
                : "Grab with grip and throw. Only you see them."));
            return items;
        }

        /// <summary>
        /// Measuring and marking tools that only you see.
        /// </summary>
        private static List<Item> ToolMods()
        {
            var items = new List<Item> { new InfoItem("", "Only you can see these") };
            items.AddRange(new List<Item>
            {
                new HeaderItem("Measure"),
                new BtnItem("Tape measure (right hand)", ModsKit.Measure) { Icon = "tools" },
                new InfoItem("Result", () => ModsKit.MeasureText),
                new InfoItem("Height", () => ModsKit.HeightText),
                new InfoItem("Compass", () => ModsKit.CompassText),
                new HeaderItem("Mark the world"),
                new BtnItem("Drop a sticky note", ModsKit.DropNote) { Icon = "pin" },
                new BtnItem("Clear sticky notes", ModsKit.ClearNotes) { Icon = "close" },
                new ToggleItem("Laser pointer (right hand)", S.ModLaser),
            });
            return items;
        }

        // ---------------------------------------------------- social + awards + computer

        private static Page SocialPage() => new Page("Social", () =>
        {
            // Lobby mood and friends, links to the timeline and the tag tally, the survival
            // leaderboard and a recap.
            var items = new List<Item>
            {
                new InfoItem("Lobby vibe", () => G.InRoom ? Social.Vibe : "-"),
                new InfoItem("Friends here", () => Social.FriendsHere.Count > 0 ? string.Join(", ", Social.FriendsHere) : "none"),
                new BtnItem("Lobby timeline", () => ElvomexMenu.Push(TimelinePage())) { Icon = "stats" },
                new BtnItem("Who tagged me", () => ElvomexMenu.Push(TaggedByPage())) { Icon = "tag" },
                new HeaderItem("Lobby leaderboard (best survival)")
            };
            // Shows at most 10 entries, each read as a pair of strings: name and value.
            var lb = Social.Leaderboard;
            if (lb.Count == 0) items.Add(new InfoItem("", "Join a room to start tracking"));
            foreach (var e in lb.Take(10))
            {
                items.Add(new InfoItem(e[0], e[1]));
            }
            items.Add(new HeaderItem("Session recap"));
            // The lambda calls MakeRecap before returning the recap, so the summary is regenerated
            // each time the row's text is read.
            items.Add(new InfoItem("", () => { Social.MakeRecap(); return Social.Recap; }));
            return items;
        });

        /// <summary>
        /// Shows up to 60 timeline entries, each as a plain row. An empty timeline gets one
        /// "Nothing yet" row.
        /// </summary>
        private static Page TimelinePage() => new Page("Lobby timeline", () =>
        {
            var items = new List<Item>();
            if (Timeline.Events.Count == 0) items.Add(new InfoItem("", "Nothing yet"));
            foreach (var t in Timeline.Events.Take(60)) items.Add(new InfoItem("", t));
            return items;
        });

        /// <summary>
        /// Shows the top 8 taggers with counts, then up to 20 recent tag records.
        /// </summary>
        private static Page TaggedByPage() => new Page("Who tagged me", () =>
        {
            var items = new List<Item> { new HeaderItem("Most often") };
            var tally = Social.TaggedByTally;
            if (tally.Count == 0) items.Add(new InfoItem("", "Nobody yet"));
            foreach (var kv in tally.Take(8))
                items.Add(new InfoItem(kv.Key, kv.Value + (kv.Value == 1 ? " time" : " times")));
            items.Add(new HeaderItem("Recent"));
            foreach (var raw in Social.TaggedBy.Take(20))
            {
                // Each record is split on '~'. With three or more parts, the second and third are
                // shown on the right. With fewer, the right side is empty, so in a two-part record
                // the second part is not shown.
                var parts = raw.Split('~');
                items.Add(new InfoItem(parts[0], parts.Length > 2 ? parts[1] + "  " + parts[2] : ""));
            }
            return items;
        });

        /// <summary>
        /// Awards: progress, daily challenges and badges, with unlocked badges listed first.
        /// </summary>
        private static Page AwardsPage() => new Page("Awards", () =>
        {
            var items = new List<Item>
            {
                new InfoItem("Unlocked", () => $"{Achievements.Count} / {Achievements.All.Count}"),
                new ToggleItem("Screenshot when I unlock one", S.AutoMoments),
                new ToggleItem("Show stats on Elvomex Cam overlay", S.CamStats),
                new HeaderItem("Today's challenges")
            };
            foreach (var d in Daily.List)
            {
                // A challenge counts as done when its second field is not empty.
                items.Add(new InfoItem(d[0], d[1].Length > 0 ? "done" : "..."));
            }
            items.Add(new HeaderItem("Badges (tap to showcase, max 3)"));
            // The unlocked set is read once and used for both sorting and the per-badge checks.
            var un = Achievements.Unlocked;
            // Unlocked badges sort to 0 and locked ones to 1. The sort is stable, so the original
            // order is kept within each group.
            foreach (var a in Achievements.All.OrderBy(x => un.Contains(x.Id) ? 0 : 1))
            {
                var aa = a;
                // Locked badges get a "??? " prefix and the "close" icon, and tapping them does
                // nothing. Only unlocked badges can be added to or removed from the showcase.
                bool got = un.Contains(aa.Id);
                items.Add(new BtnItem(got ? aa.Name : "??? " + aa.Name, () => { if (got) Achievements.ToggleShowcase(aa.Id); },
                    () => got ? (Achievements.Showcase.Contains(aa.Id) ? "showcased" : aa.Desc) : aa.Desc,
                    () => Achievements.Showcase.Contains(aa.Id)) { Icon = got ? aa.Icon : "close" });
            }
            return items;
        }, false);

        /// <summary>
        /// Shortcuts for the game's computer settings: colour digits and presets, saved names,
        /// queue, mode and turning.
        /// </summary>
        private static Page ComputerPage() => new Page("Computer shortcuts", () =>
        {
            var items = new List<Item>
            {
                new InfoItem("", "Same settings as the Gorilla Computer. They apply when you next join a room."),
                new HeaderItem("Color"),
                new CycleItem("Red", ColorNums, () => cr, v => cr = v),
                new CycleItem("Green", ColorNums, () => cg, v => cg = v),
                new CycleItem("Blue", ColorNums, () => cb, v => cb = v),
                new ColorItem("Preview", () => new Color(cr / 9f, cg / 9f, cb / 9f), () => $"{cr} {cg} {cb}"),
                new BtnItem("Apply this color", () => ComputerPrefs.ApplyColor(cr, cg, cb)) { Icon = "style" },
                new BtnItem("Save as preset", () => ComputerPrefs.SaveColor(cr, cg, cb)) { Icon = "star" }
            };
            // Saved presets are read as digit triples. Each adds a swatch, an apply button and a
            // delete button under the key "dc" plus its index.
            var saved = ComputerPrefs.Colors;
            for (int i = 0; i < saved.Count; i++)
            {
                // The index and the triple are copied so each row's lambdas stay tied to their own
                // preset.
                int k = i;
                var c = saved[i];
                items.Add(new ColorItem($"Preset {k + 1}", () => new Color(c[0] / 9f, c[1] / 9f, c[2] / 9f), () => $"{c[0]} {c[1]} {c[2]}"));
                // Applying a preset also copies its digits into cr, cg and cb, so the editor above
                // shows the same colour.
                items.Add(new BtnItem($"Apply preset {k + 1}", () => { cr = c[0]; cg = c[1]; cb = c[2]; ComputerPrefs.ApplyColor(c[0], c[1], c[2]); }));
                items.Add(new BtnItem(Confirm.Label("dc" + k, $"Delete preset {k + 1}"), () => { if (Confirm.Try("dc" + k)) ComputerPrefs.DeleteColor(k); }));
            }
            items.Add(new HeaderItem("Name"));
            // The name keypad starts empty and passes the trimmed text to SaveName on SAVE.
            items.Add(new BtnItem("Type a name to save", () => ElvomexMenu.Push(TextKeypad("New name", "", t => ComputerPrefs.SaveName(t)))) { Icon = "players" });
            foreach (var nm in ComputerPrefs.Names)
            {
                string n = nm;
                items.Add(new BtnItem(n, () => ComputerPrefs.ApplyName(n), () => "tap to use") { Icon = "players" });
            }
            items.Add(new HeaderItem("Matchmaking + turning"));
            // The current queue's index in ComputerPrefs.Queues is found with IndexOf. A value
            // that is not in the list gives -1 and falls back to 0. The other two cycles use
            // Math.Max to the same effect.
            items.Add(new CycleItem("Queue", ComputerPrefs.Queues, () => System.Array.IndexOf(ComputerPrefs.Queues, ComputerPrefs.Queue) < 0 ? 0 : System.Array.IndexOf(ComputerPrefs.Queues, ComputerPrefs.Queue), v => ComputerPrefs.SetQueue(ComputerPrefs.Queues[v])));
            items.Add(new CycleItem("Game mode", ComputerPrefs.GameModes, () => System.Math.Max(0, System.Array.IndexOf(ComputerPrefs.GameModes, ComputerPrefs.GameMode)), v => ComputerPrefs.SetMode(ComputerPrefs.GameModes[v])));
            items.Add(new CycleItem("Turning", ComputerPrefs.Turns, () => System.Math.Max(0, System.Array.IndexOf(ComputerPrefs.Turns, ComputerPrefs.Turn)), v => ComputerPrefs.SetTurn(ComputerPrefs.Turns[v])));
            return items;
        }, false);

        // ---------------------------------------------------- themes, tools, stats, trainer

        private static int cr = 9, cg = 5, cb = 9;
        /// <summary>
        /// Editor buffer of 12 floats: for each of the 4 slots, hue in degrees, saturation and
        /// value. Slot k uses indices 3k to 3k + 2.
        /// </summary>
        private static readonly float[] hsv = { 270, .75f, .55f, 320, .7f, .9f, 275, .6f, 1, 330, .55f, 1 };
        /// <summary>
        /// Slot names, in the same order as BgA, BgB, AccA and AccB in LoadEditor and FromEditor.
        /// </summary>
        private static readonly string[] Slots = { "Background top", "Background bottom", "Accent 1", "Accent 2" };
        /// <summary>
        /// Choices 0 to 9 for each colour channel. The index chosen is the digit itself, so cr, cg
        /// and cb hold the values directly.
        /// </summary>
        private static string[] ColorNums = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        /// <summary>
        /// Converts one slot to RGB, turning degrees into 0 to 1. For slot 2 that is 275/360 ≈
        /// 0.764 hue, 0.6 saturation and 1 value.
        /// </summary>
        private static Color Hsv(int slot) => Color.HSVToRGB(hsv[slot * 3] / 360f, hsv[slot * 3 + 1], hsv[slot * 3 + 2]);

        /// <summary>
        /// Loads a saved theme into the editor buffer. Each colour is converted back to HSV with
        /// hue multiplied by 360, and the light flag is copied.
        /// </summary>
        private static void LoadEditor(Themes.Custom c)
        {
            var cols = new[] { c.BgA, c.BgB, c.AccA, c.AccB };
            for (int i = 0; i < 4; i++)
            {
                Color.RGBToHSV(cols[i], out float h, out float s, out float v);
                hsv[i * 3] = h * 360f; hsv[i * 3 + 1] = s; hsv[i * 3 + 2] = v;
            }
            editLight = c.Light;
        }
        /// <summary>
        /// Light-mode flag for the theme being edited. LoadEditor sets it, the toggle edits it, and
        /// FromEditor saves it.
        /// </summary>
        private static bool editLight;

        /// <summary>
        /// Builds a theme from the current buffer and flag under the given name. It is used both to
        /// add and to overwrite themes.
        /// </summary>
        private static Themes.Custom FromEditor(string name) => new Themes.Custom
        {
            Name = name, BgA = Hsv(0), BgB = Hsv(1), AccA = Hsv(2), AccB = Hsv(3), Light = editLight
        };

        /// <summary>
        /// Edits four HSV colour slots and saves them as a new or existing custom theme. The strip
        /// picks which theme is active and loads it into the editor.
        /// </summary>
        private static Page ThemeEditor() => new Page("Theme editor", () =>
        {
            // The list and the selected index are read once per build. The Update, Rename and
            // Delete buttons act on this sel.
            var list = Themes.CustomThemeList;
            int sel = S.CustomTheme.Value;
            var items = new List<Item>
            {
                new InfoItem("Active", () => S.CustomTheme.Value >= 0 && S.CustomTheme.Value < Themes.CustomThemeList.Count ? Themes.CustomThemeList[S.CustomTheme.Value].Name : "Preset colors"),
                new BtnItem("Use preset colors", () => S.CustomTheme.Value = -1, null, () => S.CustomTheme.Value < 0)
            };
            // Each slot gets a swatch with its hex code, plus hue (0 to 360), saturation and
            // brightness steppers that write into the buffer.
            for (int i = 0; i < 4; i++)
            {
                // The slot index is copied so each slot's lambdas write to their own three entries
                // of hsv.
                int k = i;
                items.Add(new HeaderItem(Slots[k]));
                items.Add(new ColorItem("Color", () => Hsv(k), () => "#" + ColorUtility.ToHtmlStringRGB(Hsv(k))));
                items.Add(new StepItem("Hue", () => hsv[k * 3], v => { hsv[k * 3] = v; }, 0f, 360f, 5f, "0"));
                items.Add(new StepItem("Saturation", () => hsv[k * 3 + 1], v => { hsv[k * 3 + 1] = v; }, 0f, 1f, 0.05f, "0.00"));
                items.Add(new StepItem("Brightness", () => hsv[k * 3 + 2], v => { hsv[k * 3 + 2] = v; }, 0f, 1f, 0.05f, "0.00"));
            }
            items.Add(new HeaderItem("Save"));
            items.Add(new ToggleItem("Light mode (dark text)", () => editLight, v => editLight = v));
            items.Add(new BtnItem("Save as new theme", () =>
            {
                // Finds the lowest free number. If "Theme #1" and "Theme #2" exist, n stops at 3.
                // The new theme is appended, stored, and made active.
                var l = Themes.CustomThemeList;
                int n = 1;
                while (l.Any(x => x.Name == "Theme #" + n)) n++;
                l.Add(FromEditor("Theme #" + n));
                Themes.StoreCustom(l);
                S.CustomTheme.Value = l.Count - 1;
                ElvomexMenu.Refresh();
            }) { Icon = "star" });
            // The edit buttons only appear when the saved index points at an existing custom
            // theme. -1 means preset colours.
            if (sel >= 0 && sel < list.Count)
            {
                items.Add(new BtnItem("Update " + list[sel].Name, () =>
                {
                    var l = Themes.CustomThemeList;
                    // Overwrites the selected theme with the buffer but keeps its name.
                    l[sel] = FromEditor(l[sel].Name);
                    Themes.StoreCustom(l);
                    ElvomexMenu.Refresh();
                }));
                // The rename keypad starts with the current name. The callback checks sel against
                // the list fetched when it runs and ignores empty text.
                items.Add(new BtnItem("Rename " + list[sel].Name, () => ElvomexMenu.Push(TextKeypad("Rename theme", list[sel].Name, t =>
                {
                    var l = Themes.CustomThemeList;
                    if (sel < l.Count && t.Length > 0)
                    {
                        l[sel].Name = t;
                        Themes.StoreCustom(l);
                    }
                }))));
                items.Add(new BtnItem(Confirm.Label("thdel", "Delete " + list[sel].Name), () =>
                {
                    // A press that only arms the confirmation returns early. The confirmed press
                    // removes the theme and goes back to preset colours (-1).
                    if (!Confirm.Try("thdel")) return;
                    var l = Themes.CustomThemeList;
                    l.RemoveAt(sel);
                    Themes.StoreCustom(l);
                    S.CustomTheme.Value = -1;
                }, null, () => Confirm.Armed("thdel")));
            }
            return items;
        }, false)
        {
            // One strip button per custom theme. Choosing one activates it and loads its colours
            // into the editor. With none saved, a placeholder button that does nothing is shown.
            Strip = () =>
            {
                var l = new List<StripBtn>();
                var list = Themes.CustomThemeList;
                for (int i = 0; i < list.Count; i++)
                {
                    int k = i;
                    // The theme is loaded from a fresh CustomThemeList using the copied index k.
                    l.Add(new StripBtn(list[i].Name, () => { S.CustomTheme.Value = k; LoadEditor(Themes.CustomThemeList[k]); ElvomexMenu.Refresh(); }, S.CustomTheme.Value == i));
                }
                if (l.Count == 0) l.Add(new StripBtn("No themes", () => { }, false));
                return l;
            }
        };

        /// <summary>
        /// Movement trainer: speed and jump stats, ghost replay, a waypoint course with personal
        /// bests per map, and a haptic metronome.
        /// </summary>
        private static Page TrainerPage() => new Page("Trainer", () =>
        {
            var items = new List<Item> { new HeaderItem("Movement (only measures you)") };
            items.Add(new ToggleItem("Speedometer", S.Speedo));
            items.Add(new InfoItem("Speed now", () => $"{Trainer.Speed:0.0} m/s"));
            items.Add(new InfoItem("Top speed", () => $"{Trainer.TopSpeed:0.0} m/s"));
            items.Add(new InfoItem("Last / best jump", () => $"{Trainer.LastJump:0.0} m  /  {Trainer.BestJump:0.0} m (approx.)"));
            items.Add(new HeaderItem("Ghost replay"));
            items.Add(new BtnItem("Replay my last 30 seconds", Trainer.PlayGhost) { Icon = "players" });
            items.Add(new HeaderItem("Waypoint course"));
            items.Add(new InfoItem("Map", () => Trainer.MapName));
            items.Add(new InfoItem("Waypoints", () => Trainer.PointCount + " / " + Trainer.MaxPoints));
            items.Add(new BtnItem("Drop waypoint here", Trainer.AddPoint) { Icon = "pin" });
            items.Add(new BtnItem("Remove last waypoint", Trainer.UndoPoint) { Icon = "undo" });
            items.Add(new BtnItem(Confirm.Label("clrwp", "Clear waypoints"),
                () => { if (Confirm.Try("clrwp")) Trainer.ClearPoints(); }) { Icon = "close" });
            // The course text falls back to instructions while Trainer.CourseText is empty.
            items.Add(new InfoItem("Course", () => Trainer.CourseText.Length > 0 ? Trainer.CourseText : "Drop 2+ waypoints, then run through them"));
            // A personal best of 0 or below is shown as "-". Otherwise it is shown with two
            // decimals and " s".
            items.Add(new InfoItem("Personal best", () => Trainer.Pb(Trainer.MapName) > 0 ? Trainer.Pb(Trainer.MapName).ToString("0.00") + " s" : "-"));
            items.Add(new HeaderItem("Climb rhythm"));
            items.Add(new ToggleItem("Haptic metronome", S.Metronome));
            // The metronome runs from 40 to 240 beats per minute in steps of 5.
            items.Add(new StepItem("Beats per minute", S.MetronomeBpm, 40f, 240f, 5f, "0"));
            return items;
        });
    }
}
