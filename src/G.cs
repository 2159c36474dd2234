/*
 * Wraps the game's player, input poller, room state and a few game singletons in static shortcuts
 * for the rest of the menu. Input and room readers return neutral values (false, 0, "-" or empty)
 * when their source is absent. Mode and queue labels come from substring searches on the room's
 * gameMode custom property. Game actions such as disconnecting, joining a room and setting time of
 * day or weather go through Reflect and log failures instead of throwing. Account creation dates
 * are fetched asynchronously from PlayFab into a per-id cache that the callbacks fill in later.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.XR;

namespace TorriFen;

/// <summary>Cached game references and helpers.</summary>
public static class G
{
    public static GorillaTagger T => GorillaTagger.Instance;
    /// <summary>
    /// Hand and Head dereference T without a check, so they need Ready to be true.
    /// </summary>
    public static bool Ready => T != null && T.offlineVRRig != null;

    public static Transform Hand(bool left) => left ? T.leftHandTransform : T.rightHandTransform;
    /// <summary>
    /// Falls back to the main camera when the head collider is missing; Cam may itself be null.
    /// </summary>
    public static Transform Head => T.headCollider != null ? T.headCollider.transform : Cam?.transform;
    public static Camera Cam => Camera.main;

    private static ControllerInputPoller P => ControllerInputPoller.instance;
    public static bool Secondary(bool left) => P != null && (left ? P.leftControllerSecondaryButton : P.rightControllerSecondaryButton);
    public static bool Primary(bool left) => P != null && (left ? P.leftControllerPrimaryButton : P.rightControllerPrimaryButton);
    public static bool Grip(bool left) => P != null && (left ? P.leftGrab : P.rightGrab);
    /// <summary>
    /// With no input poller, every button reads false and the trigger reads 0.
    /// </summary>
    public static float Trigger(bool left) => P == null ? 0 : (left ? P.leftControllerIndexFloat : P.rightControllerIndexFloat);

    public static void Buzz(bool left, float amp = 0.12f, float dur = 0.035f)
    {
        if (!S.Haptics.Value) return;
        // Strength scales the amplitude, clamped to 0..1, and lengthens the duration only above 1.
        // With the defaults and strength 2, the amplitude is 0.24 and the duration 0.07s; with
        // strength 0.5, the amplitude is 0.06 and the duration stays 0.035s.
        try { T.StartVibration(left, Mathf.Clamp01(amp * S.HapticStrength.Value), dur * Mathf.Max(1f, S.HapticStrength.Value)); }
        catch { }
    }

    /// <summary>Play the built-in UI tap sound.</summary>
    public static void Click(bool left)
    {
        if (!S.Sounds.Value) return;
        // Calls the local rig's hand-tap routine with the configured sound, the hand flag and
        // 0.06; any failure is swallowed.
        try { Reflect.Call(T.offlineVRRig, null, "PlayHandTapLocal", S.ClickSound.Value, left, 0.06f); } catch { }
    }

    // --- room / lobby ---------------------------------------------------
    public static bool InRoom => PhotonNetwork.InRoom;
    public static string RoomCode => PhotonNetwork.CurrentRoom?.Name ?? "";
    public static int PlayerCount => PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
    public static int MaxPlayers => PhotonNetwork.CurrentRoom != null ? Convert.ToInt32(PhotonNetwork.CurrentRoom.MaxPlayers) : 0;
    public static string Region => string.IsNullOrEmpty(PhotonNetwork.CloudRegion) ? "-" : PhotonNetwork.CloudRegion.Replace("/*", "").ToUpper();
    public static int Ping => PhotonNetwork.IsConnected ? PhotonNetwork.GetPing() : 0;
    public static string Master => PhotonNetwork.MasterClient?.NickName ?? "-";

    /// <summary>
    /// Empty when not in a room, when the property is missing, or when its value is not a string.
    /// </summary>
    public static string GameMode =>
        PhotonNetwork.CurrentRoom?.CustomProperties is Hashtable h && h.ContainsKey("gameMode")
            ? h["gameMode"] as string ?? "" : "";

    public static string LobbyType
    {
        get
        {
            if (!InRoom) return "-";
            // Modded is checked before visibility, so a modded room reads Modded whether it is
            // visible or not.
            if (GameMode.ToUpper().Contains("MODDED")) return "Modded";
            return PhotonNetwork.CurrentRoom.IsVisible ? "Public" : "Private";
        }
    }

    public static string Queue
    {
        get
        {
            string q = GameMode.ToUpper();
            // The first keyword found wins, in the order written; a non-empty mode with none of
            // them reads Default.
            if (q.Length == 0) return "-";
            if (q.Contains("COMPETITIVE")) return "Competitive";
            if (q.Contains("MINIGAMES")) return "Minigames";
            if (q.Contains("CASUAL")) return "Casual";
            return "Default";
        }
    }

    // The room's gameMode property names the mode it is playing.
    private static readonly string[,] Modes =
    {
        { "INFECTION", "Infection" }, { "PROPHUNT", "Prop Hunt" }, { "HUNT", "Hunt" }, { "BATTLE", "Paintbrawl" }, { "PAINTBRAWL", "Paintbrawl" },
        { "AMBUSH", "Ambush" }, { "GHOST", "Ghost" }, { "FREEZE", "Freeze Tag" }, { "GUARDIAN", "Guardian" },
        { "CASUAL", "Casual" },
    };
    public static string Mode
    {
        get
        {
            string m = GameMode.ToUpper();
            // Rows are checked top to bottom and the first keyword contained wins. PROPHUNT must
            // stay above HUNT, because "PROPHUNT" contains "HUNT" and would otherwise read as
            // Hunt. A mode naming both INFECTION and CASUAL reads Infection.
            for (int i = 0; i < Modes.GetLength(0); i++) if (m.Contains(Modes[i, 0])) return Modes[i, 1];
            // An empty gameMode, including when not in a room, shows "-"; anything unmatched shows
            // Other.
            return m.Length == 0 ? "-" : "Other";
        }
    }

    public static void Copy(string s) { try { GUIUtility.systemCopyBuffer = s; } catch { } }

    /// <summary>Same as the menu's own Disconnect button: back to single player,
    /// or a plain Photon disconnect if that isn't available.</summary>
    public static void Disconnect()
    {
        // A leave from here must not auto-rejoin.
        Tracker.ManualLeave = true;
        try
        {
            var ns = Reflect.Type("NetworkSystem");
            var inst = Reflect.Static(ns, "Instance");
            // The Photon disconnect below runs only when the network system instance is absent or
            // the lookup or call threw.
            if (inst != null) { Reflect.Call(inst, ns, "ReturnToSinglePlayer"); return; }
        }
        catch (Exception e) { Plugin.Log.LogWarning(e); }
        PhotonNetwork.Disconnect();
    }

    /// <summary>Go to a specific room, the way the game's computer does it.</summary>
    public static bool JoinCode(string code)
    {
        // An empty code is refused before any lookup. The method also returns false when the
        // controller instance is missing or the call throws; true only means the join was
        // requested.
        if (string.IsNullOrEmpty(code)) return false;
        try
        {
            var pn = Reflect.Type("PhotonNetworkController");
            var inst = Reflect.Static(pn, "Instance");
            if (inst == null) return false;
            // The code is uppercased before it is handed over.
            Reflect.Call(inst, pn, "AttemptToJoinSpecificRoom", code.ToUpper());
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning(e); return false; }
    }

    // --- time of day and weather ------------------------------------------
    private static object DayNight => Reflect.Static(Reflect.Type("BetterDayNightManager"), "instance");

    public static void SetTime(int index)
    {
        // index is passed through unchecked; nothing happens when the day-night manager is absent.
        try { var dn = DayNight; if (dn != null) Reflect.Call(dn, null, "SetTimeOfDay", index); }
        catch (Exception e) { Plugin.Log.LogWarning(e); }
    }

    /// <summary>
    /// Copy of the weather cycle taken the first time SetWeather finds one, whatever the cycle
    /// holds at that moment. It is never refreshed afterwards.
    /// </summary>
    private static Array weatherBackup;
    /// <summary>0 = game's own, 1 = clear forced, 2 = rain forced.</summary>
    public static void SetWeather(int mode)
    {
        try
        {
            var cycle = Reflect.Raw(DayNight, "weatherCycle") as Array;
            if (cycle == null) return;
            // Keep a copy of the game's schedule so "game decides" really is that.
            if (weatherBackup == null) weatherBackup = (Array)cycle.Clone();
            // Mode 0 restores the saved copy in place, copying only as many entries as both arrays
            // hold.
            if (mode == 0) { Array.Copy(weatherBackup, cycle, Math.Min(cycle.Length, weatherBackup.Length)); return; }

            var enumType = cycle.GetType().GetElementType();
            object pick = null;
            // Names are compared lowercased. The loop never stops early, so for mode 2 the last
            // name containing "rain" is the one used.
            foreach (var name in Enum.GetNames(enumType))
            {
                string n = name.ToLower();
                if (mode == 1 && n == "none") pick = Enum.Parse(enumType, name);
                else if (mode == 2 && n.Contains("rain")) pick = Enum.Parse(enumType, name);
            }
            // Other mode values, or an enum with no matching name, leave the cycle untouched.
            if (pick == null) return;
            // Every slot of the schedule gets the same value, so the chosen weather holds at every
            // point in the cycle.
            for (int i = 0; i < cycle.Length; i++) cycle.SetValue(pick, i);
        }
        catch (Exception e) { Plugin.Log.LogWarning(e); }
    }

    /// <summary>Battery of one device as a percentage.</summary>
    public static string Battery(XRNode node)
    {
        try
        {
            var d = InputDevices.GetDeviceAtXRNode(node);
            // A reading of exactly 0 counts as unavailable; 0.87 shows as "87%".
            if (d.isValid && d.TryGetFeatureValue(CommonUsages.batteryLevel, out float v) && v > 0)
                return Mathf.RoundToInt(v * 100f) + "%";
        }
        catch { }
        return "-";
    }

    public static string BatteryLine => "HMD " + Battery(XRNode.Head) + "  L " + Battery(XRNode.LeftHand) + "  R " + Battery(XRNode.RightHand);

    /// <summary>
    /// Display text per PlayFab id: a placeholder while loading, then the date or a failure text.
    /// Entries are never removed, so a failure is not retried.
    /// </summary>
    private static readonly Dictionary<string, string> created = new();

    private static string Format(DateTime d)
    {
        // Age uses 365.25-day years and 30.44-day months. For example, 800 days gives 2 years with
        // 69.5 days left, which is 2 months, shown as "(2y 2m)". Under a year, the years part is
        // left out.
        var age = DateTime.UtcNow - d;
        int years = (int)(age.TotalDays / 365.25);
        int months = (int)((age.TotalDays % 365.25) / 30.44);
        return $"{d:MMM d, yyyy}  ({(years > 0 ? years + "y " : "") + months}m)";
    }

    /// <summary>The account's PlayFab creation date, cached per id.</summary>
    public static string AccountCreated(string playFabId)
    {
        if (string.IsNullOrEmpty(playFabId)) return "-";
        if (created.TryGetValue(playFabId, out var s)) return s;
        // The placeholder is stored before the request, so repeated calls during the request
        // return it instead of sending another request.
        created[playFabId] = "Loading...";

        try
        {
            // GetAccountInfo first; GetPlayerProfile if that is refused.
            PlayFab.PlayFabClientAPI.GetAccountInfo(
                new PlayFab.ClientModels.GetAccountInfoRequest { PlayFabId = playFabId },
                r => created[playFabId] = Format(r.AccountInfo.Created),
                e1 => TryProfile(playFabId, e1.Error.ToString()),
                null, null);
        }
        catch (Exception e) { TryProfile(playFabId, e.GetType().Name); }
        // Usually returns the placeholder; the callbacks overwrite the entry later, and callers
        // see the result on a later call.
        return created[playFabId];
    }

    private static void TryProfile(string id, string firstError)
    {
        try
        {
            // ShowCreated asks for the creation date in the profile; a profile with no date is
            // shown as hidden.
            PlayFab.PlayFabClientAPI.GetPlayerProfile(new PlayFab.ClientModels.GetPlayerProfileRequest
            {
                PlayFabId = id,
                ProfileConstraints = new PlayFab.ClientModels.PlayerProfileViewConstraints { ShowCreated = true }
            },
                r => created[id] = r.PlayerProfile?.Created is DateTime d ? Format(d) : "Hidden by game",
                e2 =>
                {
                    // The failure text is cached, and both errors are logged together.
                    created[id] = "Blocked by game (" + e2.Error + ")";
                    Plugin.Log.LogInfo($"Account age lookup failed: {firstError} / {e2.Error} {e2.ErrorMessage}");
                },
                null, null);
        }
        catch (Exception e) { created[id] = "Unavailable (" + e.GetType().Name + ")"; }
    }
}
