/*
 * Builds a sorted catalog of cosmetic items, read through reflection from the game's cosmetics
 * controller, and filters it by category, ownership and first letter using the static indexes Cat,
 * Own and Letter. Each item is marked owned if its id appears in the rig's comma-joined
 * allowed-cosmetics string. The catalog loads on first access to All and stays cached until
 * Reload, but a failed read leaves it empty, so the next access tries again. CosmeticPreview takes
 * a chosen item, finds the matching object on the local rig and clones it into a free-standing,
 * spinning model about 28 cm across in front of the camera. It keeps at most one preview at a time
 * through a single static instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorriFen {
    /// <summary>
    /// One catalog entry. Owned is fixed when the catalog loads and only changes on Reload.
    /// </summary>
    public class CItem {
        public string Id, Name, Category;
        public int Cost; public bool Owned;
    }

    /// <summary>Cosmetic browser backend: reads the game's CosmeticsController catalog
    /// and the comma-joined string it keeps for what you actually own.</summary>
    public static class Cosmetics {
        static List<CItem> all = new List<CItem>();
        /// <summary>
        /// Indexes into Categories, OwnNames and Letters. In each, 0 means no filter, and an
        /// out-of-range Cat or Letter also turns that filter off (see Filtered).
        /// </summary>
        public static int Cat, Own, Letter;
        public static readonly string[] OwnNames = { "All", "Owned", "Not owned" };

        /// <summary>
        /// Produces 28 entries: "All" at index 0, A to Z at 1 to 26, and "#" at 27 for names that
        /// don't start with a letter.
        /// </summary>
        static string[] BuildLetters() {
            List<string> l = new List<string> { "All" };
            for (char c = 'A'; c <= 'Z'; c++) l.Add(c.ToString());
            l.Add("#");
            return l.ToArray();
        }
        public static readonly string[] Letters = BuildLetters();
        public static string Status = "";

        public static object Controller => Reflect.Static(Reflect.Type("CosmeticsController"), "instance");
        /// <summary>
        /// Falls back to an empty string when there is no rig, so ownership checks never see null.
        /// </summary>
        public static string OwnedString => Reflect.Get<string>(G.T?.offlineVRRig, "concatStringOfCosmeticsAllowed", "") ?? "";

        public static List<CItem> All {
            // An empty list triggers Load on every access until a load produces items, so a
            // catalog that wasn't ready yet is retried on later reads.
            get { if (all.Count == 0) Load(); return all; }
        }

        public static void Reload() { all.Clear(); Load(); }

        static void Load() {
            // Assigns a new list instead of clearing the old one, so a list a caller got earlier
            // from All is left as it was.
            all = new List<CItem>();
            var items = Reflect.Raw(Controller, "allCosmetics") as System.Collections.IEnumerable;
            if (items == null) { Status = "Cosmetics not loaded yet"; return; }   // don't cache the empty result
            string owned = OwnedString;
            var seen = new HashSet<string>();
            foreach (object it in items) {
                string id = Reflect.Get<string>(it, "itemName", "") ?? "";
                // Skips blank and placeholder ids and any id already seen, so the first entry for
                // a repeated itemName is the one kept.
                if (id.Length == 0 || id == "null" || id == "NOTHING" || !seen.Add(id)) continue;
                // The display name falls back from overrideDisplayName to displayName, and then to
                // the id itself.
                string name = Reflect.Get<string>(it, "overrideDisplayName", "");
                if (string.IsNullOrEmpty(name)) name = Reflect.Get<string>(it, "displayName", "");
                if (string.IsNullOrEmpty(name)) name = id;
                string cat = Reflect.Raw(it, "itemCategory")?.ToString() ?? "Other";
                // Ownership is a substring search of the id in the comma-joined owned string.
                all.Add(new CItem {
                    Id = id, Name = name.Trim(), Category = Pretty(cat),
                    Cost = Reflect.Get<int>(it, "cost", 0),
                    Owned = owned.Contains(id)
                });
            }
            // The case-insensitive sort by Name sets the order that Filtered and ById see.
            all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Status = all.Count + " cosmetics";
        }

        /// <summary>
        /// Capitalises only the first character, so "HAT" and "hat" both become "Hat".
        /// </summary>
        static string Pretty(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1).ToLower();

        /// <summary>
        /// Rebuilt on every read as "All" followed by the distinct categories in order, so Cat
        /// refers to a position in the current list.
        /// </summary>
        public static string[] Categories {
            get {
                List<string> l = new List<string> { "All" };
                l.AddRange(All.Select(x => x.Category).Distinct().OrderBy(x => x));
                return l.ToArray();
            }
        }

        /// <summary>
        /// Filters are combined with AND. For example, Cat 0, Own 1 and Letter 27 ("#") return the
        /// owned items whose name starts with a non-letter.
        /// </summary>
        public static List<CItem> Filtered {
            get {
                string[] cats = Categories; string[] lets = Letters;
                string cat = Cat > 0 && Cat < cats.Length ? cats[Cat] : null;
                string letter = Letter > 0 && Letter < lets.Length ? lets[Letter] : null;
                return All.Where(x =>
                    (cat == null || x.Category == cat) &&
                    (Own == 0 || (Own == 1 ? x.Owned : !x.Owned)) &&
                    (letter == null || (letter == "#" ? !char.IsLetter(x.Name[0])
                        : x.Name.StartsWith(letter, StringComparison.OrdinalIgnoreCase)))
                ).ToList();
            }
        }

        /// <summary>
        /// Exact, case-sensitive id match. Returns null when nothing matches.
        /// </summary>
        public static CItem ById(string id) => All.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>Renders a 3D preview of a cosmetic next to you: the matching cosmetic object
    /// on your rig is cloned, skinning baked so MeshFilter+MeshRenderer replace skinned meshes
    /// (which are pose-bound to the rig). Other components and physics are stripped.</summary>
    public class CosmeticPreview : MonoBehaviour {
        /// <summary>
        /// Set in Awake. The static Show and Close act through this instance, and Show returns
        /// false until it exists.
        /// </summary>
        static CosmeticPreview I;
        public static string Showing = "";
        GameObject current;
        /// <summary>
        /// Meshes created for baking belong to this component. Destroying the preview object does
        /// not free them, so Close destroys them explicitly.
        /// </summary>
        readonly List<Mesh> baked = new List<Mesh>();

        void Awake() { I = this; }

        /// <summary>
        /// Destroys the pivot, which holds the clone, then the baked meshes, and clears Showing.
        /// Safe to call when nothing is shown.
        /// </summary>
        public static void Close() {
            if (I && I.current) Destroy(I.current);
            if (I) { foreach (var m in I.baked) Destroy(m); I.baked.Clear(); }
            Showing = "";
        }

        /// <summary>
        /// Returns false and shows nothing if there is no instance, the item is null, the game
        /// isn't ready, or no matching rig object has a renderer.
        /// </summary>
        public static bool Show(CItem item) {
            Close();
            if (!I || item == null || !G.Ready) return false;

            Transform best = null;
            // Matches a transform name against the item's id or display name, ignoring case, and
            // includes inactive objects. The first match with a Renderer on itself or a child
            // wins.
            foreach (Transform t in G.T.offlineVRRig.GetComponentsInChildren<Transform>(true)) {
                string n = t.name;
                if (!(string.Equals(n, item.Id, StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(n, item.Name, StringComparison.OrdinalIgnoreCase))) continue;
                if (t.GetComponentInChildren<Renderer>(true) != null) { best = t; break; }
            }
            if (best == null) { Cosmetics.Status = "No 3D model for " + item.Name; return false; }

            // clone while inactive, then restore the original's state
            bool was = best.gameObject.activeSelf;
            best.gameObject.SetActive(false);
            // Because the clone is created inactive, the Awake and OnEnable of its components
            // don't run before they are stripped below.
            GameObject clone = Instantiate(best.gameObject);
            best.gameObject.SetActive(was);
            clone.name = "ElvomexPreview";

            // bake skins into meshes so the copy doesn't reference the original rig
            foreach (var s in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                // The mesh is added to the baked list before baking, so it is still destroyed on
                // Close even if baking fails.
                Mesh m = new Mesh(); I.baked.Add(m);
                // If baking throws, the unbaked shared mesh is shown instead.
                try { s.BakeMesh(m); } catch { m = s.sharedMesh; }
                var mats = s.sharedMaterials;
                var go = s.gameObject;
                // Removes the skinned renderer immediately rather than at the end of the frame, so
                // the MeshFilter and MeshRenderer added next replace it on the same object.
                DestroyImmediate(s);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
            // Components that others depend on can't be removed while those dependents remain.
            // Repeating the sweep three times removes dependents first, then what they required.
            for (int pass = 0; pass < 3; pass++)
                foreach (var comp in clone.GetComponentsInChildren<Component>(true))
                    if (comp != null && !(comp is Transform) && !(comp is MeshFilter) && !(comp is MeshRenderer))
                        DestroyImmediate(comp);
            // Activates every object in the clone, including parts that were inactive on the rig,
            // so the whole model is visible.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);

            clone.transform.SetParent(null, false);
            // Resets the scale so the bounds below measure the model at unit size before fitting.
            clone.transform.localScale = Vector3.one;
            DontDestroyOnLoad(clone);

            // fit the cosmetic to ~28 cm
            Renderer[] all = clone.GetComponentsInChildren<Renderer>();
            if (all.Length > 0) {
                Bounds b = all[0].bounds;
                foreach (var r in all) b.Encapsulate(r.bounds);
                // Scales by the largest extent. For example, a 0.56 m extent gives a scale of 0.5,
                // making it 0.28 m. Extents under 0.1 mm keep scale 1.
                float s = Mathf.Max(new[] { b.size.x, b.size.y, b.size.z });
                if (s > 0.0001f) clone.transform.localScale = Vector3.one * (0.28f / s);
            }

            // float in front of the player, spinning
            GameObject pivot = new GameObject("ElvomexPreviewPivot");
            DontDestroyOnLoad(pivot);
            // Keeps the clone's world position while parenting to the pivot, which is still at the
            // origin. Moving the pivot next carries the clone with it.
            clone.transform.SetParent(pivot.transform, true);
            Transform cam = G.Cam.transform;
            // The camera's forward is flattened to the horizontal, so looking up or down doesn't
            // raise or lower the preview. It sits 0.55 m ahead and 5 cm below eye height.
            Vector3 f = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            pivot.transform.position = cam.position + f * 0.55f - Vector3.up * 0.05f;
            // centre on the item
            Renderer[] rs = clone.GetComponentsInChildren<Renderer>();
            if (rs.Length > 0) {
                Bounds b = rs[0].bounds;
                foreach (var r in rs) b.Encapsulate(r.bounds);
                // Moves the clone so the centre of its bounds sits on the pivot, so the spin turns
                // around the item's middle rather than its origin.
                clone.transform.position += pivot.transform.position - b.center;
            }

            UiKit.SetLayer(pivot, S.HideUi.Value ? UiKit.UiLayer : 0);
            I.current = pivot;
            Showing = item.Name;
            Cosmetics.Status = "Previewing " + item.Name;
            return true;
        }

        void Update() {
            // Spins 45 degrees per second around world up, using unscaled time so it keeps turning
            // when timeScale is 0.
            if (current) current.transform.Rotate(Vector3.up, 45f * Time.unscaledDeltaTime, Space.World);
        }
    }
}
