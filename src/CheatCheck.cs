using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;

namespace TorriFen
{
    // Spots cheat menus and flags players so you know who you're playing with.
    //
    // A lot of menus publish keys whose names give the mod away; those are
    // looked up in the table below. Live state (void_menu_open, menuPage...)
    // is read from the player's properties as well.
    public class CheatCheck : MonoBehaviour
    {
        public static CheatCheck I;
        // The fingerprint table for any new mods we learn about.
        public const string OnlineUrl = "https://tackzysutility.example/codes.txt";

        public static int OnlineCount { get; private set; }
        public static string OnlineStatus = "not checked yet";

        // ---- fingerprint table ------------------------------------------
        // Cheat, Utility or Unknown; that chooses the tag. Matched without
        // caring about upper and lower case, and ranked when someone runs
        // several mods.
        public enum K { Cheat, Utility, Unknown }

        /// <summary>
        /// Keys must be unique ignoring case. The initializer calls Add, which throws on a
        /// duplicate when the type is initialized.
        /// </summary>
        private static readonly Dictionary<string, (string name, K kind)> Builtin =
            new Dictionary<string, (string, K)>(StringComparer.OrdinalIgnoreCase)
            {
                { "genesis",              ("Genesis", K.Cheat) },
                { "HP_Left",              ("Holdable Pad", K.Utility) },
                { "GrateVersion",         ("Grate", K.Utility) },
                { "void",                 ("Void", K.Cheat) },
                { "BANANAOS",             ("Banana OS", K.Utility) },
                { "GC",                   ("Gorilla Craft", K.Utility) },
                { "CarName",              ("Gorilla Vehicles", K.Utility) },
                { "6p72ly3j85pau2g9mda6ib8px", ("Colossal (CCM V2)", K.Cheat) },
                { "FPS-Nametags for SampleDev", ("FPS Tags", K.Utility) },
                { "cronos",               ("Cronos", K.Cheat) },
                { "ORBIT",                ("Orbit", K.Cheat) },
                { "Violet On Top",        ("Violet", K.Cheat) },
                { "MP25",                 ("Monke Phone", K.Utility) },
                { "GorillaWatch",         ("Gorilla Watch", K.Utility) },
                { "InfoWatch",            ("Gorilla Info Watch", K.Utility) },
                { "BananaPhone",          ("Banana Phone", K.Utility) },
                { "Vivid",                ("Vivid", K.Utility) },
                { "RGBA",                 ("Custom Cosmetics", K.Utility) },
                { "cheese is gouda",      ("Whos Icheating", K.Utility) },
                { "shirtversion",         ("Gorilla Shirts", K.Utility) },
                { "gpronouns",            ("Gorilla Pronouns", K.Utility) },
                { "gfaces",               ("Gorilla Faces", K.Utility) },
                { "monkephone",           ("Monke Phone", K.Utility) },
                { "pmversion",            ("Player Models", K.Utility) },
                { "gtrials",              ("Gorilla Trials", K.Utility) },
                { "msp",                  ("Monke Smartphone", K.Utility) },
                { "gorillastats",         ("Gorilla Stats", K.Utility) },
                { "using gorilladrift",   ("Gorilla Drift", K.Utility) },
                { "monkehavocversion",    ("Monke Havoc", K.Utility) },
                { "tictactoe",            ("Tic Tac Toe", K.Utility) },
                { "ccolor",               ("Index", K.Utility) },
                { "imposter",             ("Gorilla Among Us", K.Utility) },
                { "spectapeversion",      ("Spec Tape", K.Utility) },
                { "cats",                 ("Cats", K.Utility) },
                { "made by sampleuser :3", ("Dogs", K.Utility) },
                { "fys cool magic mod",   ("Fys Magic Mod", K.Utility) },
                { "colour",               ("Custom Cosmetics", K.Utility) },
                { "chainedtogether",      ("Chained Together", K.Utility) },
                { "goofywalkversion",     ("Goofy Walk", K.Utility) },
                { "void_menu_open",       ("Void", K.Cheat) },
                { "violetpaiduser",       ("Violet Paid", K.Cheat) },
                { "violetfree",           ("Violet Free", K.Cheat) },
                { "obsidianmc",           ("Obsidian.Lol", K.Cheat) },
                { "dark",                 ("Shiba GT Dark", K.Cheat) },
                { "hidden menu",          ("Hidden", K.Cheat) },
                { "oblivionuser",         ("Oblivion", K.Cheat) },
                { "eyerock reborn",       ("Eye Rock", K.Cheat) },
                { "asteroidlite",         ("Asteroid Lite", K.Cheat) },
                { "elux",                 ("Elux", K.Cheat) },
                { "cokecosmetics",        ("Coke Cosmetx", K.Cheat) },
                { "github.com/other-dev/SimpleBoards", ("Simple Boards", K.Utility) },
                { "github.com/sample-dev/GorillaMediaDisplay", ("Gorilla Media Display", K.Utility) },
                { "github.com/sample-dev/TooMuchInfo", ("Too Much Info", K.Utility) },
                { "github.com/sample-dev/RoomUtils-IW", ("Room Utils IW", K.Utility) },
                { "github.com/sample-dev/MonkeClick", ("Monke Click", K.Utility) },
                { "github.com/sample-dev/MonkeClick-CI", ("Monke Click CI", K.Utility) },
                { "github.com/sample-dev/MonkeRealism", ("Monke Realism", K.Utility) },
                { "MediaPad",             ("Media Pad", K.Utility) },
                { "GorillaCinema",        ("Gorilla Cinema", K.Utility) },
                { "ChainedTogetherActive", ("Chained Together", K.Utility) },
                { "CSVersion",            ("Custom Skin", K.Utility) },
                { "github.com/sample-dev/SampleDev-RecRoomRig", ("SampleDev Rec Room Rig", K.Utility) },
                { "ShirtProperties",      ("Shirts Old", K.Utility) },
                { "GorillaShirts",        ("Shirts", K.Utility) },
                { "GS",                   ("Old Shirts", K.Utility) },
                { "6XpyykmrCthKhFeUfkYGxv7xnXpoe2", ("Colossal (CCM)", K.Cheat) },
                { "Body Tracking",        ("Body Track Old", K.Utility) },
                { "Body Estimation",      ("Han Body Est", K.Utility) },
                { "Gorilla Track",        ("Body Track", K.Utility) },
                { "CustomMaterial",       ("Custom Cosmetics", K.Utility) },
                { "I like cheese",        ("Rec Room Rig", K.Utility) },
                { "EmoteWheel",           ("Fortnite Emote Wheel", K.Utility) },
                { "untitled",             ("Untitled", K.Unknown) },
                { "BoyDoILoveInformation Public", ("BoyDoILoveInformation", K.Utility) },
                { "DTAOI",                ("DTAOI", K.Unknown) },
                { "GorillaShop",          ("GorillaShop", K.Unknown) },
                { "Fusioned",             ("Fusioned", K.Unknown) },
                { "y u lookin in here weirdo", ("Sample Menu Reborn", K.Cheat) },
                { "ØƦƁƖƬ",                ("Orbit", K.Cheat) },
                { "Atlas",                ("Atlas", K.Cheat) }
            };

