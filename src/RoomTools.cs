using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorriFen
{
    // ONE job: we keep track of the rooms you've been in, so you can get back - because Gorilla Tag can't. We don't chat, we don't share, we just remember. Rather than keep a long list of strangers' codes, we keep your favorites and only your 10 most recent ones (oldest drops off). It all lives on this device.
    public static class RoomTools
    {
        // The most recent room we were actually in (kept through bounces, so "Rejoin" goes to the room you JUST left).
        public static string LastRoom = "";
        static string lastSeen = "";

        // Called every frame: spots when you enter or leave a room and logs it.
        public static void Tick()
        {
            // An empty string stands for "not in a room", so leaving and entering are both
            // detected by comparing against lastSeen.
            string now = G.InRoom ? G.RoomCode : "";
            if (now == lastSeen) return;
            // Runs before AddHistory so a direct room-to-room switch still records the room just
            // left.
            if (lastSeen.Length > 0) LastRoom = lastSeen;   // you were in a room and just left it: remember that one
            if (now.Length > 0) AddHistory(now); // entered a new one: logged
            lastSeen = now;
        }

        // ---- lists are stored as ";"-separated strings in settings ----
        static List<string> Split(string s) =>
            s.Split(';').Select(x => x.Trim().ToUpper()).Where(x => x.Length > 0).ToList();

        public static List<string> Favorites => Split(S.Favorites.Value);
        public static List<string> History => Split(S.History.Value);

        // Put a new room at the top, drop duplicates, keep only the newest 10.
        static void AddHistory(string code)
        {
            var h = History;
            // Codes come back upper-cased from Split, so a lower-case code here would not match
            // its stored copy and would be listed twice.
            h.Remove(code);
            h.Insert(0, code);
            // Example: 11 entries after the insert leaves RemoveRange(10, 1), dropping only the
            // oldest.
            if (h.Count > 10) h.RemoveRange(10, h.Count - 10);
            S.History.Value = string.Join(";", h);
        }

        public static bool IsFav(string code) => Favorites.Contains(code.ToUpper());

        public static void ToggleFav(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            code = code.ToUpper();
            var f = Favorites;
            // Remove returns false when the code was not a favourite, which makes this one line a
            // toggle.
            if (!f.Remove(code)) f.Add(code);
            S.Favorites.Value = string.Join(";", f);
        }

        public static void ClearHistory() => S.History.Value = "";

        // The code "Rejoin" goes to: the room you just left (most recent to you), else the newest saved one.
        public static string RejoinTarget
        {
            get
            {
                // Skips the room you are standing in, so Rejoin never targets the current room.
                if (LastRoom.Length > 0 && LastRoom != G.RoomCode) return LastRoom;
                // History is newest first, so this picks the most recent room that is not the
                // current one.
                foreach (string h in History) if (h != G.RoomCode) return h;
                return "";
            }
        }

        public static bool Rejoin() => G.JoinCode(RejoinTarget);
    }
}
