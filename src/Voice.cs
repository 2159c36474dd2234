/*
 * Scales and mutes the speaking AudioSource of each player in Players.All on this client only.
 * LateUpdate combines the stored per-player volume with an optional automatic gain and mutes
 * players farther than S.ProxMute.Value or muted through Board. Each source's volume is captured
 * the first time it is changed, so later gains multiply that base instead of compounding. Sources
 * that were never changed are left alone, and the rig-to-source cache is cleared every 5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using BepInEx;
using GorillaNetworking;
using GorillaGameModes;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Voice.Unity;
using Photon.Realtime;
using PlayFab;
using PlayFab.ClientModels;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.InputSystem;
using Utilla;
using Player = Photon.Realtime.Player;

namespace TorriFen
{
    /// <summary>
    /// Per-player voice tools: a volume level per player, proximity mute (silence players
    /// beyond a distance), auto-balance and a loudness guard. Keyed by player id so it
    /// survives rig re-spawns. Purely client-side.
    /// </summary>
    public class Voice : MonoBehaviour
    {
        public static readonly Dictionary<string, float> Volume = new Dictionary<string, float>();

        /// <summary>
        /// Players without an entry play at 1, unchanged.
        /// </summary>
        public static float Get(string id) { float v; return Volume.TryGetValue(id, out v) ? v : 1f; }

        public static void Set(string id, float v)
        {
            // Setting a value of about 1 removes the entry, so the map holds only adjusted
            // players.
            if (Mathf.Approximately(v, 1f)) Volume.Remove(id);
            else Volume[id] = v;
        }

        public static bool IsMuted(string id) { return Board.IsMuted(id); }
        public static void ToggleMute(string id) { Board.ToggleMute(id); }

        public static void MuteEveryone(bool mute)
        {
            foreach (PInfo p in Players.All) Board.SetMute(p.Id, mute);
        }

        /// <summary>
        /// sources caches each rig's speaker, baseVol keeps each source's volume before the first
        /// change, and touched holds sources currently changed by this class.
        /// </summary>
        static readonly Dictionary<VRRig, AudioSource> sources = new Dictionary<VRRig, AudioSource>();
        static readonly Dictionary<AudioSource, float> baseVol = new Dictionary<AudioSource, float>();
        static readonly HashSet<AudioSource> touched = new HashSet<AudioSource>();
        float rescanAt;

        static AudioSource Find(VRRig rig)
        {
            AudioSource s;
            // A cached entry that is null or destroyed triggers a new search of the rig's
            // children, including inactive ones.
            if (sources.TryGetValue(rig, out s) && s != null) return s;
            s = null;
            foreach (AudioSource a in rig.GetComponentsInChildren<AudioSource>(true))
                if (a.GetComponent("Speaker") != null) { s = a; break; }
            sources[rig] = s;
            return s;
        }

        /// <summary>Auto-balance: compare this player's mic level against the room (EMA) and nudge their gain toward it; optional loudness guard caps spikes.</summary>
        static readonly Dictionary<string, float> loudAvg = new Dictionary<string, float>();
        static readonly Dictionary<string, float> autoGain = new Dictionary<string, float>();
        /// <summary>
        /// The average moves 2% per frame toward the current loudness, and only while it is above
        /// 0.005, so silence doesn't pull it down. The target is 0.06/avg clamped to 0.45–1: an
        /// average of 0.1 gives 0.6, and 0.03 gives 2, clamped to 1, so quiet players are never
        /// boosted. The guard caps the target at 0.3 on loud spikes. Gain falls halfway to the
        /// target each frame but recovers at only deltaTime × 0.6.
        /// </summary>
        static float AutoFactor(PInfo p)
        {
            UnityEngine.Component sp = p.Rig.GetComponent("GorillaSpeakerLoudness");
            float cur = Reflect.Get<float>(sp, "Loudness", 0f);
            float avg;
            if (!loudAvg.TryGetValue(p.Id, out avg)) avg = 0.05f;
            if (cur > 0.005f) avg = Mathf.Lerp(avg, cur, 0.02f);
            loudAvg[p.Id] = avg;
            float g;
            if (!autoGain.TryGetValue(p.Id, out g)) g = 1f;
            float target = 1f;
            if (S.VoiceBalance.Value) target = Mathf.Clamp(0.06f / Mathf.Max(avg, 0.01f), 0.45f, 1f);
            if (S.LoudGuard.Value && cur > 0.35f) target = Mathf.Min(target, 0.3f);
            g = target < g ? Mathf.Lerp(g, target, 0.5f) : Mathf.Lerp(g, target, Time.deltaTime * 0.6f);
            autoGain[p.Id] = g;
            return g;
        }

        void LateUpdate()
        {
            if (!G.Ready) return;
            bool prox = S.ProxMute.Value > 0f;
            // Clearing the cache makes each rig's speaker be looked up again after re-spawns.
            if (Time.unscaledTime > rescanAt) { rescanAt = Time.unscaledTime + 5f; sources.Clear(); }
            bool auto = S.LoudGuard.Value || S.VoiceBalance.Value;
            foreach (PInfo p in Players.All)
            {
                float g = Get(p.Id) * (auto ? AutoFactor(p) : 1f);
                bool mute = prox && p.Dist > S.ProxMute.Value;
                bool want = mute || !Mathf.Approximately(g, 1f);
                AudioSource s = Find(p.Rig);
                if (s == null) continue;
                if (!want && !touched.Contains(s)) continue;   // never altered this source -> leave it alone
                // The base is captured only once, so repeated gains multiply the original volume.
                // For example, base 0.8 with gain 0.5 gives 0.4.
                if (!baseVol.ContainsKey(s)) baseVol[s] = s.volume;
                s.mute = mute || Board.IsMuted(p.Id);
                s.volume = baseVol[s] * g;
                // When a source no longer needs changes, the pass above has already restored its
                // base volume and Board's mute state; removing it from touched means it is skipped
                // from then on.
                if (want) touched.Add(s); else touched.Remove(s);
            }
        }
    }
}
