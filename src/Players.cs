/*
 * Rebuilds, at most every half second, a distance-sorted list of profiles for the other players in
 * the room, plus a separate profile for the local player. Tick first re-reads the two
 * semicolon-separated key lists from settings when their text changes. It can then add the local
 * player's property keys to the vanilla list, and Scan rebuilds everything else. Scan finds each
 * rig's network player through Reflect, fills rig-derived fields in Fill, and passes property keys
 * and values to CheatCheck, whose flags are read back by actor number. Platform is inferred from a
 * cosmetics string whose field is found by marker text and cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TorriFen
{
    // One profile per tracked player, rebuilt every half second by Players.Tick. Every field is
    // best-effort: anything that fails reflection stays at its default rather than throwing.
    public class PInfo
    {
        public string Name = "";
        public string Id = "";
        public VRRig Rig;
        public bool IsSelf, Master, Tagged, Speaking;
        public string Platform = "...";
        /// <summary>
        /// Fps stays -1 when the rig has no readable fps value, since Fill reads it with -1 as the
        /// default.
        /// </summary>
        public int Fps = -1, Actor;
        public float Dist;
        // Render colour 0..1, shown as rounded 0..9 r/g/b numbers.
        public Color Col = Color.white;
        /// <summary>
        /// Each channel is scaled to 0..9 with Unity's round-half-to-even, e.g. (1, 0.5, 0) gives
        /// 9, 4.5 rounded to 4, and 0, so "9 4 0".
        /// </summary>
        public string ColorCode => $"{Mathf.RoundToInt(Col.r * 9)} {Mathf.RoundToInt(Col.g * 9)} {Mathf.RoundToInt(Col.b * 9)}";
        public readonly List<string> Mods = new List<string>();
        public readonly List<string> Cheats = new List<string>();
        public bool CheatMenu;   // counts this player as a cheater
        public bool Faked;
        public Transform Head;
        public Material Skin;
        /// <summary>
        /// Uses the head mesh when known, otherwise a point 0.25 above the rig's origin, and the
        /// world origin when there is no rig either.
        /// </summary>
        public Vector3 HeadPos => Head != null ? Head.position : (Rig != null ? Rig.transform.position + Vector3.up * 0.25f : Vector3.zero);
    }

    public static class Players
    {
        /// <summary>
        /// Emptied and refilled by each Scan and sorted nearest first, so references into it go
        /// stale after the next scan.
        /// </summary>
        public static readonly List<PInfo> All = new List<PInfo>();
        public static PInfo Self;
        /// <summary>
        /// Unscaled time before which Tick returns at once.
        /// </summary>
        private static float next;
        /// <summary>
        /// Last parsed settings text; both start null so the first Tick always parses.
        /// </summary>
        private static string knownRaw;
        private static string vanillaRaw;
        /// <summary>
        /// Filled from "key=value" entries; later duplicates overwrite earlier ones.
        /// </summary>
        private static Dictionary<string, string> known = new Dictionary<string, string>();
        private static HashSet<string> vanilla = new HashSet<string>();
        /// <summary>
        /// Keys seen on the local player; kept across list reloads so IsBaseKey still matches them.
        /// </summary>
        private static readonly HashSet<string> learned = new HashSet<string>();
        // Key fragments that always count as base-game keys.
        private static readonly string[] BaseKeyParts = { "mothership", "didtutorial", "matchmaking", "playfab", "gtfc" };

        /// <summary>
        /// Returns null when no listed player has that actor number.
        /// </summary>
        public static PInfo ByActor(int actor) => All.FirstOrDefault(p => p.Actor == actor);
        public static int ModdedCount => All.Count(p => p.Mods.Count > 0);
        public static int CheaterCount => All.Count(p => p.CheatMenu || p.Cheats.Count > 0);

        public static void Tick()
        {
            // Unscaled time keeps the half-second cadence running when the game's time scale
            // changes.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            // Parsing comes first so LearnFromSelf compares against the current vanilla set; its
            // saved value is picked up by the next Tick's parse.
            ParseKeyLists();
            LearnFromSelf();
            Scan();
        }

        // All rigs held by the game's parent object, or every rig in the scene as a fallback.
        private static IEnumerable<VRRig> Rigs()
        {
            // If the parent type or instance can't be found, Raw returns null and the scene search
            // below is used.
            object parent = Reflect.Static(Reflect.Type("GorillaParent"), "instance");
            object raw = Reflect.Raw(parent, "vrrigs");
            // Not every build stores this as an enumerable field.
            if (raw is IEnumerable e)
            {
                foreach (object o in e)
                    if (o is VRRig r && r != null) yield return r;
            }
            else
            {
                foreach (var r in UnityEngine.Object.FindObjectsByType<VRRig>(FindObjectsSortMode.None)) yield return r;
            }
        }

        // With AutoLearn on, every custom-property key the local player carries is added to the
        // vanilla key list and saved.
        private static void LearnFromSelf()
        {
            if (!S.AutoLearn.Value) return;
            ExitGames.Client.Photon.Hashtable props = PhotonNetwork.LocalPlayer?.CustomProperties;
            if (props == null) return;
            bool changed = false;
            foreach (object kk in props.Keys)
            {
                string k = kk?.ToString();
                if (string.IsNullOrEmpty(k) || vanilla.Contains(k)) continue;
                // HashSet.Add returns false for keys already learned, so the setting is only
                // rewritten when a new key appears.
                if (learned.Add(k)) changed = true;
            }
            if (!changed) return;
            // Saves the union of the parsed and learned keys; HashSet order is unspecified, so the
            // saved order can change.
            HashSet<string> all = new HashSet<string>(vanilla);
            all.UnionWith(learned);
            S.VanillaKeys.Value = string.Join(";", all);
        }

        public static bool IsBaseKey(string k)
        {
            // Exact matches come first; otherwise any case-insensitive fragment match counts, e.g.
            // "PlayFabId" lowercased contains "playfab" and returns true.
            if (vanilla.Contains(k) || learned.Contains(k)) return true;
            string l = k.ToLowerInvariant();
            foreach (string e in BaseKeyParts) if (l.Contains(e)) return true;
            return false;
        }

        private static void Scan()
        {
            All.Clear();
            List<ICollection> keyLists = new List<ICollection>();
            Camera cam = G.Cam;
            VRRig offline = G.T.offlineVRRig;
            foreach (VRRig rig in Rigs())
            {
                // Skips the local body and any rig whose object is inactive, so All holds only
                // visible remote players.
                if (rig == null || rig == offline || !rig.gameObject.activeInHierarchy) continue;
                if (Reflect.Get(rig, "isOfflineVRRig", false)) continue; // offline bodies
                // Rigs with neither player member are left out of All entirely.
                object player = Reflect.Raw(rig, "Creator") ?? Reflect.Raw(rig, "OwningNetPlayer");
                if (player == null) continue;

                var p = new PInfo { Rig = rig };
                p.Name = Clean(Reflect.Get<string>(player, "NickName") ?? "");
                p.Id = Reflect.Get<string>(player, "UserId") ?? "";
                p.Actor = Reflect.Get<int>(player, "ActorNumber");
                p.Master = Reflect.Get<bool>(player, "IsMasterClient");
                Fill(p, rig);
                // Without a camera every distance is 0, so the sort leaves no meaningful order.
                p.Dist = cam != null ? Vector3.Distance(cam.transform.position, rig.transform.position) : 0;
                // Listed before the checks run, so a flag raised below finds the player by actor.
                All.Add(p);

                // GetPlayer by actor number; with no current room the lookup is skipped and only
                // the name checks below run.
                Player rp = PhotonNetwork.CurrentRoom?.GetPlayer(p.Actor);
                if (rp?.CustomProperties != null)
                {
                    // Keys are copied into a fresh list so every player's keys can be handed to
                    // LearnFromLobby after the loop.
                    List<object> keys = new List<object>();
                    foreach (object k in rp.CustomProperties.Keys) keys.Add(k);
                    keyLists.Add(keys);
                    CheatCheck.ReadCodes(p, keys);
                    CheatCheck.ReadValues(p, rp.CustomProperties);
                }
                // Gets the raw nickname, not the cleaned and clipped display name.
                CheatCheck.ScanChecks(p, Reflect.Get<string>(player, "NickName") ?? "");
                foreach (CheatCheck.FlagInfo f in CheatCheck.Flags(p.Actor))
                    p.Cheats.Add(f.Name + " - " + CheatCheck.Level(f));
            }
            // Runs once per scan with the key lists of every player that had properties.
            CheatCheck.LearnFromLobby(keyLists);
            All.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            // Self is rebuilt from the offline rig and is never added to All; the name falls back
            // to "You" when there is no local player.
            Self = new PInfo { Rig = offline, IsSelf = true,
                Name = Clean(PhotonNetwork.LocalPlayer?.NickName ?? "You"), Id = PhotonNetwork.LocalPlayer?.UserId ?? "" };
            Fill(Self, offline);
        }

        private static void Fill(PInfo p, VRRig rig)
        {
            p.Fps = Reflect.Get(rig, "fps", -1);
            p.Platform = Platform(rig);

            GameObject head = Reflect.Get<GameObject>(rig, "headMesh");
            p.Head = head != null ? head.transform : null;
            Renderer skin = Reflect.Get<Renderer>(rig, "mainSkin");
            p.Skin = skin != null ? skin.sharedMaterial : null;
            object playerColor = Reflect.Raw(rig, "playerColor");
            // The rig's playerColor wins; the skin material's _Color is the fallback, and
            // otherwise the white default stays.
            if (playerColor is Color cc) p.Col = cc;
            else if (skin != null && skin.sharedMaterial != null && skin.sharedMaterial.HasProperty("_Color"))
                p.Col = skin.sharedMaterial.color;
            p.Col.a = 1f; // always opaque
            // tagged players wear the infected / "It" material
            string mn = skin != null && skin.sharedMaterial != null ? skin.sharedMaterial.name : "";
            // "fected" matches both "infected" and "Infected" material names.
            p.Tagged = mn.Contains("fected") || mn.StartsWith("It");

            // Looked up by component name, so a missing component gives null and Speaking stays
            // false.
            Component loud = rig.GetComponent("GorillaSpeakerLoudness");
            p.Speaking = loud != null && Reflect.Get<bool>(loud, "IsSpeaking");
        }

        // The rig field holding the cosmetics list is found once by its markers, then its name
        // is cached so later calls cost one reflection read per rig.
        private static string cosField;
        public static string CosmeticString(VRRig rig)
        {
            // Cached path: a string is returned as is, an enumerable is joined with commas,
            // anything else gives "".
            if (cosField != null)
            {
                object v = Reflect.Raw(rig, cosField);
                return v is string s ? s : (v is IEnumerable e ? string.Join(",", e.Cast<object>()) : "");
            }
            // Stops at MonoBehaviour so only the rig's own class chain is searched.
            for (Type t = rig.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object v;
                    try { v = f.GetValue(rig); } catch { continue; }
                    // Enumerables count only when the field type is generic or an array, and
                    // JoinStrings returns null if any element isn't a string, which skips the
                    // field.
                    string s = v is string ? (string)v : (v is IEnumerable e && !(v is string)
                        && (f.FieldType.IsGenericType || f.FieldType.IsArray) ? JoinStrings(e) : null);
                    if (string.IsNullOrEmpty(s)) continue;
                    // cosField is set only on a marker match, so until one rig has a matching
                    // field the full search repeats for each rig on every scan.
                    if (s.Contains("FIRST LOGIN") || s.Contains("LBA") || s.Contains("LMA"))
                    {
                        cosField = f.Name;
                        PlatformDebug = t.Name + "." + f.Name;
                        Plugin.Log.LogInfo("Platform detection uses field: " + PlatformDebug);
                        return s;
                    }
                }
            return "";
        }

        private static string JoinStrings(IEnumerable e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (object o in e)
            {
                if (!(o is string s)) return null;
                sb.Append(s).Append(',');
                // Stops after 4001 elements; the result keeps a trailing comma.
                if (++n > 4000) break;
            }
            return sb.ToString();
        }

        // A rig without cosmetics yet gets a few seconds before it is marked "?".
        private static readonly Dictionary<VRRig, float> firstSeen = new Dictionary<VRRig, float>();
        /// <summary>
        /// Set to "Type.field" once the cosmetics field is found.
        /// </summary>
        public static string PlatformDebug = "not found yet";

        private static string Platform(VRRig rig)
        {
            string foundStr = CosmeticString(rig) ?? "";
            if (foundStr.Length == 0)
            {
                if (!firstSeen.ContainsKey(rig)) firstSeen[rig] = Time.unscaledTime;
                // E.g. first seen empty at t=10, a rig shows "..." until t passes 18, then "?".
                return Time.unscaledTime - firstSeen[rig] > 8f ? "?" : "...";
            }
            firstSeen.Remove(rig);
            // The Steam marker is checked first because it also contains "FIRST LOGIN".
            if (foundStr.Contains("S. FIRST LOGIN")) return "STEAM";
            if (foundStr.Contains("FIRST LOGIN")) return "OCULUS PC";
            return "QUEST";
        }

        private static void ParseKeyLists()
        {
            if (knownRaw != S.KnownModKeys.Value)
            {
                // Codes are reloaded only on a change after the first parse, since knownRaw starts
                // null.
                if (knownRaw != null) CheatCheck.LoadCodes(); // the key list changed, reload the codes
                knownRaw = S.KnownModKeys.Value;
                known = new Dictionary<string, string>();
                foreach (string pair in knownRaw.Split(';'))
                {
                    string[] kv = pair.Split('=');
                    // Entries without exactly one '=' or with a blank key are dropped.
                    if (kv.Length == 2 && kv[0].Trim().Length > 0) known[kv[0].Trim()] = kv[1].Trim();
                }
            }
            if (vanillaRaw != S.VanillaKeys.Value)
            {
                vanillaRaw = S.VanillaKeys.Value;
                vanilla = new HashSet<string>(vanillaRaw.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0));
            }
        }

        // Strip markup from display names and clip them so one long name can't blow out the HUD.
        public static string Clean(string s)
        {
            s = (s ?? "").Replace("<", "").Replace(">", "").Trim();
            // E.g. "GorillaPlayer12345" (18 characters) is clipped to "GorillaPlayer1".
            return s.Length > 14 ? s.Substring(0, 14) : s;
        }
    }
}
