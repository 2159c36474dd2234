/*
 * Forces time of day and weather from settings and can remove fog. Tick re-applies time and
 * weather at most every 3 seconds but handles fog on every call, saving the fog settings once
 * before overriding them and restoring them when the option is switched off.
 */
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
    /// Atmosphere stuff: lockable time-of-day, weather forcing and a fog remover.
    /// The fog setting is saved before being touched and restored when the
    /// option is turned off, so nothing the game relies on is destroyed.
    /// </summary>
    public static class World
    {
        public static readonly string[] TimeNames = { "Game default", "Night", "Dawn", "Morning", "Day", "Sunset", "Evening" };
        /// <summary>
        /// Parallel to TimeNames: entry i gives the index passed to G.SetTime, so "Sunset" (index
        /// 5) sends 6, and -1 for "Game default" sends nothing.
        /// </summary>
        static readonly int[] TimeIdx = { -1, 0, 1, 2, 3, 6, 7 };
        public static readonly string[] WeatherNames = { "Game default", "Always clear", "Always rain" };

        static float nextLock;
        /// <summary>
        /// Starting at -1 makes the first Tick send the weather even when it is 0.
        /// </summary>
        static int lastWeather = -1;

        static bool fogSaved;
        static bool fogOrig;
        static float fogDensity, fogStart, fogEnd;

        public static void ApplyTime()
        {
            // A stored index outside the table is clamped to its ends.
            int i = Mathf.Clamp(S.TimeOfDay.Value, 0, TimeIdx.Length - 1);
            if (TimeIdx[i] >= 0) G.SetTime(TimeIdx[i]);
        }

        public static void Tick()
        {
            if (Time.unscaledTime > nextLock)
            {
                nextLock = Time.unscaledTime + 3f;
                if (S.LockTime.Value && S.TimeOfDay.Value > 0) ApplyTime();
                // Weather is re-sent while it is not the default. After a switch back to 0 it is
                // sent once more, then lastWeather is 0 and sending stops.
                if (S.Weather.Value != 0 || lastWeather != 0)
                {
                    G.SetWeather(S.Weather.Value);
                    lastWeather = S.Weather.Value;
                }
            }

            if (S.NoFog.Value)
            {
                // The originals are captured only on the first call after the option turns on, so
                // the overridden values are never saved as originals.
                if (!fogSaved)
                {
                    fogOrig = RenderSettings.fog;
                    fogDensity = RenderSettings.fogDensity;
                    fogStart = RenderSettings.fogStartDistance;
                    fogEnd = RenderSettings.fogEndDistance;
                    fogSaved = true;
                }
                RenderSettings.fog = false;
                RenderSettings.fogDensity = 0f;
                // Even with fog off, the distances are pushed far beyond view.
                RenderSettings.fogStartDistance = 9000f;
                RenderSettings.fogEndDistance = 10000f;
            }
            else if (fogSaved)
            {
                RenderSettings.fog = fogOrig;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.fogStartDistance = fogStart;
                RenderSettings.fogEndDistance = fogEnd;
                // Clearing the flag lets the next enable capture the current settings again.
                fogSaved = false;
            }
        }
    }
}
