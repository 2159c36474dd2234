/*
 * Applies local graphics settings held in S to URP, XR and QualitySettings. The first Tick
 * snapshots the game's own shadow distance, MSAA, texture limit and LOD bias. Later Ticks run
 * Apply only when the settings signature string changes, and rescan particle renderers every 3
 * seconds. Index 0 of each option maps back to that snapshot, so Game restores the value from
 * before any change. ApplyPreset only writes the settings, and the next Tick applies them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;

namespace TorriFen
{
    /// Renderer tweaks: render scale, shadows, multisampling, texture quality, LOD bias
    /// and hiding particles. They're local only, so nothing sent over the network.
    public static class PerfTools
    {
        /// <summary>
        /// Display names, indexed by the same values that Apply and ApplyPreset use.
        /// </summary>
        public static readonly string[] PresetNames = { "Game default", "Potato", "Balanced", "Quality" };
        public static readonly string[] ShadowNames = { "Game", "Off", "Low", "High" };
        public static readonly string[] MsaaNames = { "Game", "Off", "2x", "4x" };
        public static readonly string[] TexNames = { "Game", "Full", "Half", "Quarter" };

        /// <summary>
        /// Ensures the game's settings are recorded only once, before anything is changed.
        /// </summary>
        static bool saved;
        static float origShadow, origLod;
        static int origMsaa, origTex;

        static UniversalRenderPipelineAsset Urp => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        // the QualitySettings property moved between Unity versions
        static PropertyInfo TexProp => typeof(QualitySettings).GetProperty("globalTextureMipmapLimit",
            BindingFlags.Public | BindingFlags.Static)
            ?? typeof(QualitySettings).GetProperty("masterTextureLimit",
            BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// With no URP asset, the recorded values fall back to a shadow distance of 50 and MSAA of
        /// 1.
        /// </summary>
        static void Save()
        {
            if (saved) return;
            saved = true;
            UniversalRenderPipelineAsset a = Urp;
            origShadow = a != null ? a.shadowDistance : 50;
            origMsaa = a != null ? a.msaaSampleCount : 1;
            origLod = QualitySettings.lodBias;
            // If neither texture property exists, GetValue on null throws, and the recorded value
            // becomes 0.
            try { origTex = (int)TexProp.GetValue(null); } catch { origTex = 0; }
        }

        static string sig;
        static float nextParticles;

        public static void Tick()
        {
            Save();
            // re-apply only when a slider actually moved
            string s = $"{S.RenderScale.Value}|{S.ShadowMode.Value}|{S.Msaa.Value}|{S.TexQuality.Value}|{S.LodBias.Value}";
            // On the first Tick sig is null, so Apply always runs once.
            if (s != sig) { sig = s; Apply(); }

            // The repeated scan also hides particle renderers that appear later.
            if (Time.unscaledTime > nextParticles) { nextParticles = Time.unscaledTime + 3f; Particles(S.Particles.Value); }
        }

        static void Apply()
        {
            try { XRSettings.eyeTextureResolutionScale = S.RenderScale.Value; } catch { }

            UniversalRenderPipelineAsset asset = Urp;
            if (asset != null)
            {
                try
                {
                    // With a game shadow distance of 50, Low gives 20 and High gives 60; with 100,
                    // Low gives 40 and High stays 100.
                    switch (S.ShadowMode.Value)
                    {
                        case 1: asset.shadowDistance = 0f; break;
                        case 2: asset.shadowDistance = Mathf.Max(5f, origShadow * 0.4f); break;
                        case 3: asset.shadowDistance = Mathf.Max(origShadow, 60f); break;
                        default: asset.shadowDistance = origShadow; break;
                    }
                    int[] msaa = { origMsaa, 1, 2, 4 };
                    // Out-of-range values are clamped; 0 puts back the game's MSAA.
                    asset.msaaSampleCount = msaa[Mathf.Clamp(S.Msaa.Value, 0, 3)];
                }
                catch (Exception e) { Plugin.Log.LogWarning("URP settings: " + e.Message); }
            }

            try
            {
                // The texture limit drops 0, 1 or 2 mip levels, meaning full, half or quarter
                // resolution.
                int[] tex = { origTex, 0, 1, 2 };
                TexProp?.SetValue(null, tex[Mathf.Clamp(S.TexQuality.Value, 0, 3)]);
            }
            catch { }

            // A bias of 0.01 or less means Game and puts back the recorded bias.
            QualitySettings.lodBias = S.LodBias.Value > 0.01f ? S.LodBias.Value : origLod;
        }

        // remembers what it turned off so it can turn the same things back on instead
        // of guessing by name
        static readonly HashSet<ParticleSystemRenderer> hidden = new HashSet<ParticleSystemRenderer>();

        /// <summary>
        /// Re-enabling only touches renderers this code hid, skipping destroyed ones, so any the
        /// game had disabled stay off.
        /// </summary>
        static void Particles(bool on)
        {
            if (on)
            {
                foreach (ParticleSystemRenderer r in hidden) if (r != null) r.enabled = true;
                hidden.Clear();
            }
            else foreach (ParticleSystemRenderer r in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
                if (r.enabled) { r.enabled = false; hidden.Add(r); }
        }

        /// Four packaged presets.
        public static void ApplyPreset(int i)
        {
            // Indices outside 0 to 3 leave the settings unchanged.
            switch (i)
            {
                case 0: S.RenderScale.Value = 1f; S.ShadowMode.Value = 0; S.Msaa.Value = 0; S.TexQuality.Value = 0; S.LodBias.Value = 0f; S.Particles.Value = true; break;
                case 1: S.RenderScale.Value = 0.85f; S.ShadowMode.Value = 1; S.Msaa.Value = 1; S.TexQuality.Value = 2; S.LodBias.Value = 0.6f; S.Particles.Value = false; break;
                case 2: S.RenderScale.Value = 1f; S.ShadowMode.Value = 2; S.Msaa.Value = 2; S.TexQuality.Value = 1; S.LodBias.Value = 1f; S.Particles.Value = true; break;
                case 3: S.RenderScale.Value = 1.2f; S.ShadowMode.Value = 3; S.Msaa.Value = 3; S.TexQuality.Value = 1; S.LodBias.Value = 2f; S.Particles.Value = true; break;
            }
        }
    }
}
