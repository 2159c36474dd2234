/*
 * Gates risky menu actions behind a second press and sends each player report at most once per
 * reason. Confirm arms a key on the first press, while Reports builds its keys from player id plus
 * reason and passes them through Confirm before calling Board.Report.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorriFen
{
    public static class Confirm
    {
        // A risky action never fires on the first press - the button asks once.
        private static readonly Dictionary<string, float> armed = new Dictionary<string, float>();
        /// <summary>
        /// A key counts as armed for 3 seconds after it was stamped.
        /// </summary>
        public static bool Armed(string k) => armed.TryGetValue(k, out float s) && Time.unscaledTime - s < 3f;
        public static bool Try(string k)
        {
            if (Armed(k)) { armed.Remove(k); return true; }
            // A first press, or one made after the 3-second window has lapsed, re-stamps the key
            // and returns false.
            armed[k] = Time.unscaledTime; return false;
        }
        public static string Label(string k, string normal) => Armed(k) ? "Tap again to confirm" : normal;
    }

    // Reports a player for a reason; each player/reason pair is sent only once.
    public static class Reports
    {
        public static readonly string[] Reasons = { "HateSpeech", "Cheating", "Toxicity" };
        public static readonly string[] Pretty = { "Hate Speech", "Cheating", "Toxicity" };
        private static readonly Dictionary<string, string> sent = new Dictionary<string, string>();
        public static string LastStatus = "Nothing sent yet";
        public static int SentCount => sent.Count;

        public static string Label(PInfo p, int r)
        {
            string key = p.Id + Reasons[r];
            if (sent.TryGetValue(key, out string s)) return Pretty[r] + "  (" + (s == "Confirmed" ? "confirmed" : "sent") + ")";
            return Confirm.Label(key, "Report: " + Pretty[r]);
        }

        public static void Press(PInfo p, int r)
        {
            string key = p.Id + Reasons[r];
            if (sent.ContainsKey(key) || !Confirm.Try(key)) return;
            string s = Board.Report(p.Id, p.Name, Reasons[r]);
            // A Failed result is not stored, so the same report can be confirmed and sent again.
            if (s != "Failed") sent[key] = s;
            LastStatus = p.Name + " (" + Pretty[r] + "): " + s;
        }
    }
}