        private static Dictionary<string, (string name, K kind)> codes =
            new Dictionary<string, (string, K)>(StringComparer.OrdinalIgnoreCase);

        // Parts of key names that belong to the game itself, not to a mod.
        static readonly string[] GameKeyParts = { "mothership", "didtutorial", "matchmaking", "playfab", "gtfc", "expir" };
        public static bool IsGameKey(string k)
        {
            // Base keys, keys learned from the lobby, and any key containing one of GameKeyParts
            // in any case (for example "PlayFabId") all count as the game's own.
            if (Players.IsBaseKey(k) || lobbyLearned.Contains(k)) return true;
            string l = k.ToLowerInvariant();
            foreach (var p in GameKeyParts) if (l.Contains(p)) return true;
            return false;
        }
        // Keys most of the lobby shares and that aren't a known mod are the
        // game's own, so they're learned here and skipped from then on.
        static readonly HashSet<string> lobbyLearned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static void LearnFromLobby(List<ICollection> allKeys)
        {
            // With fewer than 4 key sets nothing is learned.
            if (allKeys.Count < 4) return; // too little evidence to trust
            // The threshold is ceil(sets × 0.75). With 4 players a key needs 3 sets, and with 6
            // players it needs 5.
            var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in allKeys)
                foreach (var k in set)
                {
                    string s = k != null ? k.ToString() : null;
                    if (string.IsNullOrEmpty(s)) continue;
                    count[s] = count.TryGetValue(s, out int c) ? c + 1 : 1;
                }
            // a key most of the lobby shares, and that we don't already know about
            foreach (var kv in count)
                if (kv.Value >= Mathf.CeilToInt(allKeys.Count * 0.75f) &&
                    !codes.ContainsKey(kv.Key))
                    lobbyLearned.Add(kv.Key);
        }

