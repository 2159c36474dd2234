using System.Collections.Generic;
using UnityEngine;

namespace TorriFen
{
    // Background helper: pumps the Chassis queue every frame and, a few seconds
    // after startup, queues the image warmup and loads each theme's font once,
    // so none of that work lands inside the menu's own update.
    public class ChassisWorker : MonoBehaviour
    {
        static ChassisWorker inst;
        float warmAt = -1f, nextFont;
        readonly Queue<string> fonts = new Queue<string>();

        public static void Ensure()
        {
            if (inst != null) return;
            var go = new GameObject("ElvomexChassisWorker");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            inst = go.AddComponent<ChassisWorker>();
            // Only Ensure sets warmAt, so the warmup runs at most once per process, about 8
            // seconds after the worker is first created; -1 means done or never scheduled.
            inst.warmAt = Time.unscaledTime + 8f;
        }

        void Update()
        {
            Chassis.Pump();

            // Warm everything once, ~8s after startup.
            if (warmAt > 0 && Time.unscaledTime > warmAt)
            {
                // This is cleared before the queuing below, so an exception there cannot make the
                // warmup run again on every frame.
                warmAt = -1;
                Chassis.QueueWarmup();

                // Themes that share a font enqueue it once. Null themes and blank font names are
                // skipped.
                var seen = new HashSet<string>();
                foreach (var t in Themes.All)
                    if (t != null && !string.IsNullOrEmpty(t.Font) && seen.Add(t.Font))
                        fonts.Enqueue(t.Font);
            }

            // Fonts get TryAddCharacters, so these stay off the
            // menu's hot path and one a second.
            if (fonts.Count > 0 && Time.unscaledTime > nextFont)
            {
                // The one-second gap is set before the load, so a slow or failing font still waits
                // a full second before the next one.
                nextFont = Time.unscaledTime + 1f;
                // The name is dequeued before loading, so a font that throws is dropped, not
                // retried. FontLib also records it as broken.
                try { FontLib.Get(fonts.Dequeue()); } catch { }
            }
        }
    }
}
