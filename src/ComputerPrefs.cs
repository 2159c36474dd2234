/*
 * Keeps saved color and name presets as '|'-joined strings in settings values, and writes the
 * chosen name, color, queue, mode and turning into Unity PlayerPrefs under the game's own keys.
 * Where the game's computer object can be reached through reflection, its matching fields are also
 * set so the change shows at once. Each apply method writes PlayerPrefs before any reflection
 * step, and reflection failures are swallowed, so the saved preference stands even when a field or
 * method is not found.
 */
namespace TorriFen
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BepInEx;
    using UnityEngine;

    /// <summary>Saved names and colors, and writing queue, mode, name, color and turning where the game already has them.</summary>
    public static class ComputerPrefs
    {
        /// <summary>
        /// Each entry is "r,g,b", and entries are split on '|'. For example, "9,0,0|1,2|3,3,3"
        /// yields two colors, because "1,2" does not have three parts and is dropped.
        /// </summary>
        public static List<int[]> Colors => (S.ColorPresets.Value ?? "").Split('|').Where(x => x.Length > 0).Select(x => x.Split(',').Select(int.Parse).ToArray()).Where(a => a.Length == 3).ToList();
        /// <summary>
        /// Appends without checking for duplicates, then rewrites the whole stored string.
        /// </summary>
        public static void SaveColor(int r, int g, int b) { var c = new List<int[]>(Colors) { new[] { r, g, b } }; S.ColorPresets.Value = string.Join("|", c.Select(a => string.Join(",", a))); }
        /// <summary>
        /// An index past the end leaves the list unchanged, but the string is still rewritten.
        /// </summary>
        public static void DeleteColor(int i) { var c = Colors; if (i < c.Count) c.RemoveAt(i); S.ColorPresets.Value = string.Join("|", c.Select(a => string.Join(",", a))); }

        /// <summary>Saves your body color the way the game's own computer does, and also updates the player's color right away.</summary>
        public static void ApplyColor(int r, int g, int b)
        {
            // Channels are on a 0-9 scale and become 0-1 floats. For example, 9 gives 1.0 and 3
            // gives about 0.333.
            float rf = r / 9f, gf = g / 9f, bf = b / 9f;
            PlayerPrefs.SetFloat("redValue", rf); PlayerPrefs.SetFloat("greenValue", gf); PlayerPrefs.SetFloat("blueValue", bf); PlayerPrefs.Save();
            try { Reflect.Call(G.T, null, "UpdateColor", new object[] { rf, gf, bf }); } catch { }
            // SetField does nothing when the computer instance is null or a field's type does not
            // match the boxed float.
            var comp = Computer; SetField(comp, "redValue", rf); SetField(comp, "greenValue", gf); SetField(comp, "blueValue", bf);
            Toasts.Show("Color saved", $"{r} {g} {b} - others see it after you rejoin", "style", null, true);
        }

        public static List<string> Names => (S.NamePresets.Value ?? "").Split('|').Where(x => x.Length > 0).ToList();
        /// <summary>
        /// Empty names are ignored and exact duplicates are not added. Case is kept here, so "abc"
        /// and "ABC" can both be stored.
        /// </summary>
        public static void SaveName(string n) { if (n.Length == 0) return; var c = Names; if (!c.Contains(n)) c.Add(n); S.NamePresets.Value = string.Join("|", c); }
        public static void DeleteName(string n) { var c = Names; c.Remove(n); S.NamePresets.Value = string.Join("|", c); }

        /// <summary>Saves your name the way the game's own computer does.</summary>
        public static void ApplyName(string n)
        {
            // For example, "gorillaplayer1" becomes "GORILLAPLAYE".
            n = n.ToUpperInvariant(); if (n.Length > 12) n = n.Substring(0, 12);
            PlayerPrefs.SetString("playerName", n); PlayerPrefs.Save();
            var comp = Computer; SetField(comp, "currentName", n); SetField(comp, "savedName", n);
            Toasts.Show("Name saved", n + " - applies when you join a room", "players", null, true);
        }

        /// <summary>Queue, mode and turning, read from the game's own settings.</summary>
        public static string Queue => PlayerPrefs.GetString("currentQueue", "DEFAULT");
        public static string GameMode => PlayerPrefs.GetString("currentGameMode", "INFECTION");
        public static string Turn => PlayerPrefs.GetString("stickTurning", "SNAP");
        /// <summary>
        /// These lists are the choices offered for the three settings read above; each one includes
        /// the default that is returned when nothing is stored.
        /// </summary>
        public static readonly string[] Queues = { "DEFAULT", "MINIGAMES", "COMPETITIVE" };
        public static readonly string[] GameModes = { "INFECTION", "CASUAL", "HUNT", "BATTLE" };
        public static readonly string[] Turns = { "SNAP", "SMOOTH", "NONE" };

        public static void SetQueue(string q) { PlayerPrefs.SetString("currentQueue", q); PlayerPrefs.Save(); SetField(Computer, "currentQueue", q); }
        public static void SetMode(string m) { PlayerPrefs.SetString("currentGameMode", m); PlayerPrefs.Save(); }

        /// <summary>Switches the game's turning mode, using its own switch.</summary>
        public static void SetTurn(string mode)
        {
            // The stored turn speed is passed back unchanged, with 4 when none is saved.
            int speed = PlayerPrefs.GetInt("turnFactor", 4);
            PlayerPrefs.SetString("stickTurning", mode); PlayerPrefs.Save();
            try
            {
                var t = Reflect.Type("GorillaSnapTurn");
                Object snapTurn = t != null ? Object.FindObjectOfType(t) : null;
                if (snapTurn != null) Reflect.Call(snapTurn, t, "ChangeTurnMode", new object[] { mode, speed });
            }
            catch { }
        }

        /// <summary>
        /// Looked up again on every use, so no reference to the game's computer is held.
        /// </summary>
        private static object Computer => Reflect.Static(Reflect.Type("GorillaComputer"), "instance");

        private static void SetField(object o, string name, object v)
        {
            if (o == null) return;
            try
            {
                var f = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // IsInstanceOfType is false for a null value or a mismatched type, so SetValue is
                // never handed a value it would reject.
                if (f != null && f.FieldType.IsInstanceOfType(v)) f.SetValue(o, v);
            }
            catch { }
        }
    }
}