        // Codes matched anywhere inside a key's name (lines starting with ~).
        static List<(string, string, K)> fragments = new List<(string, string, K)>();
        static List<(string, string, K)> frags = new List<(string, string, K)>();

        // Properties that show what a player is doing right now.
        static readonly Dictionary<string, string> LiveHints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "void_menu_open", "Void menu open right now" },
            { "projlib_enable", "Cheat projectiles turned on" },
            { "CurrentEmote",   "Playing an emote" },
            { "menuPage",       "Has a cheat menu open" },
            { "menuSelected",   "Has a cheat menu open" }
        };

        public static string FilePath => Path.Combine(Paths.ConfigPath, "ElvomexModKeys.txt");

        // The built-in table first, then the online list and the hand-edited
        // file on top of it, then anything new from the settings box.
        public static void LoadCodes()
        {
            // Later sources overwrite earlier ones, so the hand-edited file beats the online
            // cache, which beats the built-in table. The copy keeps case-insensitive lookup
            // because the comparer is passed again; copying the entries alone would not carry it
            // over.
            var d = new Dictionary<string, (string, K)>(Builtin, StringComparer.OrdinalIgnoreCase);
            frags.Clear();

            // Whatever we last downloaded from the site
            try { if (File.Exists(CachePath)) OnlineCount = Parse(File.ReadAllLines(CachePath), d); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the online code list: " + e.Message); }

            // The file you can edit by hand. Same override behaviour.
            try
            {
                // The template is written only when the file is missing. Every line in it is a
                // comment, so parsing it adds nothing.
                if (!File.Exists(FilePath))
                    File.WriteAllLines(FilePath, new[]
                    {
                        "# Elvomex known mod codes. One per line: code = Name | Cheat, Utility or Unknown",
                        "# Codes are matched ignoring upper/lower case. Lines here add to or replace the built-in and online lists.",
                        "# Example:",
                        "# mycode = My Menu | Cheat",
                        ""
                    });
                Parse(File.ReadAllLines(FilePath), d);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read ElvomexModKeys.txt: " + e.Message); }

            // And anything from the settings box
            foreach (string pair in (S.KnownModKeys.Value ?? "").Split(';'))
            {
                string[] kv = pair.Split('=');
                // Settings-box pairs only add codes nobody else defined and are always Unknown. A
                // pair with no '=' or with more than one '=' is skipped, and an empty setting
                // yields one empty pair, which is also skipped.
                if (kv.Length == 2 && kv[0].Trim().Length > 0 && !d.ContainsKey(kv[0].Trim()))
                    d[kv[0].Trim()] = (kv[1].Trim(), K.Unknown);
            }
            codes = d;
            // The live fragment list is swapped in only after every source is parsed, so
            // MatchFragment keeps using the previous full set until then. frags is only the
            // scratch list that Parse fills.
            fragments = new List<(string, string, K)>(frags);
        }

        // Reads lines of the form "code = Name | Kind" and returns how many
        // were taken.
        static int Parse(IEnumerable<string> lines, Dictionary<string, (string, K)> d)
        {
            int n = 0;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The separator must be " = " with spaces, so "a=b" is ignored.
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq <= 0) continue;
                string code = line.Substring(0, eq).Trim();
                string rest = line.Substring(eq + 3);
                // Only the text after the last '|' is the kind, so names may contain bars. "x =
                // A|B | Cheat" gives the name "A|B" and the kind Cheat.
                int bar = rest.LastIndexOf('|');
                string name = (bar >= 0 ? rest.Substring(0, bar) : rest).Trim();
                string kind = (bar >= 0 ? rest.Substring(bar + 1) : "unknown").Trim().ToLowerInvariant();
                if (code.Length == 0 || name.Length == 0) continue;
                // The kind is matched by prefix, so "cheat", "Cheater" and "CH" all give Cheat and
                // "util" gives Utility. A missing or other kind gives Unknown.
                K k = kind.StartsWith("ch") ? K.Cheat : kind.StartsWith("ut") ? K.Utility : K.Unknown;
                // A leading ~ means: match this ANYWHERE inside a key's name.
                if (code.StartsWith("~") && code.Length > 3)
                {
                    string frag = code.Substring(1);
                    // the later line wins, same as an exact code's override
                    frags.RemoveAll(f => string.Equals(f.Item1, frag, StringComparison.OrdinalIgnoreCase));
                    // It is stored lowercase because MatchFragment lowercases the key and then
                    // uses a case-sensitive Contains.
                    frags.Add((frag.ToLowerInvariant(), name, k));
                }
                else
                {
                    d[code] = (name, k);
                }
                // Exact codes and fragments both count, while blanks and # lines do not. A result
                // of 0 tells Fetch the download held nothing usable.
                n++;
            }
            return n;
        }

        public static void UpdateOnline()
        {
            // This does nothing before Awake has set I.
            if (I != null) I.StartCoroutine(I.Fetch());
        }

        // Downloads the online list; the hour in the query gets past caches.
        IEnumerator Fetch()
        {
            OnlineStatus = "checking...";
            // The query changes once an hour, so a cache can serve the same copy for at most that
            // hour.
            using (var r = UnityWebRequest.Get(OnlineUrl + "?t=" + DateTime.UtcNow.ToString("yyyyMMddHH")))
            {
                r.timeout = 12;
                yield return r.SendWebRequest();
                // Both a successful transfer and HTTP 200 are required.
                if (r.result != UnityWebRequest.Result.Success || r.responseCode != 200)
                {
                    OnlineStatus = File.Exists(CachePath) ? "offline, using last download" : "couldn't reach the site";
                    yield break;
                }
                string text = r.downloadHandler.text ?? "";
                // an empty or broken download never replaces the last good one
                var check = new Dictionary<string, (string, K)>(StringComparer.OrdinalIgnoreCase);
                // This trial parse also pushes fragments into frags. LoadCodes clears frags before
                // re-reading, so they are not counted twice.
                int n = Parse(text.Split('\n'), check);
                if (n == 0)
                {
                    OnlineStatus = "the online list was empty";
                    yield break;
                }
                // A failed write keeps the last download and says so.
                try { File.WriteAllText(CachePath, text); } catch { LoadCodes(); OnlineStatus = "couldn't save the download"; yield break; }
                // LoadCodes reads the list back from the cache file, not from text, so the write
                // above has to happen first.
                LoadCodes();
                OnlineStatus = "updated " + DateTime.Now.ToString("h:mm tt");
            }
        }

        // How many mod codes we know
        public static int CodeCount => codes.Count;

        public static string CachePath => Path.Combine(Paths.ConfigPath, "ElvomexModKeys.online.txt");

        // Looks a player's keys up: exact code first, then a fragment; what's
        // left and isn't the game's own is shown with a guess at its kind.
        public static void ReadCodes(PInfo p, ICollection keys)
        {
            var found = new List<(string name, K kind)>();
            var unknown = new List<string>();
            foreach (var k in keys)
            {
                string s = k != null ? k.ToString() : null;
                if (string.IsNullOrEmpty(s)) continue;
                if (codes.TryGetValue(s, out var e))
                {
                    // Entries are deduplicated by name, so "void" and "void_menu_open" give a
                    // single Void entry.
                    if (!found.Any(x => x.name == e.name)) found.Add(e);
                }
                else if (MatchFragment(s, out var fe))
                {
                    if (!found.Any(x => x.name == fe.Item1)) found.Add(fe);
                }
                else if (!IsGameKey(s)) unknown.Add(s);
            }
            var st = State(p.Actor);
            int total = found.Count + unknown.Count;
            // this many known mods at once means the keys are faked
            if (found.Count >= 25)
            {
                p.Faked = true;
                st.LastCodeCount = 0;
                return;
            }
            // This fires only if the previous scan saw at least 2 codes, known or unknown, and
            // this one sees none while in a room. LastCodeCount starts at -1, so a player's first
            // scan never flags.
            if (st.LastCodeCount >= 2 && total == 0 && G.InRoom)
                Flag(p.Actor, "Wiped their mod codes (checker bypass)", "possible");
            st.LastCodeCount = total;
            // Kinds are ordered by enum value, Cheat then Utility then Unknown, so cheat menus are
            // listed first. OrderBy is stable, so ties keep the order the keys came in.
            foreach (var v in found.OrderBy(x => x.kind))
            {
                p.Mods.Add(v.kind == K.Cheat ? v.name + " (cheat menu)" : v.name);
                if (v.kind == K.Cheat) p.CheatMenu = true;
            }
            // Unknown keys longer than 24 characters are cut to 24 and end in "...".
            foreach (string u in unknown) p.Mods.Add(Guess(u) + ": " + (u.Length > 24 ? u.Substring(0, 24) + "..." : u));
        }

        // A fragment anywhere inside the key, ignoring case
        static bool MatchFragment(string code, out (string, K) e)
        {
            string c = code.ToLowerInvariant();
            foreach (var f in fragments)
                if (c.Contains(f.Item1)) { e = (f.Item2, f.Item3); return true; }
            e = default; return false;
        }

        // Property names under which mods publish their mod list
        static readonly string[] ListKeys = { "mods", "modlist", "mod_list", "installedmods" };

        // Live hints, and mod lists that menus publish, usually as a comma
        // separated string. Shown as details on the player.
        public static void ReadValues(PInfo p, IDictionary props)
        {
            if (props == null || p.Faked) return;
            try
            {
                // If one value throws, the rest of this player's properties are skipped, but lines
                // already added stay.
                foreach (DictionaryEntry de in props)
                {
                    string key = de.Key?.ToString();
                    if (string.IsNullOrEmpty(key)) continue;
                    if (LiveHints.TryGetValue(key, out string msg))
                    {
                        // A bool false hides the hint, and any non-bool value counts as on.
                        if (!(de.Value is bool b) || b) p.Mods.Add("Now: " + msg);
                        continue;
                    }
                    if (Array.IndexOf(ListKeys, key.ToLowerInvariant()) < 0) continue;
                    var names = new List<string>();
                    if (de.Value is string s) names.AddRange(s.Split(new[] { ',', ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    else if (de.Value is IDictionary dd) foreach (var k in dd.Keys) names.Add(k?.ToString() ?? "");
                    else if (de.Value is IEnumerable ie) foreach (var v in ie) names.Add(v?.ToString() ?? "");
                    // Entries are trimmed, must be 1 to 39 characters, are deduplicated and capped
                    // at 12. The "..." is added whenever the raw count is larger, so 15 names show
                    // 12 and "...". Dropped empties and duplicates also trigger it.
                    var clean = names.Select(n => n.Trim()).Where(n => n.Length > 0 && n.Length < 40).Distinct().Take(12).ToList();
                    if (clean.Count > 0) p.Mods.Add("Their mod list: " + string.Join(", ", clean) + (names.Count > clean.Count ? "..." : ""));
                }
            }
            catch { }
        }

        // A rough guess at what an unknown code is, from its wording
        static readonly (string label, string[] words)[] Kinds =
        {
            ("Camera mod",   new[] { "cam", "caster", "cast", "spectat", "liv", "record", "stream", "replay", "freecam", "photo" }),
            ("Cosmetics mod",new[] { "cosmetic", "skin", "shirt", "hat", "color", "colour", "material", "outfit", "face", "model" }),
            ("Nametag mod",  new[] { "nametag", "tag", "name", "pronoun" }),
            ("Info mod",     new[] { "info", "stats", "watch", "fps", "ping", "hud", "board" }),
            ("Map mod",      new[] { "map", "level", "custom" }),
            ("Voice mod",    new[] { "voice", "mic", "sound", "music", "audio" })
        };

        static string Guess(string code)
        {
            string c = code.ToLowerInvariant();
            // The first label in Kinds order wins. "skinname" is a Cosmetics mod, not a Nametag
            // mod, because the cosmetics words are tried first.
            foreach (var k in Kinds)
                foreach (var w in k.words)
                    if (c.Contains(w)) return k.label;
            return "Other mod";
        }

        // Per player state: things we've flagged, and when
        public class FlagInfo
        {
            public string Name;
            public string Detail;
            public int Count;       // times it's been seen, 1 is enough to alert, more = confident
            public float First, Last;
            public bool Sure;       // a confirmed cheat this time, not just a possibility
        }
        class RigState
        {
            public float Seen;
            public int LastCodeCount = -1;   // to spot a wipe of the mod key
            public readonly Dictionary<string, FlagInfo> Flags = new Dictionary<string, FlagInfo>();
        }
        static readonly Dictionary<int, RigState> states = new Dictionary<int, RigState>();

        static RigState State(int actor)
        {
            // Seen is set when the state is first made, and states are cleared on leaving a room,
            // so the 10s grace restarts in each room.
            if (!states.TryGetValue(actor, out var s)) states[actor] = s = new RigState { Seen = Time.time };
            return s;
        }

        public static IEnumerable<FlagInfo> Flags(int actor)
            => states.TryGetValue(actor, out var s) ? s.Flags.Values : Enumerable.Empty<FlagInfo>();

        // Cheat confidence, shown as Possible cheat or Cheat detected
        public static string Level(FlagInfo f) => f.Sure ? "detected" : "possible";

        public static int FlaggedCount
            => Players.All.Count(p => p.Cheats.Count > 0 || p.CheatMenu);

        // Records something against a player and toasts the first and third
        // time it's seen.
        static void Flag(int actor, string name, string detail, bool sure = false)
        {
            var st = State(actor);
            if (!st.Flags.TryGetValue(name, out var f)) st.Flags[name] = f = new FlagInfo { Name = name, First = Time.time };
            // Repeats within 1.5s of the last count are ignored. The Count check lets the very
            // first flag through even when Time.time is still under 1.5.
            if (Time.time - f.Last < 1.5f && f.Count > 0) return;       // flagged moments ago
            f.Count++;
            f.Last = Time.time;
            f.Detail = detail;
            // Once a flag is sure it stays sure.
            f.Sure |= sure;

            // Only the 1st and 3rd sightings alert. Only a first sighting that is not sure is
            // titled "Possible cheat". The timeline entry is added even when toasts are turned
            // off.
            if (f.Count == 1 || f.Count == 3)
            {
                var p = Players.ByActor(actor);
                if (p != null && S.AlertCheats.Value)
                    Toasts.Show(f.Count == 1 && !sure ? "Possible cheat" : "Cheat detected", p.Name + ": " + name,
                        "report", "#F87171", true);
                Timeline.Add((p != null ? p.Name : "Player " + actor) + ": " + name);
            }
        }

        bool wasInRoom;

        void Awake() { I = this; LoadCodes(); }
        void Start() => UpdateOnline();

        void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a single subscription
            // while enabled and none while disabled.
            try { PhotonNetwork.NetworkingClient.EventReceived += OnEvent; } catch { }
        }
        void OnDisable()
        {
            try { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; } catch { }
        }

        void Update()
        {
            if (!G.Ready) return;
            // Fresh judgments in each new room, so a verdict never carries
            // over from somewhere else.
            if (wasInRoom && !G.InRoom) { states.Clear(); lobbyLearned.Clear(); }
            wasInRoom = G.InRoom;
        }

        // -----------------------------------------------------------------
        // Checks run each time a player is scanned
        public static void ScanChecks(PInfo p, string nick)
        {
            var st = State(p.Actor);

            // -------- cosmetics they wear but don't own (cosmetics unlocker)
            // Only once the player has been seen for more than 10s.
            if (S.CheckCosmetics.Value && Time.time - st.Seen > 10f) CheckCosmetics(p);
        }

        static void CheckCosmetics(PInfo p)
        {
            // The cosmeticString is what the player OWNS, the live
            // cosmeticSet is what they WEAR.
            string owned = Players.CosmeticString(p.Rig);
            // An empty or short owned string would make every worn item look unowned, so the check
            // stops there.
            if (string.IsNullOrEmpty(owned) || owned.Length < 20) return;
            object set = Reflect.Raw(p.Rig, "cosmeticSet");
            if (!(Reflect.Raw(set, "items") is IEnumerable items)) return;
            foreach (var it in items)
            {
                if (it == null || Reflect.Get<bool>(it, "isNullItem", true)) continue;
                string wear = Reflect.Get<string>(it, "itemName", null);
                if (string.IsNullOrEmpty(wear) || wear == "null") continue;
                // This is a substring test, so a worn name that appears inside the owned string
                // counts as owned.
                if (owned.Contains(wear)) continue;   // they legitimately own it
                Flag(p.Actor, "Wearing cosmetics they don't own (cosmetics unlocker)", wear, true);
                // There is at most one flag per scan, and its detail is the first unowned item
                // found.
                return;
            }
        }

        // -----------------------------------------------------------------
        // Photon event code sent by console-based menus
        public const byte ConsoleEvent = 68;

        // Flags whoever sends the console event; the command name is the
        // first piece of data
        static void OnEvent(EventData e)
        {
            try
            {
                if (e.Code != ConsoleEvent || !S.CheckConsole.Value) return;
                // The command is "?" when the data is not an object array, is empty, or its first
                // item is not a string.
                string cmd = !(e.CustomData is object[] o) || o.Length == 0 ? "?" : o[0] as string ?? "?";
                if (cmd == "confirmusing")
                {
                    var data = e.CustomData as object[];
                    // Index 2 holds the menu's name and index 1 its version; either may be
                    // missing.
                    string who = data != null && data.Length > 2 ? data[2] as string : null;
                    string ver = data != null && data.Length > 1 ? data[1] as string : null;
                    Flag(e.Sender, string.IsNullOrEmpty(who) ? "Running a Console-based menu" : "Running " + who + (string.IsNullOrEmpty(ver) ? "" : " " + ver) + " (Console menu)", "", true);
                }
                else
                Flag(e.Sender, "Console admin command: " + cmd, cmd, true);
                // Commands aimed at players get a toast as well
                if (cmd == "tp" || cmd == "tpnv" || cmd == "vel" || cmd == "kick" || cmd == "crash" || cmd == "sleep")
                {
                    var p = Players.ByActor(e.Sender);
                    Toasts.Show("Console admin", (p != null ? p.Name : "Someone") + " sent \"" + cmd +
                        "\". It doesn't affect you.", "alerts", "#FBBF24", false);
                }
            }
            catch { }
        }

    }
}
