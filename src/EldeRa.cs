/*
 * Keeps player-related data for the mod: a list of recent rooms with the names seen in each, a
 * per-id label and note for players, and a check of a player's mod list against configured keys.
 * History and Notes each read a pipe-separated text file from the BepInEx config folder on first
 * use, keep it in memory, and rewrite the whole file after each change, ignoring any file error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using BepInEx.Configuration;

namespace TorriFen
{
    public static class History
    {
        public class Entry { public string Code, Time; public HashSet<string> Names = new HashSet<string>(); }
        /// <summary>
        /// Newest room is at index 0, and AddPlayer always adds names to that entry.
        /// </summary>
        public static readonly List<Entry> Rooms = new List<Entry>();
        private static bool loaded; private static string File => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ElvomexHistory.txt");
        private static void Load()
        {
            if (loaded) return; loaded = true;
            try { if (!System.IO.File.Exists(File)) return;
                foreach (string l in System.IO.File.ReadAllLines(File))
                {
                    // Each line is Time|Code|names; lines with fewer than three fields are
                    // skipped.
                    string[] f = l.Split('|'); if (f.Length < 3) continue;
                    Rooms.Add(new Entry { Time = f[0], Code = f[1], Names = new HashSet<string>(f[2].Split(',').Where(x => x.Length > 0)) });
                }
            } catch { }
        }
        private static void Save() { try { System.IO.File.WriteAllLines(File, Rooms.Select(r => r.Time + "|" + r.Code + "|" + string.Join(",", r.Names))); } catch { } }
        public static void StartRoom(string code)
        {
            // Load runs first so that stored rooms end up behind the new one instead of being
            // appended after it later.
            Load(); Rooms.Insert(0, new Entry { Code = code, Time = System.DateTime.Now.ToString("MMM d  h:mm tt") });
            // Keeps only the 30 newest rooms, for example 31 entries lose the one at index 30.
            if (Rooms.Count > 30) Rooms.RemoveRange(30, Rooms.Count - 30);
            Save();
        }
        static float saveAt;
        public static void AddPlayer(string name)
        {
            Load();
            if (Rooms.Count == 0 || string.IsNullOrEmpty(name)) return;
            // Commas and pipes are removed because they separate fields in the file. A save
            // happens only when the name is new and at least 5 unscaled seconds have passed since
            // the last throttled save, so a name added inside that window waits for a later save.
            if (Rooms[0].Names.Add(name.Replace(",", "").Replace("|", "")) && Time.unscaledTime > saveAt) { saveAt = Time.unscaledTime + 5f; Save(); }
        }
        public static List<Entry> All { get { Load(); return Rooms; } }
        public static List<KeyValuePair<string, int>> PlayedWith
        {
            get
            {
                Load();
                Dictionary<string, int> c = new Dictionary<string, int>();
                // Names are unique within a room, so each count is the number of stored rooms a
                // name appeared in.
                foreach (Entry r in Rooms) foreach (string n in r.Names) c[n] = c.TryGetValue(n, out int v) ? v + 1 : 1;
                return c.OrderByDescending(x => x.Value).Take(30).ToList();
            }
        }
        public static void Clear() { Rooms.Clear(); Save(); }
    }

    public static class Notes
    {
        public static readonly string[] Labels = { "None", "Friend", "Toxic", "Good tagger", "Cheater", "Funny", "Watch out" };
        /// <summary>
        /// Colors match Labels by index; label 0 means no label and has no color.
        /// </summary>
        public static readonly string[] LabelColors = { "", "#4ADE80", "#F87171", "#60A5FA", "#EF4444", "#FACC15", "#FB923C" };
        private class Entry { public int Label; public string Note = "", Name = ""; }
        private static readonly Dictionary<string, Entry> data = new Dictionary<string, Entry>();
        private static bool loaded;
        private static string File => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ElvomexNotes.txt");
        private static void Load()
        {
            if (loaded) return; loaded = true;
            try { if (!System.IO.File.Exists(File)) return;
                foreach (string l in System.IO.File.ReadAllLines(File))
                {
                    string[] f = l.Split('|'); if (f.Length < 4) continue;
                    // Line layout is id|label|note|name; a label that fails to parse becomes 0.
                    int.TryParse(f[1], out int lab); data[f[0]] = new Entry { Label = lab, Note = f[2], Name = f[3] };
                }
            } catch { }
        }
        /// <summary>
        /// Players with label 0 and an empty note are left out, so clearing both removes them from
        /// the file.
        /// </summary>
        private static void Save() { try { System.IO.File.WriteAllLines(File, data.Where(kv => kv.Value.Label > 0 || kv.Value.Note.Length > 0).Select(kv => kv.Key + "|" + kv.Value.Label + "|" + kv.Value.Note.Replace("|", "") + "|" + kv.Value.Name.Replace("|", ""))); } catch { } }
        public static int Label(string id) { Load(); return id != null && data.TryGetValue(id, out Entry e) ? e.Label : 0; }
        public static string LabelName(string id) { int l = Label(id); return l > 0 ? Labels[l] : ""; }
        public static string Note(string id) { Load(); return id != null && data.TryGetValue(id, out Entry e) ? e.Note : ""; }
        /// <summary>
        /// The stored name is refreshed on every set, so the list shows the name last used with
        /// that id.
        /// </summary>
        public static void SetLabel(string id, string name, int label) { Load(); if (!data.TryGetValue(id, out Entry e)) data[id] = e = new Entry(); e.Label = label; e.Name = name; Save(); }
        public static void SetNote(string id, string name, string note) { Load(); if (!data.TryGetValue(id, out Entry e)) data[id] = e = new Entry(); e.Note = note; e.Name = name; Save(); }
        public static List<string[]> AllLabeled
        {
            // Each row is name, label text, note; Clamp keeps the label index inside Labels.
            get { Load(); return data.Where(kv => kv.Value.Label > 0 || kv.Value.Note.Length > 0).Select(kv => new[] { kv.Value.Name, Labels[Mathf.Clamp(kv.Value.Label, 0, Labels.Length - 1)], kv.Value.Note }).ToList(); }
        }
    }

    public static class AntiReport
    {
        public static bool Has(PInfo p)
        {
            string k = S.AntiReportKeys.Value ?? "";
            if (k.Trim().Length == 0) return false;
            // Keys are separated by semicolons and trimmed. A player matches when any mod name
            // contains any key, ignoring case, for example key "abc" matches mod "MyABCtool".
            foreach (string key in k.Split(';'))
            {
                string t = key.Trim(); if (t.Length == 0) continue;
                foreach (string m in p.Mods) if (m.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
