using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TorriFen
{
    /// <summary>Platform logos. Users can drop steam.png, quest.png and oculuspc.png into
    /// BepInEx/config/ElvomexIcons; they are picked up automatically (Tick polls the files every
    /// two seconds) and shown in their own colours. Without a file the logo is a built-in letter
    /// badge, drawn in code and tinted with the platform colour. Version changes on every load so
    /// rows and nametags that show icons rebuild.</summary>
    public static class Icons
    {
        public static string Folder => Path.Combine(Paths.ConfigPath, "ElvomexIcons");

        // The three platforms a custom image can replace, with their file names.
        static readonly string[] Platforms = { "STEAM", "QUEST", "OCULUS PC" };
        static readonly string[] Files = { "steam.png", "quest.png", "oculuspc.png" };

        static readonly Sprite[] custom = new Sprite[Files.Length];
        static readonly bool[] failed = new bool[Files.Length];
        static readonly Dictionary<string, Sprite> builtIn = new Dictionary<string, Sprite>();

        public static int Version { get; private set; }
        public static int CustomCount { get; private set; }

        static string stamp;
        static float nextCheck;

        public static void Init()
        {
            try { Directory.CreateDirectory(Folder); } catch { }
            Reload();
        }

        /// <summary>Every frame, but it only looks at the files once every two seconds: their
        /// existence, size and write time. Any change reloads all three.</summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 2f;
            if (Stamp() != stamp) Reload();
        }

        static string Stamp()
        {
            string s = "";
            for (int i = 0; i < Files.Length; i++)
            {
                try
                {
                    var f = new FileInfo(Path.Combine(Folder, Files[i]));
                    s += f.Exists ? f.Length + "@" + f.LastWriteTimeUtc.Ticks + ";" : "-;";
                }
                catch { s += "?;"; }
            }
            return s;
        }

        public static void Reload()
        {
            stamp = Stamp();
            int n = 0;
            for (int i = 0; i < Files.Length; i++)
            {
                if (custom[i] != null) { UnityEngine.Object.Destroy(custom[i].texture); UnityEngine.Object.Destroy(custom[i]); }
                custom[i] = null;
                failed[i] = false;
                string path = Path.Combine(Folder, Files[i]);
                if (!File.Exists(path)) continue;
                try
                {
                    custom[i] = Gfx.FileSprite(path, "ElvomexIcon_" + Files[i]);
                    if (custom[i] != null) n++;
                    else failed[i] = true;
                }
                catch (Exception e)
                {
                    failed[i] = true;
                    Plugin.Log?.LogWarning("Icon " + Files[i] + " couldn't load: " + e.Message);
                }
            }
            CustomCount = n;
            Version++;
        }

        static int Index(string platform) => Array.IndexOf(Platforms, platform);

        public static bool IsCustom(string platform)
        {
            int i = Index(platform);
            return i >= 0 && custom[i] != null;
        }

        public static string Status(string platform)
        {
            int i = Index(platform);
            if (i < 0) return "built-in";
            if (custom[i] != null) return "custom (" + custom[i].texture.width + "x" + custom[i].texture.height + ")";
            if (failed[i]) return "couldn't load (not a PNG?)";
            return "built-in";
        }

        /// <summary>A short code for colour-blind-safe badges: S, Q, P, or ? for anything else.</summary>
        public static string Letter(string platform)
        {
            switch (platform)
            {
                case "STEAM": return "S";
                case "QUEST": return "Q";
                case "OCULUS PC": return "P";
                default: return "?";
            }
        }

        /// <summary>White for a custom picture so its own colours show, otherwise the platform
        /// colour for the white built-in badge.</summary>
        public static Color Tint(string platform) => IsCustom(platform) ? Color.white : Themes.PlatformColor(platform);

        /// <summary>A sprite for any platform string, never null.</summary>
        public static Sprite Get(string platform)
        {
            int i = Index(platform);
            if (i >= 0 && custom[i] != null) return custom[i];
            string g = platform == "..." ? "..." : Letter(platform);
            if (builtIn.TryGetValue(g, out var s) && s) return s;
            return builtIn[g] = Badge(Glyphs[g]);
        }

        // Letter shapes as distances (pixels) in a 64-pixel square, y up.
        static float Line(Vector2 p, float hw, params Vector2[] pts)
        {
            float d = float.MaxValue;
            for (int i = 0; i + 1 < pts.Length; i++) d = Mathf.Min(d, GfxExtra.Seg(p, pts[i], pts[i + 1]));
            return d - hw;
        }
        static float Dot(Vector2 p, float x, float y, float r) => (p - new Vector2(x, y)).magnitude - r;
        static Vector2 V(float x, float y) => new Vector2(x, y);

        static readonly Dictionary<string, Func<Vector2, float>> Glyphs = new Dictionary<string, Func<Vector2, float>>
        {
            ["S"] = p => Line(p, 3.5f, V(42, 43), V(37, 47), V(27, 47), V(22, 43), V(22, 37), V(27, 33), V(37, 31), V(42, 27), V(42, 21), V(37, 17), V(27, 17), V(22, 21)),
            ["Q"] = p => Mathf.Min(Mathf.Abs(Dot(p, 32, 33, 12f)) - 3.5f, Line(p, 3.5f, V(35, 25), V(43, 15))),
            ["P"] = p => Mathf.Min(Line(p, 3.5f, V(25, 16), V(25, 48)),
                                   Line(p, 3.5f, V(25, 48), V(36, 48), V(41, 45), V(42, 40), V(41, 35), V(36, 32), V(25, 32))),
            ["?"] = p => Mathf.Min(Line(p, 3.5f, V(24, 40), V(26, 45), V(32, 48), V(38, 45), V(40, 40), V(37, 35), V(32, 32), V(32, 26)),
                                   Dot(p, 32, 17, 3.5f)),
            ["..."] = p => Mathf.Min(Dot(p, 20, 32, 4f), Mathf.Min(Dot(p, 32, 32, 4f), Dot(p, 44, 32, 4f))),
        };

        /// <summary>A white disc with the glyph cut out of it, anti-aliased.</summary>
        static Sprite Badge(Func<Vector2, float> glyph)
        {
            const int Size = 64;
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float disc = Mathf.Clamp01(0.5f - Dot(p, 32, 32, 30f));
                    float cut = Mathf.Clamp01(0.5f - glyph(p));
                    px[y * Size + x] = new Color(1f, 1f, 1f, disc * (1f - cut));
                }
            return Sprite.Create(Gfx.Tex(Size, Size, px, TextureWrapMode.Clamp), new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
