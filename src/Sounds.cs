namespace TorriFen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using BepInEx;
    using UnityEngine;
    using UnityEngine.Networking;
    using Random = UnityEngine.Random;

    /// <summary>Click and haptic sounds. Click packs come from .wav files embedded in the plugin; audio files dropped into Config\ElvomexSounds make up the custom pack.</summary>
    public class Sounds : MonoBehaviour
    {
        public static Sounds I;
        private AudioSource src;
        private readonly List<AudioClip> custom = new List<AudioClip>();
        /// <summary>
        /// The index matches the SoundPack setting: 0 is the game's own hand tap, 6 is the custom
        /// folder and 7 is silent. PackFiles holds resource names for indices 0-5, and index 0 is
        /// null because the game tap uses no file.
        /// </summary>
        public static readonly string[] Packs = { "Game tap", "Soft", "Click", "Switch", "Tick", "Glass", "Custom folder", "Silent" };
        private static readonly string[] PackFiles = { null, "soft", "click", "switch", "tick", "glass" };
        /// <summary>
        /// Names follow HapticPattern values 0-4, as handled in Buzz.
        /// </summary>
        public static readonly string[] Haptics = { "Tap", "Double", "Soft", "Strong", "Buzz" };
        public static string Folder => Path.Combine(Paths.ConfigPath, "ElvomexSounds");

        private void Awake()
        {
            I = this;
            src = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the source 2D, so clicks play at full volume wherever the
            // object is.
            src.playOnAwake = false; src.spatialBlend = 0f;
            // If this fails, LoadCustom simply ends when it cannot list the folder.
            try { Directory.CreateDirectory(Folder); } catch { }
            StartCoroutine(LoadCustom());
        }

        /// <summary>
        /// Requests run one after another, and each clip is added as it finishes, so CustomCount
        /// can grow over the first frames. Failed loads are skipped.
        /// </summary>
        private IEnumerator LoadCustom()
        {
            string[] files;
            try { files = Directory.GetFiles(Folder); } catch { yield break; }
            foreach (string f in files)
            {
                string ext = Path.GetExtension(f).ToLower();
                AudioType type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN) continue;
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(f).AbsoluteUri, type))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) custom.Add(DownloadHandlerAudioClip.GetContent(req));
                }
            }
        }

        /// <summary>
        /// Keys ignore case, so Get("Shutter") and Get("shutter") find the same clip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> builtIn = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This flag is set before decoding starts, so a load that throws part way through is not
        /// retried.
        /// </summary>
        private static bool loadedBuiltIn;

        /// <summary>Returns a built-in clip by name, from the embedded .wav resources or a same-named .wav in the sounds folder.</summary>
        public static AudioClip Get(string name)
        {
            if (!loadedBuiltIn) LoadBuiltIn();
            return builtIn.TryGetValue(name, out var c) ? c : null;
        }

        private static void LoadBuiltIn()
        {
            loadedBuiltIn = true;
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        // For example, the resource "Plugin.Sounds.click.wav" becomes
                        // "Plugin.Sounds.click" and then "click".
                        string name = res.Substring(0, res.Length - 4); // strip .wav
                        name = name.Substring(name.LastIndexOf('.') + 1); // keep just the file name
                        AudioClip clip = Wav(ms.ToArray(), name);
                        if (clip != null) builtIn[name] = clip;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Sound {res}: {e.Message}"); }
            }
            // Loose .wav files dropped into the folder come last, so they overrule anything built in.
            try
            {
                foreach (string f in Directory.GetFiles(Folder, "*.wav"))
                {
                    try
                    {
                        AudioClip clip = Wav(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f));
                        // A loose file only replaces a name that already exists; files with new
                        // names are not added.
                        if (clip != null && builtIn.ContainsKey(clip.name)) builtIn[clip.name] = clip;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Sound {f}: {e.Message}"); }
                }
            }
            catch { }
        }

        /// <summary>Reads a WAV - 8, 16 and 24-bit PCM - into an AudioClip.</summary>
        private static AudioClip Wav(byte[] b, string name)
        {
            // Rejects files under 44 bytes and files that do not start with the RIFF/WAVE marker
            // letters.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[8] != 'W') return null;
            // p starts at 12 to skip the RIFF id, size and WAVE tag. The defaults apply if no fmt
            // chunk appears before data.
            int channels = 1, rate = 44100, bits = 16, p = 12, dataStart = -1, dataLen = 0;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    if (BitConverter.ToInt16(b, p + 8) != 1) return null; // PCM only
                    // Per the WAV layout, the fmt body holds channel count at offset 2, sample
                    // rate at 4 and bits per sample at 14, measured from the chunk's start plus 8.
                    channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data") { dataStart = p + 8; dataLen = Math.Min(len, b.Length - (p + 8)); break; }
                // Chunks are padded to even length. For example, a chunk with len 17 advances p by
                // 8 + 17 + 1 = 26.
                p += 8 + len + (len & 1);
            }
            if (dataStart < 0 || channels < 1 || bits != 8 && bits != 16 && bits != 24) return null;
            // Only 8, 16 and 24-bit samples get this far; 16-bit is read by the default case.
            int bytesPerSample = bits / 8, frames = dataLen / (bytesPerSample * channels);
            // For example, 1000 data bytes of 16-bit stereo give 1000 / (2 * 2) = 250 frames and
            // 500 floats.
            if (frames <= 0) return null;
            float[] data = new float[frames * channels];
            for (int i = 0; i < data.Length; i++)
            {
                // Samples are interleaved across channels, so the flat float index maps straight
                // onto byte offsets.
                int o = dataStart + i * bytesPerSample;
                switch (bits)
                {
                    // 8-bit PCM is unsigned and centered on 128, so 0 maps to -1.0 and 255 to
                    // about 0.992.
                    case 8: data[i] = (b[o] - 128) / 128f; break;
                    // The three little-endian bytes fill the top of an int, and the arithmetic
                    // shift right by 8 restores the sign. For example, bytes 00 00 80 give
                    // -8388608, which is -1.0.
                    case 24: data[i] = (((b[o] << 8) | (b[o + 1] << 16) | (b[o + 2] << 24)) >> 8) / 8388608f; break;
                    default: data[i] = BitConverter.ToInt16(b, o) / 32768f; break;
                }
            }
            // The clip is created non-streamed, so all samples sit in memory after SetData.
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// PlayOneShot lets overlapping clicks sound together on the one source.
        /// </summary>
        public void Play(AudioClip c, float vol = 1f) { if (c != null) src.PlayOneShot(c, vol); }

        /// <summary>Plays a named built-in clip from anywhere; with always set it plays even when sounds are off.</summary>
        public static void Play(string name, float vol = 0.6f, bool always = false)
        {
            if (I == null || !always && (!S.Sounds.Value || S.SoundPack.Value == 7)) return; // 7 = Silent
            // Click leaves a random pitch on the shared source, so it is reset here.
            I.src.pitch = 1f;
            I.Play(Get(name), vol);
        }

        public AudioClip Shutter => Get("shutter");
        public AudioClip Chime => Get("alert");

        /// <summary>One tick of the menu, in the chosen click pack.</summary>
        public static void Click(bool left)
        {
            if (!S.Sounds.Value || I == null) return;
            int pack = S.SoundPack.Value;
            // Pack 0 asks the game's rig to play its own hand-tap sound at volume 0.06; any
            // failure is swallowed.
            if (pack == 0) { try { Reflect.Call(G.T.offlineVRRig, null, "PlayHandTapLocal", new object[] { S.ClickSound.Value, left, .06f }); } catch { } return; } // game tap
            if (pack == 7) return; // silent
            // A random loaded clip is played. Nothing plays while the folder is empty or still
            // loading.
            if (pack == 6) { if (I.custom.Count > 0) I.Play(I.custom[Random.Range(0, I.custom.Count)], .6f); return; } // custom folder
            if (pack < 0 || pack >= PackFiles.Length) return;
            // A pitch shift of up to 3% each way keeps repeated clicks from sounding identical.
            I.src.pitch = Random.Range(.97f, 1.03f);
            I.Play(Get(PackFiles[pack]), .5f);
        }

        /// <summary>A click on the pointer hand, the one not holding the menu.</summary>
        public static void Click() => Click(S.MenuHand.Value != 0);

        public static int CustomCount => I == null ? 0 : I.custom.Count;

        /// <summary>A haptic buzz on the given hand, in the chosen pattern.</summary>
        public static void Buzz(bool left)
        {
            if (!S.Haptics.Value || I == null) return;
            switch (S.HapticPattern.Value)
            {
                case 1: // double tap
                    // The second pulse is scheduled through a coroutine on the instance, 0.08 s
                    // after the first.
                    G.Buzz(left, .12f, .03f); I.StartCoroutine(Later(.08f, () => G.Buzz(left, .12f, .03f))); break;
                case 2: G.Buzz(left, .05f, .05f); break; // soft
                case 3: G.Buzz(left, .35f, .05f); break; // strong
                case 4: G.Buzz(left, .18f, .14f); break; // long buzz
                default: G.Buzz(left, .12f, .035f); break;
            }
        }

        /// <summary>
        /// Realtime waiting ignores Time.timeScale, so the delay holds even when game time is
        /// slowed or paused.
        /// </summary>
        private static IEnumerator Later(float t, Action a) { yield return new WaitForSecondsRealtime(t); a(); }
    }
}
