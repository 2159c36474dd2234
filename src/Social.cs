namespace TorriFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx;
    using TMPro;
    using UnityEngine;
    using UnityEngine.XR;

    /// <summary>Who is with you, how you are doing, and who kept running into you, remembered per lobby.</summary>
    public static class Social
    {
        /// <summary>
        /// Per-player record kept for the whole lobby, keyed by player id, so a name change keeps
        /// the same entry.
        /// </summary>
        private class Stat
        {
            public string Name; public float Joined; public float UntaggedSince; public float Longest;
            public float LastSeen; public int Tagged; public bool WasTagged;
            public Vector3 LastPos; public float Speed; // a smoothed measure of how much they move
        }
        private static readonly Dictionary<string, Stat> stats = new Dictionary<string, Stat>();
        private static float nextTick;
        private static float pingBadSince = -1f, fpsBadSince = -1f;
        private static float lastAlertBatt = -999f, lastAlertPing = -999f, lastAlertFps = -999f;
        /// <summary>The latest session recap.</summary>
        public static string Recap = "";

        public static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            // dt runs from the previous tick's time, which is nextTick minus the half-second step,
            // so a late frame gives a larger dt rather than a fixed 0.5.
            float dt = Time.unscaledTime - (nextTick - .5f); nextTick = Time.unscaledTime + .5f;
            float now = Time.unscaledTime;
            foreach (var p in Players.All)
            {
                // A player seen for the first time starts untagged from now and with their current
                // head position, so their first speed sample is near zero.
                if (!stats.TryGetValue(p.Id, out var s)) stats[p.Id] = s = new Stat { Name = p.Name, Joined = now, UntaggedSince = now, LastPos = p.HeadPos };
                s.Name = p.Name; s.LastSeen = now;
                // Speed is head travel per second eased 40% toward the new sample; dt is floored
                // at 0.1s so a short gap can't blow it up, e.g. 2 m over 0.5 s pulls Speed 40% of
                // the way toward 4 m/s.
                s.Speed = Mathf.Lerp(s.Speed, Vector3.Distance(p.HeadPos, s.LastPos) / Mathf.Max(dt, .1f), .4f);
                s.LastPos = p.HeadPos;
                // Only the untagged-to-tagged edge counts, so a player who stays tagged over many
                // ticks adds one tag and one stretch.
                if (p.Tagged && !s.WasTagged) { s.Tagged++; s.Longest = Mathf.Max(s.Longest, now - s.UntaggedSince); Timeline.Add(p.Name + " got tagged"); }
                // The survival clock restarts only when a tagged player becomes free again.
                if (!p.Tagged && s.WasTagged) s.UntaggedSince = now;
                s.WasTagged = p.Tagged;
            }
            SmartAlerts(now);
        }

        /// <summary>Wipe who-was-tagged-when between lobbies.</summary>
        public static void ResetLobby() => stats.Clear();

        /// <summary>Who has gone the longest without being tagged, best stretch or now.</summary>
        public static List<string[]> Leaderboard
        {
            get
            {
                float now = Time.unscaledTime;
                var here = new HashSet<string>(Players.All.Select(p => p.Id));
                // Only players still in the room are ranked; people who left keep their entry
                // until ResetLobby but drop off the board.
                return stats.Where(kv => here.Contains(kv.Key)).Select(kv => kv.Value)
                    .OrderByDescending(s => Mathf.Max(s.Longest, s.WasTagged ? 0 : now - s.UntaggedSince))
                    .Select(s => new[] { s.Name, $"best {Tracker.Fmt(Mathf.Max(s.Longest, s.WasTagged ? 0 : now - s.UntaggedSince))}  |  tagged {s.Tagged}x  |  here {Tracker.Fmt(now - s.Joined)}" })
                    .ToList();
            }
        }

        /// <summary>Whether the room feels lively, from how many are talking and how much everyone is moving.</summary>
        public static string Vibe
        {
            get
            {
                if (Players.All.Count == 0) return "Empty";
                float talky = Players.All.Count(p => p.Speaking) / (float)Players.All.Count;
                // Each player's speed is capped at 8 m/s and scaled to 0..1, so one fast mover
                // can't fill the meter alone.
                float moving = Players.All.Average(p => stats.TryGetValue(p.Id, out var s) ? Mathf.Min(s.Speed, 8f) : 0f) / 8f;
                // The weights add to 1.2, so everyone talking plus everyone moving fast is clamped
                // to 1.
                float mood = Mathf.Clamp01(talky * .5f + moving * .7f);
                string word = mood > .7f ? "Chaotic" : mood > .45f ? "Lively" : mood > .2f ? "Chill" : "Sleepy";
                int b = Mathf.RoundToInt(mood * 10);
                // The bar is always ten characters with at least one filled mark, so even a
                // silent, still room shows one bar.
                return word + "  " + new string('|', Math.Max(1, b)) + new string('.', 10 - Math.Max(1, b));
            }
        }

        /// <summary>Players you have marked as a friend, if any are here.</summary>
        public static List<string> FriendsHere => Players.All.Where(p => Notes.LabelName(p.Id) == "Friend").Select(p => p.Name).ToList();

        // "Jul 5  8:14 PM" carries no year, so the newest parse no later than a day ahead names the right past one
        private static DateTime? Day(string time)
        {
            // The date part comes before the double space; a string with no text gives null.
            string[] w = time.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return null;
            // Parsing is invariant-culture, so "Jul 5" reads the same in any locale; a date more
            // than a day ahead is taken as last year's.
            return DateTime.TryParseExact(w[0] + " " + DateTime.Now.Year, "MMM d yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                ? (DateTime?)(d > DateTime.Now.AddDays(1) ? d.AddYears(-1) : d) : null;
        }

        /// <summary>How often this person shows up across your logged lobbies, and when last.</summary>
        public static string SeenBefore(string name)
        {
            var hits = History.All.Where(r => r.Names.Contains(name)).ToList();
            // Skip(1) picks the second match, so the first entry is treated as the current lobby
            // and "last" is the one before it.
            return hits.Count <= 1 ? "First time" : $"{hits.Count} lobbies, last {hits.Skip(1).First().Time}";
        }

        /// <summary>How many lobby days in a row this person has turned up, counting back from the most recent.</summary>
        public static int Streak(string name)
        {
            var days = new HashSet<DateTime>(History.All.Where(r => r.Names.Contains(name)).Select(r => Day(r.Time)).Where(d => d.HasValue).Select(d => d.Value.Date));
            int n = 0;
            // The count starts at today, so a streak is zero unless the person was seen today.
            for (DateTime d = DateTime.Now.Date; days.Contains(d); d = d.AddDays(-1)) n++;
            return n;
        }

        /// <summary>Remember that the person closest to you just tagged you.</summary>
        public static void OnSelfTagged()
        {
            var me = Players.Self; if (me == null) return;
            var by = Players.All.Where(p => p.Tagged).OrderBy(p => Vector3.Distance(p.HeadPos, me.HeadPos)).FirstOrDefault();
            // A tagger more than 4 m away is not credited, so a far-off tagged player is not
            // blamed.
            if (by == null || Vector3.Distance(by.HeadPos, me.HeadPos) > 4f) return;
            var list = TaggedBy; list.Insert(0, $"{by.Name}~{DateTime.Now:MMM d h:mm tt}~{G.RoomCode}");
            // The list keeps only the newest 40 entries, newest first.
            if (list.Count > 40) list.RemoveRange(40, list.Count - 40);
            // Pipes are removed from each entry because the saved string uses them as the
            // separator.
            S.TaggedBy.Value = string.Join("|", list.Select(x => x.Replace("|", "")));
            Timeline.Add("You were tagged by " + by.Name);
        }

        public static List<string> TaggedBy => (S.TaggedBy.Value ?? "").Split('|').Where(x => x.Length > 0).ToList();

        /// <summary>Who has tagged you, most often first.</summary>
        public static List<KeyValuePair<string, int>> TaggedByTally => TaggedBy.Select(x => x.Split('~')[0]).GroupBy(x => x).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).OrderByDescending(x => x.Value).ToList();

        /// <summary>Builds a one-line recap of the session so far.</summary>
        public static void MakeRecap() =>
            Recap = $"{Tracker.Fmt(Time.unscaledTime - Tracker.SessionStart)} played  |  {Tracker.RoomsJoined} rooms  |  tagged {Tracker.TimesTagged}x  |  best survival {Tracker.Fmt(Tracker.LongestSurvival)}  |  top speed {Trainer.TopSpeed:0.0} m/s  |  {Achievements.Count} badges";

        /// <summary>Quiet alerts for a dying battery, a ping spike, and FPS sitting low for a while.</summary>
        private static void SmartAlerts(float now)
        {
            if (!S.SmartAlerts.Value) return;
            string b = G.Battery(XRNode.Head).Replace("%", "");
            if (int.TryParse(b, out int pct) && pct <= 20 && now - lastAlertBatt > 600f) { lastAlertBatt = now; Toasts.Show("Low headset battery", pct + "% left", "alerts", "#F87171", true); }
            // Ping must stay over 200 ms the whole time; one good reading or leaving the room
            // resets the clock.
            if (G.InRoom && G.Ping > 200) { if (pingBadSince < 0) pingBadSince = now; } else pingBadSince = -1f;
            // An alert needs more than 3 s of bad ping and at least 2 minutes since the last one.
            if (pingBadSince > 0 && now - pingBadSince > 3f && now - lastAlertPing > 120f) { lastAlertPing = now; Toasts.Show("Ping spike", G.Ping + " ms", "world", "#FB923C", true); }
            if (Hud.Fps > 0 && Hud.Fps < 50) { if (fpsBadSince < 0) fpsBadSince = now; } else fpsBadSince = -1f;
            // Low FPS must last more than 5 s, with at least 3 minutes between alerts; a zero
            // reading counts as no data, not as low.
            if (fpsBadSince > 0 && now - fpsBadSince > 5f && now - lastAlertFps > 180f) { lastAlertFps = now; Toasts.Show("FPS dropping", $"{Mathf.RoundToInt(Hud.Fps)} fps - try the Performance tab", "perf", "#FACC15", true); }
        }

        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Six characters from an alphabet without I, O, 0 and 1.
        /// </summary>
        public static string NewCode() => new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[rng.Next("ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)]).ToArray());
    }
}
