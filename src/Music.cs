/*
 * Plays audio files from a config folder through one AudioSource and moves on to another track
 * when one finishes; it also holds helpers for screenshots, config profiles, a currency balance
 * and a wishlist. Music keeps a static instance I, set in Awake, and its static members read
 * through it. PlayIndex wraps the index, cancels any pending load and starts the Load coroutine.
 * Load streams the file, swaps the clip and shows a toast. Update applies the volume each frame
 * and calls Next once a clip has ended. The profile helpers copy the live config file to and from
 * a profiles folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace TorriFen
{
    // Background music player. Drop .mp3 / .wav / .ogg files into
    // BepInEx/config/ElvomexMusic/ and play them in game. When a track ends the next one starts,
    // in order or shuffled, and a "Now playing" toast is shown. The spectrum is exposed for visualizers.
    public class Music : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; every static member checks it for null, so calls made before the component
        /// exists do nothing or return defaults.
        /// </summary>
        public static Music I;
        AudioSource src;
        /// <summary>
        /// Cached list refreshed on each Tracks read; index points into it, so a rescan that adds
        /// or removes files can change which track index names.
        /// </summary>
        List<string> files = new List<string>();
        /// <summary>
        /// -1 means nothing has been chosen yet: Current shows "-" and PlayPause starts from 0.
        /// </summary>
        int index = -1;
        /// <summary>
        /// These flags keep Update from treating a paused source or one still loading a file as a
        /// finished track.
        /// </summary>
        bool paused, loading;
        /// <summary>
        /// Holds the running Load so PlayIndex and Stop can dispose it.
        /// </summary>
        IEnumerator loader;
        public static string Folder => Path.Combine(Paths.ConfigPath, "ElvomexMusic");

        void Awake()
        {
            I = this;
            src = gameObject.AddComponent<AudioSource>();
            // spatialBlend 0 makes the sound 2D, and looping is off so Update can detect the end
            // of a clip.
            src.playOnAwake = false; src.spatialBlend = 0f; src.loop = false;
            // A failure is ignored; Tracks then falls into its catch and returns the previous
            // list.
            try { Directory.CreateDirectory(Folder); } catch { }
        }

        public static List<string> Tracks
        {
            get
            {
                if (I == null) return new List<string>();
                try
                {
                    // Sorted by full path so play order stays stable; if GetFiles throws, the old
                    // list is kept.
                    I.files = Directory.GetFiles(Folder)
                        .Where(f => { string e = Path.GetExtension(f).ToLower(); return e == ".mp3" || e == ".ogg" || e == ".wav"; })
                        .OrderBy(f => f).ToList();
                }
                catch { }
                return I.files;
            }
        }

        /// <summary>
        /// The bounds check covers a list that shrank after a rescan.
        /// </summary>
        public static string Current => I != null && I.index >= 0 && I.index < I.files.Count
            ? Path.GetFileNameWithoutExtension(I.files[I.index]) : "-";
        public static bool Playing => I != null && I.src.isPlaying;
        public static string Progress => I == null || I.src.clip == null ? "" : Tracker.Fmt(I.src.time) + " / " + Tracker.Fmt(I.src.clip.length);

        public static void PlayIndex(int i)
        {
            if (I == null) return;
            var list = Tracks;
            if (list.Count == 0) { Status = "No songs in ElvomexMusic folder"; return; }
            // The double modulo also wraps negative values: with 5 tracks, i = -1 gives ((-1 % 5)
            // + 5) % 5 = 4, and i = 5 gives 0.
            I.index = ((i % list.Count) + list.Count) % list.Count;
            // Stopping running coroutines drops an earlier Load still in flight, so a slow file
            // can't start after a newer pick; disposing it runs its using block and frees its
            // web request.
            I.StopAllCoroutines();
            (I.loader as IDisposable)?.Dispose();
            I.StartCoroutine(I.loader = I.Load(list[I.index]));
        }

        public static void PlayPause()
        {
            if (I == null) return;
            // No clip is loaded yet, or one was removed by Stop, so playback starts at the current
            // index, or at 0 if none was chosen.
            if (I.src.clip == null) { PlayIndex(Math.Max(0, I.index)); return; }
            if (I.src.isPlaying) { I.src.Pause(); I.paused = true; Status = "Paused"; }
            else { I.src.UnPause(); I.paused = false; Status = "Playing"; }
        }

        public static void Next()
        {
            if (I == null) return;
            // Shuffle can pick the same track again; Math.Max(1, ...) keeps Range's upper bound
            // above 0 on an empty folder, a case PlayIndex then reports.
            PlayIndex(S.MusicShuffle.Value ? UnityEngine.Random.Range(0, Math.Max(1, Tracks.Count)) : I.index + 1);
        }

        public static void Prev() { if (I != null) PlayIndex(I.index - 1); }

        public static void Stop()
        {
            if (I == null) return;
            // A track still loading is dropped too, so it can't start after the stop.
            I.StopAllCoroutines(); (I.loader as IDisposable)?.Dispose();
            // Destroying the clip frees its audio data; a null clip also makes Update skip
            // auto-advance.
            I.src.Stop(); if (I.src.clip != null) Destroy(I.src.clip); I.src.clip = null; I.paused = false; Status = "Stopped";
        }

        IEnumerator Load(string path)
        {
            loading = true; Status = "Loading...";
            string ext = Path.GetExtension(path).ToLower();
            // Any extension other than .wav or .ogg is loaded as MPEG.
            var type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
            // AbsoluteUri turns the local path into a file URI that the web request accepts.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                // Cleared once the request completes, whether or not it succeeded.
                loading = false;
                if (req.result != UnityWebRequest.Result.Success) { Status = "Couldn't load: " + req.error; yield break; }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                // The old clip is destroyed before being replaced; the inequality check avoids
                // destroying the clip that was just loaded.
                if (src.clip != null && src.clip != clip) Destroy(src.clip);
                src.clip = clip; src.Play(); paused = false; Status = "Playing";
                Toasts.Show("Now playing", Path.GetFileNameWithoutExtension(path), "music");
            }
        }

        public static bool Spectrum(float[] buf)
        {
            // Returns false while paused or stopped, so callers can skip drawing.
            if (I == null || !I.src.isPlaying) return false;
            // Fills buf from channel 0; Unity requires its length to be a power of two from 64 to
            // 8192.
            I.src.GetSpectrumData(buf, 0, FFTWindow.BlackmanHarris);
            return true;
        }

        void Update()
        {
            src.volume = S.MusicVol.Value;
            // A non-looping clip that has ended is not playing and has time 0. paused rules out a
            // user pause, loading rules out a fetch in progress, and Stop leaves the clip null.
            if (!loading && !paused && src.clip != null && !src.isPlaying && src.time == 0f) Next();
        }

        public static string Status = "Stopped";
    }

    // The extras bundle: screenshots, config profiles, Shiny Rocks balance and wishlist.
    public static class ToolsKit
    {
        // ---- Screenshots ---------------------------------------------
        public static int Shots;
        public static string ShotFolder => Path.Combine(Paths.ConfigPath, "ElvomexScreenshots");

        public static void Screenshot()
        {
            try
            {
                // Counted even if the capture below throws.
                Shots++;
                Directory.CreateDirectory(ShotFolder);
                // The timestamp is to the second, so two shots taken in the same second get the
                // same name.
                string file = Path.Combine(ShotFolder, "elvomex_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
                ScreenCapture.CaptureScreenshot(file);
                if (Sounds.I) Sounds.I.Play(Sounds.I.Shutter, 0.6f);
                Toasts.Show("Screenshot saved", Path.GetFileName(file), "shot");
            }
            catch (Exception e) { Toasts.Show("Screenshot failed", e.Message, "shot", "#F87171", true); }
        }

        // ---- Config profiles -----------------------------------------
        public static string ProfileFolder => Path.Combine(Paths.ConfigPath, "ElvomexProfiles");

        public static List<string> Profiles
        {
            get
            {
                // The folder is created on each read so later copies into it succeed; names are
                // returned without .cfg and sorted.
                try { Directory.CreateDirectory(ProfileFolder); return Directory.GetFiles(ProfileFolder, "*.cfg").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x).ToList(); }
                catch { return new List<string>(); }
            }
        }

        public static void SaveProfile()
        {
            try
            {
                // Writes the in-memory settings to disk first so the copy holds current values.
                S.File.Save();
                var names = Profiles;
                // Picks the lowest free number: with "Profile #1" and "Profile #3" saved, n
                // becomes 2.
                int n = 1; while (names.Contains("Profile #" + n)) n++;
                File.Copy(S.File.ConfigFilePath, Path.Combine(ProfileFolder, "Profile #" + n + ".cfg"), true);
                Toasts.Show("Profile saved", "Profile #" + n, "star", null, true);
            }
            catch (Exception e) { Toasts.Show("Save failed", e.Message, "star", "#F87171", true); }
        }

        public static void LoadProfile(string name)
        {
            try
            {
                // Overwrites the live config; Reload then reads it into the entries, and only
                // after that does Refresh show the new values.
                File.Copy(Path.Combine(ProfileFolder, name + ".cfg"), S.File.ConfigFilePath, true);
                S.File.Reload();
                ElvomexMenu.Refresh();
                Toasts.Show("Profile loaded", name, "star", null, true);
            }
            catch (Exception e) { Toasts.Show("Load failed", e.Message, "star", "#F87171", true); }
        }

        public static void DeleteProfile(string name)
        {
            // A missing file or I/O error is ignored without a message.
            try { File.Delete(Path.Combine(ProfileFolder, name + ".cfg")); } catch { }
        }

        // ---- Shiny Rocks wallet (SDK reflection) + wishlist ----------
        public static int ShinyRocks => Reflect.Get<int>(Cosmetics.Controller, "currencyBalance", -1);

        /// <summary>
        /// Empty segments are dropped, so a null or empty setting yields an empty list.
        /// </summary>
        public static List<string> Wishlist =>
            (S.Wishlist.Value ?? "").Split(';').Where(x => x.Length > 0).ToList();

        public static bool Wished(string id) => Wishlist.Contains(id);

        public static void ToggleWish(string id)
        {
            var w = Wishlist;
            // Remove returns false when id is absent, so the call adds or removes it.
            if (!w.Remove(id)) w.Add(id);
            S.Wishlist.Value = string.Join(";", w);
        }

        /// <summary>
        /// Sums the cost of wished items that are found by id and not owned; ids that aren't found
        /// are skipped.
        /// </summary>
        public static int WishTotal =>
            Wishlist.Select(Cosmetics.ById).Where(c => c != null && !c.Owned).Sum(c => c.Cost);
    }
}
