/*
 * Reads the game's microphone mode and voice level by reflection and reduces them to a short
 * status word.
 */
using System;
using UnityEngine;

namespace TorriFen;

/// <summary>The game's own microphone modes, the same ones the computer Settings page offers.</summary>
public static class Mic
{
    public static readonly string[] Values = { "ALL CHAT", "PUSH TO TALK", "PUSH TO MUTE" };
    public static readonly string[] Names = { "Open mic", "Push to talk", "Push to mute" };

    private static object Computer => Reflect.Static(Reflect.Type("GorillaComputer"), "instance");
    public static string Value
    {
        get
        {
            string v = Reflect.Get<string>(Computer, "pttType", null);
            // Falls back to the saved preference, then to open mic, when the computer instance or
            // its value is missing.
            if (string.IsNullOrEmpty(v)) v = PlayerPrefs.GetString("pttType", "ALL CHAT");
            return v;
        }
    }
    /// <summary>
    /// An unrecognised mode gives -1 from IndexOf, which is clamped to 0, the open-mic entry.
    /// </summary>
    public static int Index => Math.Max(0, Array.IndexOf(Values, Value));

    /// <summary>The game's own voice level on your rig, 0 to 1.</summary>
    public static float Level
    {
        get
        {
            var vrig = G.T?.offlineVRRig;
            var loud = vrig != null ? vrig.GetComponent("GorillaSpeakerLoudness") : null;
            // Loudness is multiplied by 4, so 0.25 or more reads as full.
            return Mathf.Clamp01(Reflect.Get<float>(loud, "Loudness", 0) * 4f);
        }
    }

    private static bool Transmitting
    {
        get
        {
            var rec = Reflect.Raw(G.T, "myRecorder");
            // A missing recorder counts as transmitting.
            return rec == null || Reflect.Get<bool>(rec, "TransmitEnabled", true);
        }
    }

    public static string State
    {
        get
        {
            // Not transmitting in push-to-talk mode shows PTT; in any other mode it shows MUTED.
            if (!Transmitting) return Value == "PUSH TO TALK" ? "PTT" : "MUTED";
            return Players.Self != null && Players.Self.Speaking ? "TALKING" : "LIVE";
        }
    }
}
