/*
 * Stores pinned toggles as a semicolon-separated list of "tab/label" keys in a setting, and builds
 * both the Home list of pinned toggles and a page for editing those pins. Both read from one
 * toggle cache, which is filled by building each tab's root page. Also exposes an optional
 * companion mod's camera API through reflection, showing a toast when that mod is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriFen
{
    public static class QuickPanel
    {
        /// <summary>
        /// Empty segments are dropped, so a null or empty setting gives no keys; for example
        /// "A/x;;B/y" yields two keys.
        /// </summary>
        private static List<string> Keys => (S.Quick.Value ?? "").Split(';').Where(x => x.Length > 0).ToList();

        private static string Key(int tab, string label) => Tabs.All[tab].Name + "/" + label;

        private static List<KeyValuePair<string, ToggleItem>> cache;
        private static float cacheAt = -99f;
        private static List<KeyValuePair<string, ToggleItem>> AllToggles()
        {
            // The cache is reused for under 5 seconds of unscaled time, so label changes show up
            // after that window.
            if (cache != null && UnityEngine.Time.unscaledTime - cacheAt < 5f) return cache;
            cache = new List<KeyValuePair<string, ToggleItem>>();
            cacheAt = UnityEngine.Time.unscaledTime;
            // Tab 0 is skipped, along with the two tabs named below.
            for (int i = 1; i < Tabs.All.Length; i++)
            {
                if (Tabs.All[i].Name == "Cosmetics" || Tabs.All[i].Name == "Players") continue;
                List<Item> items;
                try
                {
                    items = Tabs.All[i].Root().Build();
                }
                catch { continue; }
                foreach (var it in items)
                    if (it is ToggleItem t) cache.Add(new KeyValuePair<string, ToggleItem>(Key(i, t.Label), t));
            }
            return cache;
        }

        public static List<Item> Items
        {
            get
            {
                var keys = Keys;
                var pinned = new List<Item>();
                if (keys.Count == 0) return pinned;
                // Results follow tab order, not pin order, and keys that match no toggle are
                // ignored but stay in the setting.
                foreach (var kv in AllToggles()) if (keys.Contains(kv.Key)) pinned.Add(kv.Value);
                return pinned;
            }
        }

        public static Page EditPage() => new Page("Edit quick panel", delegate ()
        {
            var keys = Keys;
            var all = AllToggles();
            var list = new List<Item>();
            list.Add(new InfoItem("", "Star a toggle to pin it to Home"));
            string last = "";
            foreach (var kv in all)
            {
                string tab = kv.Key.Split('/')[0];
                // A header is added whenever the tab name changes, which relies on the cache being
                // grouped by tab.
                if (tab != last) { list.Add(new HeaderItem(tab)); last = tab; }
                string k = kv.Key;
                list.Add(new BtnItem(kv.Value.Label, () =>
                {
                    var cur = Keys;
                    // Remove returns false when the key is absent, so each click flips the pin,
                    // and Keys is re-read so the change is based on the current setting.
                    if (!cur.Remove(k)) cur.Add(k);
                    S.Quick.Value = string.Join(";", cur);
                }, () => Keys.Contains(k) ? "pinned" : "", () => Keys.Contains(k)) { Icon = "star" });
            }
            return list;
        });
    }

    // optional Elvomex Cam companion mod integration (soft dependency)
    public static class CamBridge
    {
        private static System.Type T => Reflect.Type("ElvomexCam.CamApi");
        public static bool Installed => T != null;
        /// <summary>
        /// A result that is not a bool counts as closed.
        /// </summary>
        public static bool IsOpen => Installed && Reflect.Static(T, "IsOpen") is bool b && b;
        public static void Toggle()
        {
            if (!Installed) { Toasts.Show("Elvomex Cam not installed", "Put ElvomexCam.dll in BepInEx/plugins", "camera", null, true); return; }
            // An exception from the call is logged as a warning and not rethrown.
            try { Reflect.Call(null, T, "Toggle"); } catch (System.Exception ex) { Plugin.Log.LogWarning(ex); }
        }
    }
}
