/*
 * Handles activation. A key is stored in the BepInEx config and checked against a remote endpoint
 * together with a hashed device id; the result sets Now and Message, which the locked window reads
 * after Changed. A successful check writes a dated, hash-tagged stamp, and while the state is
 * offline or checking, Needed stays false for up to GraceDays after that stamp. Start runs at
 * launch, TryKey and PasteFromClipboard accept new keys, and Verify starts at most one check
 * coroutine at a time on the plugin instance. Bind must run before Start or TryKey, which write
 * the config entries directly.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace TorriFen;

/// <summary>
/// One key per buyer, checked against the server. The menu keeps working through a
/// 14 day grace stretch if the server can't be reached, so a dead connection or a
/// site outage doesn't lock anyone out.
/// </summary>
public static class License
{
    public const string Api = "https://utility-menu.example/api/verify";
    public const string BuyUrl = "https://utility-menu.example/#buy";
    /// <summary>
    /// Inclusive upper bound, in days, checked by InGrace.
    /// </summary>
    public const int GraceDays = 14;

    public enum State { NoKey, Checking, Valid, Invalid, Offline }
    public static State Now = State.NoKey;
    /// <summary>
    /// Status text shown in the locked window, set by the flows alongside Now.
    /// </summary>
    public static string Message = "Paste your key to activate TUM.";

    // Shaped like what the site hands out, so an obviously wrong clipboard says so.
    private static readonly Regex KeyRe = new(@"TUM(-[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{5}){4}");
    /// <summary>
    /// Captures the string value of a "msg" field in the server's JSON reply, allowing escaped
    /// characters inside it.
    /// </summary>
    private static readonly Regex MsgRe = new("\"msg\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

    /// <summary>
    /// stamp holds "yyyy-MM-dd|tag" written by Sign after a successful check, or empty.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<string> key, stamp;
    public static BepInEx.Configuration.ConfigEntry<int> TermsRev;

    public static void Bind(BepInEx.Configuration.ConfigFile c)
    {
        key = c.Bind("License", "Key", "", "Your Elvomex's Utility Menu key from utility-menu.example (TUM-XXXXX-XXXXX-XXXXX-XXXXX)");
        stamp = c.Bind("License", "Verified", "", "Set automatically. Don't edit.");
        TermsRev = c.Bind("Legal", "Revision", 0, "Which version of the Terms and Privacy Policy you accepted");
    }

    /// <summary>True when the locked screen should be shown.</summary>
    public static bool Needed
    {
        get
        {
            // NoKey and Invalid always lock; Offline and Checking lock only once the grace window
            // has run out.
            if (Now == State.Valid) return false;
            if ((Now == State.Offline || Now == State.Checking) && InGrace) return false;
            return true;
        }
    }

    public static string Key => key != null ? key.Value : "";

    public static string Masked
    {
        get
        {
            string k = Key;
            // Only a full 27-character key is masked, so TUM-ABCDE-FGHJK-LMNPQ-RSTUV shows as
            // TUM-ABCDE-*****-*****-RSTUV. A key of any other length is shown unchanged.
            return k.Length != 27 ? k : k.Substring(0, 9) + "-*****-*****-" + k.Substring(22);
        }
    }

    /// <summary>Hardware id: a hash of the device's unique identifier.</summary>
    private static string hwid;
    public static string Hwid
    {
        get
        {
            // Computed once per session and cached; only the first 16 hash bytes are kept, giving
            // 32 hex characters.
            if (hwid != null) return hwid;

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier + "|torrifen"));
                var sb = new StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                hwid = sb.ToString();
            }
            return hwid;
        }
    }

    /// <summary>MAC of date with this key and headset, so the grace window can't be faked by editing one file.</summary>
    private static string Sign(string date)
    {
        // The tag is the first 12 bytes of a hash over the key, device id and date, written as 24
        // hex characters. Changing the key or the device changes the tag, so an old stamp stops
        // matching.
        using (var sha = SHA256.Create())
        {
            var m = sha.ComputeHash(Encoding.UTF8.GetBytes(Key + "|" + Hwid + "|" + date + "|tum-grace"));
            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++) sb.Append(m[i].ToString("x2"));
            return date + "|" + sb;
        }
    }

    private static bool InGrace
    {
        get
        {
            if (stamp == null || string.IsNullOrEmpty(stamp.Value) || string.IsNullOrEmpty(Key)) return false;
            var parts = stamp.Value.Split('|');
            // The stamp must be exactly date|tag, and signing its date again must reproduce it.
            if (parts.Length != 2 || Sign(parts[0]) != stamp.Value) return false;
            if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)) return false;
            // Day difference from the stamped UTC date, with 0 to 14 inclusive counting as grace.
            // A stamp 14 days old still counts; a 15-day-old or future-dated stamp does not.
            double days = (DateTime.UtcNow.Date - d).TotalDays;
            return days >= 0 && days <= GraceDays;
        }
    }

    // --- flows ----------------------------------------------------------
    /// <summary>Startup: take a key off the clipboard if one is there, otherwise verify the saved one.</summary>
    public static void Start()
    {
        if (string.IsNullOrEmpty(Key))
        {
            string cb = "";
            try { cb = GUIUtility.systemCopyBuffer ?? ""; } catch { }
            // A clipboard is used only if it contains something key-shaped, and the match may sit
            // inside longer text.
            var m = KeyRe.Match(cb.ToUpperInvariant());
            if (m.Success)
            {
                key.Value = m.Value;   // a fresh copy of a key counts as an update, so check it against the server
                Verify();
            }
            else { Now = State.NoKey; Message = "Paste your key to activate TUM."; Changed(); }
        }
        else Verify();
    }

    public static void PasteFromClipboard()
    {
        string cb = "";
        try { cb = GUIUtility.systemCopyBuffer ?? ""; } catch { }
        TryKey(cb);
    }

    /// <summary>Key from the clipboard or typed in. Returns true if it looked like a key.</summary>
    public static bool TryKey(string text)
    {
        // Whitespace is removed and the text uppercased first, so a key split across lines or
        // typed in lowercase still matches.
        var m = KeyRe.Match(Regex.Replace(text ?? "", @"\s+", "").ToUpperInvariant());
        if (!m.Success)
        {
            Message = "That isn't a TUM key. Copy the whole key (TUM-XXXXX-XXXXX-XXXXX-XXXXX) and try again.";
            // A bad entry leaves a running check's state alone; otherwise the state becomes NoKey
            // or Invalid, depending on whether a key is already saved.
            if (Now != State.Checking) Now = string.IsNullOrEmpty(Key) ? State.NoKey : State.Invalid;
            Changed();
            return false;
        }
        if (m.Value != Key) stamp.Value = "";   // a new key earns its own grace stretch
        key.Value = m.Value;
        Verify();
        return true;
    }

    public static void Verify()
    {
        if (string.IsNullOrEmpty(Key)) { Now = State.NoKey; Changed(); return; }
        // Only one check coroutine runs at a time, and one can start only when the plugin instance
        // exists to host it.
        if (Now == State.Checking) return;
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(VerifyCo());
    }

    private static IEnumerator VerifyCo()
    {
        Now = State.Checking;
        Message = "Checking your key...";
        Changed();

        string body = "{\"key\":\"" + Key + "\",\"hwid\":\"" + Hwid + "\",\"v\":\"2.5.6\"}";
        using (var r = new UnityWebRequest(Api, "POST"))
        {
            r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            r.downloadHandler = new DownloadHandlerBuffer();
            r.SetRequestHeader("Content-Type", "application/json");
            r.timeout = 12;
            yield return r.SendWebRequest();

            string txt = r.downloadHandler?.text ?? "";
            // A reply counts only if there is no connection error, the status is 1 to 499, and the
            // body mentions ok. A 5xx, a timeout or an empty reply is treated as offline, not as a
            // rejected key.
            bool answered = r.result != UnityWebRequest.Result.ConnectionError
                            && r.responseCode > 0 && r.responseCode < 500
                            && txt.Contains("\"ok\"");
            if (!answered)
            {
                Now = State.Offline;
                // Offline keeps the previous stamp, so the grace window still runs from the last
                // good check.
                Message = InGrace
                    ? "Couldn't reach utility-menu.example. TUM stays unlocked offline for now."
                    : "Couldn't reach utility-menu.example. Check your internet, then press Check again.";
                Plugin.Log.LogWarning("License: server unreachable (" + r.error + ")");
            }
            else if (Regex.IsMatch(txt, "\"ok\"\\s*:\\s*true"))
            {
                // Read before Now changes, so the toast appears only when this check unlocks the
                // menu.
                bool wasLocked = Needed;
                Now = State.Valid;
                // Grace restarts from today's UTC date on each successful check.
                stamp.Value = Sign(DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                Message = "Activated. Enjoy the menu!";
                if (wasLocked) Toasts.Show("TUM activated", "Thanks for buying. Enjoy the menu!", "check", null, true);
            }
            else
            {
                Now = State.Invalid;
                // A rejection clears the stamp, ending any grace.
                stamp.Value = "";
                var m = MsgRe.Match(txt);
                // Shows the server's msg text with escaped quotes and backslashes restored, or a
                // generic line when there is none.
                Message = m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : "That key didn't work.";
            }
        }
        // Runs after every outcome, so the window redraws with the final state.
        Changed();
    }

    private static void Changed() => ElvomexMenu.Refresh();
}
