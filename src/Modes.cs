/*
 * Holds the display mode names and their one-line descriptions, and formats the watch's clock and
 * date from the current local time using the 24-hour and date-format settings.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace TorriFen;

/// <summary>Display modes and their descriptions.</summary>
public static class Modes
{
    /// <summary>
    /// Names and Blurbs are matched by index.
    /// </summary>
    public static readonly string[] Names = { "Classic", "Watch", "Holo Projector" };
    public static readonly string[] Blurbs =
    {
        "Hold Y and the menu pops up above your hand",
        "A watch on your wrist. Tap it to open the menu as a hologram",
        "Palm up + Y (B in left-handed mode) projects the menu from your hand",
    };
}

/// <summary>Clock and date formatting for the watch.</summary>
public static class Watch
{
    private static readonly string[] Formats =
    {
        "ddd MMM d",
        "M/d",
        "d/M",
        "yyyy-MM-dd",
    };

    public static string Time()
    {
        // HH:mm gives a 24-hour clock; h:mm tt gives a 12-hour clock with its AM/PM designator.
        return DateTime.Now.ToString(S.Clock24.Value ? "HH:mm" : "h:mm tt");
    }

    public static string Date()
    {
        // Clamps the stored choice to a valid index, so a stored 7 uses the last format and -1
        // uses the first.
        var i = Mathf.Clamp(S.DateFormat.Value, 0, Formats.Length - 1);
        return DateTime.Now.ToString(Formats[i]);
    }

    /// <summary>The menu entry shows the current sample of each format.</summary>
    public static string[] DateNames
    {
        get
        {
            var names = new string[Formats.Length];
            // Renders today's date in each format, in Formats order, so the chosen option's index
            // matches the value stored in DateFormat.
            for (int i = 0; i < names.Length; i++) names[i] = DateTime.Now.ToString(Formats[i]);
            return names;
        }
    }
}
