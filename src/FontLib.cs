using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace TorriFen
{
    // System fonts, made on demand.
    //
    // Each installed font is turned into a TMP font asset the first time it is
    // asked for and cached by name; the game's default font asset is set as its
    // fallback. A font that can't be made is remembered as broken and answered
    // with the fallback from then on.
    public static class FontLib
    {
        static List<string> names;
        static readonly string[] Wanted =
        {
            "Segoe UI","Segoe UI Black","Segoe UI Semibold","Bahnschrift","Arial","Arial Black","Verdana","Tahoma",
            "Trebuchet MS","Calibri","Candara","Corbel","Franklin Gothic Medium","Georgia","Cambria","Palatino Linotype","Times New Roman",
            "Consolas","Courier New","Lucida Console","Cascadia Code","Impact","Comic Sans MS","Segoe Print","Segoe Script","Ink Free","Gabriola","MV Boli","Sitka Text"
        };
        static readonly Dictionary<string, TMP_FontAsset> loaded =
            new Dictionary<string, TMP_FontAsset>(System.StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> broken =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        static TMP_FontAsset fallback;
        static bool scanned;

        static void Scan()
        {
            // The flag is set before the work, so a scan that partly fails is not repeated.
            if (scanned) return;
            scanned = true;
            // The game's own default font is the answer for anything we can't make.
            try { fallback = TMP_Settings.defaultFontAsset; } catch { }

            // Font assets already loaded by the game are usable by name too.
            foreach (var a in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (a == null) continue;
                // If the default font asset is unavailable, the first loaded asset found becomes
                // the fallback.
                if (fallback == null) fallback = a;
                // When two loaded assets share a name, the first one found is kept.
                if (!loaded.ContainsKey(a.name)) loaded[a.name] = a;
            }
        }

        public static List<string> Names
        {
            get
            {
                // The list is built once. Fonts that load later are not added to it.
                if (names != null) return names;
                Scan();
                // "Preset" always comes first. Get answers it with the fallback.
                names = new List<string> { "Preset" };

                var installed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                try { foreach (var f in Font.GetOSInstalledFontNames()) installed.Add(f); }
                catch { /* rather have no picker than no launch */ }

                // The wanted system fonts that are installed come first.
                foreach (var n in Wanted) if (installed.Contains(n)) names.Add(n);

                // Then the font assets already loaded, minus fallbacks.
                foreach (var n in loaded.Keys)
                    if (!n.Contains("Fallback") && !names.Contains(n)) names.Add(n);
                return names;
            }
        }

        // A face that failed to make, as opposed to one with nothing chosen.
        public static bool IsBroken(string name) => broken.Contains(name ?? "");

        public static TMP_FontAsset Get(string name)
        {
            Scan();
            // Blank names, "Preset", "Match menu" and known broken names all get the fallback. The
            // fallback may itself be null.
            if (string.IsNullOrEmpty(name) || name == "Preset" || name == "Match menu"
                || broken.Contains(name))
                return fallback;

            // A cached entry that compares equal to null, such as a destroyed Unity object, falls
            // through and is rebuilt.
            if (loaded.TryGetValue(name, out var hit) && hit != null) return hit;

            hit = TryOs(name);
            // A failed name is remembered for the rest of the session and never tried again.
            if (hit == null) { broken.Add(name); return fallback; }
            if (fallback != null)
            {
                // Characters the system font lacks are looked up in the fallback.
                try { hit.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback }; } catch { }
            }
            loaded[name] = hit;
            return hit;
        }

        static TMP_FontAsset TryOs(string name)
        {
            // (1) A CreateFontAsset(family, style, size) overload, where this
            // TMP version has one.
            try
            {
                var m = typeof(TMP_FontAsset).GetMethod("CreateFontAsset",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(string), typeof(string), typeof(int) }, null);
                // Here 90 is the sampling point size, and the same size is used in the second
                // path.
                if (m != null && m.Invoke(null, new object[] { name, "Regular", 90 })
                        is TMP_FontAsset nf && nf != null) return nf;
            }
            catch { /* static not present: fall through */ }

            // (2) Bare OS font, wrapped in a dynamic font asset.
            try
            {
                // If the name isn't installed, the OS may substitute another face instead of
                // returning null.
                var src = Font.CreateDynamicFontFromOSFont(name, 90);
                if (src == null) return null;
                var a = TMP_FontAsset.CreateFontAsset(src);
                if (a == null) { Object.Destroy(src); return null; }
                a.name = name;

                // A font that can't draw any of the sample characters is useless.
                if (!a.TryAddCharacters("ABCabc0123", out var missing, false)
                    && missing != null && missing.Length >= 10)
                { Object.Destroy(a.atlasTexture); Object.Destroy(a); Object.Destroy(src); return null; }
                return a;
            }
            catch { return null; }
        }
    }
}
