/*
 * Keeps session counters and timers as static state driven by repeated Tick calls: the countdown
 * check runs on every call, while theme switching, daily play time, break reminders and room
 * tracking run at most every half second. On each throttled pass the room code is compared with
 * the last one seen, then the player list is diffed against the remembered actors, then fullness
 * and the local player's tag state are compared with their previous values, so each alert fires
 * once per transition. The stopwatch and countdown store only start or end times and work out
 * their readouts when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorriFen;

/// <summary>
/// Room/session state machine: polls every 0.5s for room changes, player
/// join/leave diffs, fullness, tag events and the daily timer, and
/// fires toasts + timeline entries + history sessions off those transitions.
/// Also owns the stopwatch, countdown and break reminder, which reuse the same
/// tick loop but don't depend on being in a room.
/// </summary>
public static class Tracker
{
    /// <summary>
    /// Negative until the first Tick, which then sets the session start, the untagged clock and the
    /// first break reminder together.
    /// </summary>
    public static float SessionStart = -1;
    /// <summary>
    /// Actor number to last known name; refilled from the player list on joining a room so players
    /// already present raise no join alert, and used to name players after they leave.
    /// </summary>
    static readonly Dictionary<int, string> lastActors = new();
    static string lastRoom = "";
    /// <summary>
    /// Time the room was lost, or -1; auto-rejoin waits until more than 3 seconds have passed since
    /// it.
    /// </summary>
    static float leftAt = -1;
    public static float RoomJoinedAt, UntaggedSince, LongestSurvival;
    public static int RoomsJoined, TimesTagged;
    public static bool ManualLeave;
    static bool wasInRoom, wasTagged, wasFull, goalShown;
    static float nextTick, nextSave;
    static float breakNext;

    // stopwatch
    public static bool SwRunning;
    static float swStart;
    /// <summary>
    /// Time banked from earlier runs; the running segment is added only when read or paused.
    /// </summary>
    static float swAccum;
    public static float Stopwatch => swAccum + (SwRunning ? Time.unscaledTime - swStart : 0);
    public static void SwToggle()
    {
        if (SwRunning) { swAccum += Time.unscaledTime - swStart; SwRunning = false; }
        else { swStart = Time.unscaledTime; SwRunning = true; }
    }
    public static void SwReset() { SwRunning = false; swAccum = 0; }

    // countdown
    public static float TimerMinutes = 5, TimerEnd = -1;
    /// <summary>
    /// A TimerEnd of -1 means no countdown; Tick puts it back to -1 once the end is reached.
    /// </summary>
    public static void TimerStart() => TimerEnd = Time.unscaledTime + TimerMinutes * 60;
    public static void TimerStop() => TimerEnd = -1;
    public static string TimerLeft => TimerEnd < 0 ? "-" : Fmt(Mathf.Max(0, TimerEnd - Time.unscaledTime));

    public static string Fmt(float s)
    {
        var t = TimeSpan.FromSeconds(s);
        // For example 3725 seconds gives 1:02:05, while 95 seconds gives 1:35 with no hour field.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
    public static float TodaySeconds
    {
        get
        {
            string d = DateTime.Now.ToString("yyyy-MM-dd");
            // Reading the total rolls the day over: a new local date resets the stored seconds to
            // zero and lets the goal toast show again.
            if (S.PlayDate.Value != d) { S.PlayDate.Value = d; S.PlaySeconds.Value = 0; goalShown = false; }
            return S.PlaySeconds.Value;
        }
    }

    public static void Tick()
    {
        float now = Time.unscaledTime;
        if (SessionStart < 0) { SessionStart = now; UntaggedSince = now; breakNext = now + Math.Max(1, S.BreakMinutes.Value) * 60; }
        // Checked before the half-second throttle so the countdown ends on the first call past its
        // end time.
        if (TimerEnd > 0 && now >= TimerEnd)
        {
            TimerEnd = -1;
            Toasts.Show("Timer done", $"{TimerMinutes:0} minute timer finished", "alerts", "#FACC15");
            G.Buzz(true, .5f, .3f); G.Buzz(false, .5f, .3f);
        }
        if (now < nextTick) return;
        nextTick = now + 0.5f;
        // auto-switch theme: per map or hourly
        string key = S.AutoTheme.Value == 1 ? Trainer.MapName
                   : S.AutoTheme.Value == 2 ? "hour" + DateTime.Now.Hour : "";
        if (key != Themes.AutoKey) { Themes.AutoKey = key; ElvomexMenu.Refresh(); }
        float today = TodaySeconds;
        // Play time is banked in steps of ten: every 10 seconds the stored total gains 10, so
        // TodaySeconds moves in 10-second jumps.
        if (now > nextSave) { nextSave = now + 10; S.PlaySeconds.Value = today + 10; }
        if (S.GoalMinutes.Value > 0 && !goalShown && today >= S.GoalMinutes.Value * 60)
        {
            goalShown = true;
            Toasts.Show("Daily goal reached", $"{S.GoalMinutes.Value} minutes today", "star", "#4ADE80");
        }
        if (S.BreakMinutes.Value > 0 && now >= breakNext)
        {
            // Scheduled from now, so reminders repeat every BreakMinutes for as long as the
            // setting stays above zero.
            breakNext = now + S.BreakMinutes.Value * 60;
            Toasts.Show("Time for a break?", "You've played " + Fmt(now - SessionStart) + " this session", "alerts", "#60A5FA");
        }

        bool inRoom = G.InRoom;
        string room = inRoom ? G.RoomCode : "";
        // Leaving sets lastRoom to an empty code, so rejoining the same room also counts as a new
        // join.
        if (inRoom && room != lastRoom)
        {
            RoomsJoined++; RoomJoinedAt = now;
            lastActors.Clear();
            foreach (var p in Players.All) lastActors[p.Actor] = p.Name;
            History.StartRoom(room);
            Social.ResetLobby();
            Timeline.Add("Joined " + room);
            ManualLeave = false;
        }
        if (!inRoom && wasInRoom) { leftAt = now; Timeline.Add("Left " + lastRoom); Social.MakeRecap(); Toasts.Show("Session recap", Social.Recap, "stats", null, false); }
        if (inRoom) leftAt = -1;
        // ManualLeave blocks the rejoin; it is cleared when the next room is joined.
        if (leftAt > 0 && now - leftAt > 3 && S.AutoRejoin.Value && !ManualLeave && RoomTools.RejoinTarget.Length > 0)
        { leftAt = -1; Toasts.Show("Auto-rejoin", "Rejoining " + RoomTools.RejoinTarget, "room"); RoomTools.Rejoin(); }
        wasInRoom = inRoom;
        lastRoom = room;

        if (!inRoom) return;

        var present = new HashSet<int>();
        foreach (var p in Players.All)
        {
            present.Add(p.Actor); History.AddPlayer(p.Name);
            if (!lastActors.ContainsKey(p.Actor))
            {
                lastActors[p.Actor] = p.Name;
                string lbl = Notes.LabelName(p.Id);
                Timeline.Add(p.Name + " joined (" + p.Platform + ")");
                if (lbl == "Friend" && S.FriendAlerts.Value)
                    Toasts.Show("Your friend is here!", p.Name + " joined", "star", "#4ADE80");
                else
                {
                    if (S.AlertJoin.Value) Toasts.Show(p.Name + " joined", p.Platform + (lbl.Length > 0 ? "  |  " + lbl : ""), "players", "#4ADE80");
                    if (S.AlertModded.Value && p.Mods.Count > 0) Toasts.Show("Modded player", p.Name + ": " + string.Join(", ", p.Mods.Take(3)), "report", "#F472B6");
                    if (S.AlertAntiReport.Value && AntiReport.Has(p)) Toasts.Show("Possible anti-report", p.Name + " - report them from the menu", "report", "#F87171");
                }
            }
            else lastActors[p.Actor] = p.Name;
        }
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (int a in lastActors.Keys.ToList())
            if (!present.Contains(a))
            {
                if (S.AlertLeave.Value) Toasts.Show(lastActors[a] + " left", "", "room", "#94A3B8", false);
                Timeline.Add(lastActors[a] + " left");
                lastActors.Remove(a);
            }

        // A MaxPlayers of 0 is treated as no limit; with 10 players and a limit of 10 the room
        // counts as full.
        bool full = G.MaxPlayers > 0 && !(G.PlayerCount < G.MaxPlayers);
        if (full && !wasFull && S.AlertFull.Value) Toasts.Show("Room is full", $"{G.PlayerCount}/{G.MaxPlayers}", "room");
        wasFull = full;

        bool tagged = Players.Self != null && Players.Self.Tagged;
        if (tagged && !wasTagged)
        {
            TimesTagged++; Social.OnSelfTagged();
            // Survival runs from UntaggedSince, set at session start and again each time the tag
            // ends.
            LongestSurvival = Mathf.Max(LongestSurvival, now - UntaggedSince);
            if (S.AlertTagged.Value) Toasts.Show("You got tagged!", "Survived " + Fmt(now - UntaggedSince), "tag", "#FB923C");
        }
        if (!tagged && wasTagged) UntaggedSince = now;
        wasTagged = tagged;
    }
}
