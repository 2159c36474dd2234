/*
 * Bootstraps a BepInEx plugin. On load it binds settings and license configuration, and once the
 * game reports ready it attaches components to its own GameObject in two stages. The first stage
 * adds the menu, sound, toast and license UI, then starts license and undo handling. The second
 * stage waits until the launch consent and license checks both pass, then adds the feature
 * components and sets up icons. After that, every frame ticks a fixed set of static helpers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace TorriFen
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elvomex.utilitymenu";
        public const string Name = "Elvomex's Utility Menu";
        public const string Version = "2.5.6";

        /// <summary>
        /// Set in Awake so other code can reach the running plugin and its logger statically.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// One-shot latches: the first stage runs on the first ready frame, but the second may wait
        /// many frames for the gates, so it needs its own flag.
        /// </summary>
        private bool started;
        private bool featuresStarted;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            S.Bind(Config);
            License.Bind(Config);
            Log.LogInfo(Name + " v" + Version + " loaded");
        }

        private void Update()
        {
            // Until the game reports ready, every frame returns here and nothing is added or
            // ticked.
            if (!G.Ready) return;

            if (!started)
            {
                started = true;
                gameObject.AddComponent<Sounds>();
                gameObject.AddComponent<Toasts>();
                gameObject.AddComponent<Confetti>();
                gameObject.AddComponent<ElvomexMenu>();
                gameObject.AddComponent<LicenseWindow>();
                License.Start();
                Undo.Init();
            }

            // gate: first-launch consent and activation must both pass
            if (Consent.LaunchNeeded) return;
            // Both gate returns also skip the ticks below, so they run only on frames where
            // consent and license are satisfied.
            if (License.Needed) return;
            if (!featuresStarted)
            {
                featuresStarted = true;
                gameObject.AddComponent<Music>();
                gameObject.AddComponent<Trainer>();
                gameObject.AddComponent<InfoPanel>();
                gameObject.AddComponent<InfoGun>();
                gameObject.AddComponent<Nametags>();
                gameObject.AddComponent<Hud>();
                gameObject.AddComponent<Voice>();
                gameObject.AddComponent<StreamCam>();
                gameObject.AddComponent<Mirror>();
                gameObject.AddComponent<CosmeticPreview>();
                gameObject.AddComponent<PostFx>();
                gameObject.AddComponent<WatchFace>();
                gameObject.AddComponent<Movement>();
                gameObject.AddComponent<OpMods>();
                gameObject.AddComponent<ModsKit>();
                gameObject.AddComponent<CheatCheck>();
                gameObject.AddComponent<ReShadeLink>();
                gameObject.AddComponent<MoreTools>();
                gameObject.AddComponent<Menu3D>();
                Icons.Init();
                // Time of day is applied at startup only when the setting is above zero; zero or
                // less leaves world time untouched.
                if (S.TimeOfDay.Value > 0) World.ApplyTime();
            }

            Players.Tick();
            World.Tick();
            RoomTools.Tick();
            PerfTools.Tick();
            Icons.Tick();
            Tracker.Tick();
            Social.Tick();
            Achievements.Tick();
        }
    }
}
