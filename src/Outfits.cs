/*
 * Keeps three outfit slots in one setting string, with slots separated by '|' and item names
 * within a slot by ','. Save reads the currently worn set through reflection and writes it into a
 * slot. Apply works out the difference between what is worn and what is saved, toggles each
 * differing item through the controller while skipping unowned additions, then asks the controller
 * to refresh worn cosmetics once. Status holds the message from the last Save or Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriFen {
    /// <summary>3 saveable cosmetic loadouts, applied through CosmeticsController
    /// (GetItemFromDict + ApplyCosmeticItemToSet + UpdateWornCosmetics).
    /// Saved as comma-joined itemName lists.</summary>
    public static class Outfits {
        /// <summary>
        /// Always returns exactly three entries, padded with "" and ignoring extras. For example,
        /// "a,b|c" gives ["a,b", "c", ""].
        /// </summary>
        static string[] Slots {
            get {
                string[] p = (S.Outfits.Value ?? "").Split('|');
                string[] l = new string[3];
                for (int i = 0; i < 3; i++) l[i] = i < p.Length ? p[i] : "";
                return l;
            }
        }

        /// <summary>
        /// Returns an empty list when the worn items can't be read as an array. Placeholder names
        /// are left out.
        /// </summary>
        static List<string> Worn() {
            object cc = Cosmetics.Controller;
            object set = Reflect.Raw(cc, "currentWornSet");
            Array items = Reflect.Raw(set, "items") as Array;
            List<string> l = new List<string>();
            if (items == null) return l;
            foreach (var it in items) {
                string n = Reflect.Get<string>(it, "itemName", "");
                if (!string.IsNullOrEmpty(n) && n != "null" && n != "NOTHING") l.Add(n);
            }
            return l;
        }

        public static string Summary(int i) {
            string s = Slots[i];
            if (s.Length == 0) return "empty";
            // Counts only non-empty names, so "a,,b" reports 2 items.
            int n = s.Split(',').Count(x => x.Length > 0);
            return n + " item" + (n == 1 ? "" : "s");
        }

        public static void Save(int i) {
            List<string> worn = Worn();
            string[] slots = Slots;
            // Saving while nothing can be read keeps the previous contents of the slot.
            if (worn.Count > 0) {
                // Writes all three slots back, so the other two keep their contents and missing
                // ones are stored as empty.
                slots[i] = string.Join(",", worn);
                S.Outfits.Value = string.Join("|", slots);
            }
            Status = worn.Count > 0 ? string.Format("Saved outfit {0} ({1} items)", i + 1, worn.Count)
                                    : "Couldn't read what you're wearing";
        }

        public static string Status = "";

        public static void Apply(int i) {
            // Blank entries are dropped, so a slot holding only commas counts as empty.
            List<string> target = Slots[i].Split(',').Where(x => x.Length > 0).ToList();
            if (target.Count == 0) { Status = "That slot is empty"; return; }

            object cc = Cosmetics.Controller;
            object set = Reflect.Raw(cc, "currentWornSet");
            if (cc == null || set == null) { Status = "Wardrobe not available"; return; }

            string owned = Cosmetics.OwnedString;
            var worn = Worn();

            int skipped = 0;
            try {
                // remove extras
                foreach (string name in worn.Where(x => !target.Contains(x)))
                    Toggle(cc, set, name);

                // Adds only items not already worn. Ownership uses the same substring check as the
                // catalog.
                foreach (string name in target.Where(x => !worn.Contains(x))) {
                    if (!owned.Contains(name)) { skipped++; continue; }
                    Toggle(cc, set, name);
                }

                // One refresh after all toggles, instead of one per item.
                Reflect.Call(cc, null, "UpdateWornCosmetics", new object[] { true });

                Status = string.Format("Wearing outfit {0}", i + 1)
                         + (skipped > 0 ? string.Format(" ({0} not owned, skipped)", skipped) : "");
            } catch (Exception ex) {
                // Any toggles made before the failure stay applied.
                Plugin.Log.LogWarning(ex);
                Status = "Outfits not supported in this game version";
            }
        }

        /// <summary>
        /// Used both to take off worn extras and to put on missing items. Names the controller
        /// can't resolve are ignored.
        /// </summary>
        static void Toggle(object cc, object set, string itemName) {
            object item = Reflect.Call(cc, null, "GetItemFromDict", new object[] { itemName });
            if (item == null) return;
            Reflect.Call(cc, null, "ApplyCosmeticItemToSet",
                new object[] { set, item, false, true });
        }
    }
}
