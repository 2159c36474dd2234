using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TorriFen
{
    /// <summary>Menu wallpapers: the pictures the user drops into BepInEx/config/ElvomexWallpapers.
    /// S.Wallpaper holds the chosen file name, or "None".</summary>
    public static class Wallpapers
    {
        public static string Folder => Path.Combine(Paths.ConfigPath, "ElvomexWallpapers");

        static readonly string[] Exts = { ".png", ".jpg", ".jpeg" };

        static Sprite current;
        static string currentName;
        static DateTime currentStamp;

        /// <summary>"None" first, then the image files in the folder, sorted by name. The folder
        /// is listed afresh on every read, so a newly added picture shows up at once.</summary>
        public static List<string> Names
        {
            get
            {
                var l = new List<string>();
                try
                {
                    Directory.CreateDirectory(Folder);
                    foreach (var f in Directory.GetFiles(Folder))
                        if (Array.IndexOf(Exts, Path.GetExtension(f).ToLowerInvariant()) >= 0) l.Add(Path.GetFileName(f));
                }
                catch { }
                l.Sort(StringComparer.OrdinalIgnoreCase);
                l.Insert(0, "None");
                return l;
            }
        }

        /// <summary>The chosen picture as a sprite, or null for "None" or a file that is missing
        /// or can't be read. It is decoded only when the choice or the file's write time
        /// changes.</summary>
        public static Sprite Current
        {
            get
            {
                string name = S.Wallpaper.Value;
                if (string.IsNullOrEmpty(name) || name == "None") return null;
                string path = Path.Combine(Folder, name);
                try
                {
                    if (!File.Exists(path)) return null;
                    var stamp = File.GetLastWriteTimeUtc(path);
                    // A file that failed to decode is not retried until it changes.
                    if (name == currentName && stamp == currentStamp && ((object)current == null || current)) return current;
                    if (current) { UnityEngine.Object.Destroy(current.texture); UnityEngine.Object.Destroy(current); }
                    current = null;
                    currentName = name; currentStamp = stamp;
                    return current = Gfx.FileSprite(path, "ElvomexWallpaper");
                }
                catch { return null; }
            }
        }
    }
}
