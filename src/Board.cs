/*
 * Looks up the game's leaderboard line objects for a player by user id and drives them by
 * reflection to read or set mute and to file reports. Lines scans the scene for those objects at
 * most every two seconds and keeps the lines whose held player has the given user id; IsMuted,
 * SetMute and Report all go through it. When no line is found or every press fails, mute falls
 * back to a PlayerPrefs entry keyed by the user id. Reporting falls back to a static report method
 * looked up on the line type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorriFen;

/// <summary>
/// Drives the game's own leaderboard machinery directly, so anything the game allows
/// is allowed through the menu. This is the same line the player would press.
/// </summary>
public static class Board
{
    /// <summary>
    /// Cached scan result shared by every enumeration of Lines, refreshed only once scanAt has
    /// passed.
    /// </summary>
    private static readonly List<UnityEngine.Object> lines = new();
    /// <summary>
    /// Unscaled time after which the next enumeration rescans; it starts at 0, so the first
    /// enumeration always scans.
    /// </summary>
    private static float scanAt;

    private static Type LineT => Reflect.Type("GorillaPlayerScoreboardLine");
    /// <summary>
    /// Nested enum naming the buttons a line can press; Btn parses names against it.
    /// </summary>
    private static Type BtnT => Reflect.Type("GorillaPlayerLineButton+ButtonType");

    private static IEnumerable<UnityEngine.Object> Lines(string userId)
    {
        var t = LineT;
        if (t == null || string.IsNullOrEmpty(userId)) yield break;
        // Lines is an iterator, so this rescan runs when the result is first enumerated, not when
        // Lines is called. Enumerations within two seconds of a scan reuse the cached list, so a
        // line created in between is not seen until the next scan.
        if (Time.unscaledTime > scanAt)
        {
            scanAt = Time.unscaledTime + 2f;
            lines.Clear();
            lines.AddRange(UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Include, FindObjectsSortMode.None));
        }
        foreach (var line in lines)
        {
            if (line == null) continue;
            // The held player is read from either of two field names. If neither exists, np is
            // null and the empty default UserId never equals the non-empty userId, so the line is
            // skipped.
            object np = Reflect.Raw(line, "linePlayer") ?? Reflect.Raw(line, "playerNetPlayer");
            if (Reflect.Get<string>(np, "UserId", "") == userId) yield return line;
        }
    }

    private static object Btn(string name)
    {
        // The parse ignores case; an unknown name or a missing enum type gives null, which callers
        // treat as no button.
        try { return BtnT != null ? Enum.Parse(BtnT, name, true) : null; }
        catch { return null; }
    }

    /// <summary>The game's own answer first: the leaderboard line's mute toggle,
    /// falling back to the saved preference.</summary>
    public static bool IsMuted(string userId)
    {
        foreach (var line in Lines(userId))
        {
            object mb = Reflect.Raw(line, "muteButton");
            // The first matching line that has a mute button decides; the saved preference is read
            // only when no line has one.
            if (mb != null) return Reflect.Get<bool>(mb, "isOn", false);
        }
        // The preference is stored under the bare user id, with 1 meaning muted.
        return PlayerPrefs.GetInt(userId, 0) == 1;
    }

    public static void SetMute(string userId, bool mute)
    {
        // Nothing is pressed when the state already matches, because a press toggles the game's
        // button.
        if (IsMuted(userId) == mute) return;
        var btnType = Btn("Mute");
        foreach (var line in Lines(userId))
        {
            if (btnType == null) break;
            try
            {
                Reflect.Call(line, null, "PressButton", mute, btnType);
                // Stops at the first line whose press succeeds; a throw is logged and the next
                // line is tried.
                return;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mute: " + e.Message); }
        }
        // Reached only when no press succeeded: no enum value, no matching line, or every press
        // threw.
        PlayerPrefs.SetInt(userId, mute ? 1 : 0);
    }

    public static void ToggleMute(string userId) => SetMute(userId, !IsMuted(userId));

    /// <summary>
    /// Report through the leaderboard line's own reporting UI, the way the player
    /// would, then read the game's own confirmation back.
    /// </summary>
    public static string Report(string userId, string nick, string reason)
    {
        var btnType = Btn(reason);
        foreach (var line in Lines(userId))
        {
            if (btnType == null) break;
            try
            {
                // Only an explicit false opens the report panel first; a missing field gives a
                // non-bool and skips straight to the reason button.
                bool notStarted = Reflect.Raw(line, "reportInProgress") is bool b && !b;
                if (notStarted)
                {
                    var report = Btn("Report");
                    if (report != null) Reflect.Call(line, null, "PressButton", true, report);
                }
                Reflect.Call(line, null, "PressButton", true, btnType);

                // Reads a field named "reported" followed by the reason text, then a general
                // "reported" flag; both default to false.
                bool confirmed = Reflect.Get<bool>(line, "reported" + reason, false)
                              || Reflect.Get<bool>(line, "reported", false);
                Plugin.Log.LogInfo("[Report] " + nick + " (" + userId + ") for " + reason + " via leaderboard: " + (confirmed ? "confirmed" : "sent"));
                return confirmed ? "Confirmed" : "Sent, not confirmed";
            }
            catch (Exception e) { Plugin.Log.LogWarning("Leaderboard report: " + e.Message); }
        }

        // No live line for this player: call the game's own static report routine directly.
        try
        {
            var m = LineT?.GetMethod("ReportPlayer",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null && btnType != null)
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                int strI = 0;
                for (int i = 0; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    // The first string parameter gets the user id and every later one the
                    // nickname. A parameter of the button enum type gets the reason, and any other
                    // parameter gets its type's default (zero or null).
                    if (pt == typeof(string)) args[i] = strI++ == 0 ? userId : nick;
                    else if (pt == BtnT) args[i] = btnType;
                    else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
                m.Invoke(null, args);
                Plugin.Log.LogInfo("[Report] " + nick + " (" + userId + ") for " + reason + " via direct call: sent");
                return "Sent, not confirmed";
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Report failed: " + e.Message); }
        // Returned when the static method or the reason value is missing, or when the call threw.
        return "Failed";
    }
}
