/*
 * Three static helpers drive parts of the menu. Search rebuilds its page on each build: key rows
 * edit a shared Query, and once it holds two trimmed characters, every tab's root page is rebuilt
 * and matching items are copied under per-tab headers. Undo hooks the settings file once and
 * pushes each entry's previous value so Pop can write it back. Tour draws an overlay card for a
 * static step counter that Skip and Next advance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorriFen
{
    public static class Search
    {
        public static string Query = "";
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Row r takes nine consecutive characters starting at r*9; row 1, for example, gives J
        /// through R.
        /// </summary>
        private static string[] Row(int r)
        {
            string[] k = new string[9];
            for (int i = 0; i < 9; i++) k[i] = Chars[r * 9 + i].ToString();
            return k;
        }

        public static Page Page() => new Page("Search", () =>
        {
            List<Item> it = new List<Item>();
            it.Add(new InfoItem("Search", () => Query.Length > 0 ? Query : "type below..."));
            // Letters are appended only while Query is under 20 characters, the same cap SPACE
            // respects.
            for (int r = 0; r < 3; r++) it.Add(new KeysItem(Row(r), k => { if (Query.Length < 20) Query += k; }));
            it.Add(new KeysItem(new[] { "SPACE", "DEL", "CLEAR" }, k =>
            {
                if (k == "SPACE" && Query.Length < 20) Query += " ";
                else if (k == "DEL" && Query.Length > 0) Query = Query.Substring(0, Query.Length - 1);
                else if (k == "CLEAR") Query = "";
            }));

            // Whitespace-only or single-character queries stop here, after the keyboard rows, so
            // no tabs are scanned.
            if (Query.Trim().Length < 2) { it.Add(new InfoItem("", "Type at least 2 letters")); return it; }

            string q = Query.Trim().ToLowerInvariant();
            int hits = 0;
            // Hits are capped at 40 across all tabs: the outer loop stops at the cap, and the
            // inner break ends the current tab.
            for (int ti = 0; ti < Tabs.All.Length && hits < 40; ti++)
            {
                List<Item> built;
                try { built = Tabs.All[ti].Root().Build(); } catch { continue; }
                bool head = false;
                foreach (Item x in built)
                {
                    if (x is HeaderItem || x is KeysItem || string.IsNullOrEmpty(x.Label)) continue;
                    // An item matches if the lowercase query appears in its raw label or in its
                    // translated label, so searching also works in the displayed language.
                    if (!x.Label.ToLowerInvariant().Contains(q) && !Lang.T(x.Label).ToLowerInvariant().Contains(q)) continue;
                    // The tab header is added just before the tab's first match, so tabs with no
                    // hits add nothing.
                    if (!head) { it.Add(new HeaderItem(Tabs.All[ti].Name)); head = true; }
                    it.Add(x);
                    if (++hits >= 40) break;
                }
            }
            if (hits == 0) it.Add(new InfoItem("", "Nothing found"));
            return it;
        });
    }

    public static class Undo
    {
        // Every setting carries its previous value, so one press steps back one
        // change. Some settings change on their own during play, or record the
        // licence, the accepted terms and notices and earned stats; those are NOT
        // worth restoring.
        private static readonly HashSet<string> ignore = new HashSet<string>
        { "PlaytimeSeconds", "PlaytimeDate", "History", "IgnoredKeys", "MicModeBeforeMute", "TourDone", "PalmAxis",
          "Key", "Verified", "Accepted", "Revision", "AcceptedOn", "MovementNoticeAccepted", "Achievements", "DailyDone", "Records", "TaggedBy" };
        /// <summary>
        /// SettingChanged reports only the new value, so snap keeps the last value seen for each
        /// entry to supply the previous one.
        /// </summary>
        private static readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, object> snap = new Dictionary<BepInEx.Configuration.ConfigEntryBase, object>();
        private static readonly List<KeyValuePair<BepInEx.Configuration.ConfigEntryBase, object>> history = new List<KeyValuePair<BepInEx.Configuration.ConfigEntryBase, object>>();
        private static bool applying, init;

        public static int Count => history.Count;

        public static void Init()
        {
            if (init || S.File == null) return;
            init = true;
            foreach (var kv in S.File) snap[kv.Value] = kv.Value.BoxedValue;
            S.File.SettingChanged += (o, e) =>
            {
                var entry = e.ChangedSetting;
                if (entry == null) return;
                // An entry missing at Init has no snapshot, so its first change is stored in snap
                // but never pushed to history.
                var before = snap.TryGetValue(entry, out var b) ? b : null;
                snap[entry] = entry.BoxedValue;
                // The snapshot is refreshed before this check, so it stays current even for
                // changes that are not recorded, such as Pop's own restores.
                if (applying || before == null || ignore.Contains(entry.Definition.Key) || Equals(before, entry.BoxedValue)) return;
                // A slider settles through many tiny steps - keep one entry per setting.
                if (history.Count > 0 && history[history.Count - 1].Key == entry && entry.SettingType == typeof(float)) return;
                // The value before the change is pushed; for a slider drag, that is the value
                // before its first step.
                history.Add(new KeyValuePair<BepInEx.Configuration.ConfigEntryBase, object>(entry, before));
                if (history.Count > 30) history.RemoveAt(0);
            };
        }

        public static void Pop()
        {
            if (history.Count == 0) { Toasts.Show("Nothing to undo", "", "undo", null, true); return; }
            var last = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            applying = true;
            // applying stops the handler from recording the restore as a new change; finally
            // clears it even if the assignment throws.
            try { last.Key.BoxedValue = last.Value; } finally { applying = false; }
            snap[last.Key] = last.Key.BoxedValue;
            Toasts.Show("Undone", last.Key.Definition.Key + " back to " + last.Value, "undo", null, true);
            ElvomexMenu.Refresh();
        }
    }

    public static class Tour
    {
        private static readonly string[,] Steps =
        {
            { "Welcome!", "This is Elvomex's Utility Menu. Everything here is client-side and only affects your own game." },
            { "Pressing buttons", "Touch buttons with the dot on your other hand. Drag sliders by holding your finger on the bar." },
            { "Tabs", "Tabs come in sections of 5. Use the arrows next to them to see the rest." },
            { "Top icons", "Pin keeps the menu floating in the air. Undo reverts your last change. Search finds any setting." },
            { "Make it yours", "Style has 31 presets plus layouts, fonts, colors and more. Modes turns the menu into a watch or a hologram." },
            { "That's it", "Have fun. You can replay this tour from the Tools tab." }
        };
        /// <summary>
        /// step is kept only in memory; Restart resets it to zero and clears TourDone.
        /// </summary>
        private static int step;

        public static void Restart() { step = 0; S.TourDone.Value = false; ElvomexMenu.Refresh(); }

        public static void Draw(RectTransform panel, ZoneSet zs)
        {
            Theme th = Themes.Current;
            int n = Steps.GetLength(0);
            // Once step is past the last card, the tour is marked done and nothing is drawn.
            if (step >= n) { S.TourDone.Value = true; return; }
            int w = ElvomexMenu.W, h = ElvomexMenu.H;
            UiKit.Img(panel, "tourDim", 0, 0, w, h, Gfx.Box(w, h, th.Radius, new Color(0f, 0f, 0f, 0.55f), new Color(0f, 0f, 0f, 0.55f), 0f, Color.clear), Color.white);
            float cw = w - 60f, ch = 190f, cx = 30f, cy = (h - ch) / 2f;
            UiKit.ShadowUnder(panel, cx, cy, cw, ch, 18f);
            UiKit.Img(panel, "tourCard", cx, cy, cw, ch, Gfx.Box((int)cw, (int)ch, 18f, th.BgA.a < 0.5f ? Themes.Fade(th.BgA, 2.5f) : th.BgA, th.BgB.a < 0.5f ? Themes.Fade(th.BgB, 2.5f) : th.BgB, 2f, th.AccB), Color.white);
            UiKit.Title(panel, Steps[step, 0], cx + 18, cy + 16, cw - 36, 26, 18);
            var body = UiKit.Txt(panel, Steps[step, 1], cx + 18, cy + 48, cw - 36, 80, 13f, th.Text, TMPro.TextAlignmentOptions.TopLeft);
            body.textWrappingMode = TMPro.TextWrappingModes.Normal;
            UiKit.Txt(panel, (step + 1) + " / " + n, cx + 18, cy + ch - 44, 60, 30, 11f, th.Sub, TMPro.TextAlignmentOptions.Left);
            var skip = UiKit.Button(zs, panel, "tourSkip", cx + cw - 196, cy + ch - 48f, 84f, 34f, "Skip", false, () => { step = n; S.TourDone.Value = true; ElvomexMenu.Refresh(); });
            // On the last card the button reads Done, and pressing it pushes step to n and sets
            // TourDone at once.
            var next = UiKit.Button(zs, panel, "tourNext", cx + cw - 104, cy + ch - 48f, 86f, 34f, step == n - 1 ? "Done" : "Next", true, () =>
            {
                step++;
                if (step >= n) S.TourDone.Value = true;
                ElvomexMenu.Refresh();
            });
            // The card lies over the page, so its buttons are hit-tested before the rows beneath it.
            zs.Zones.RemoveAll(z => z == skip || z == next); zs.Zones.InsertRange(0, new[] { skip, next });
        }
    }
}
