/*
 * Connects the in-game look settings to ReShade by editing ReShade's ini files, writing preset
 * files and simulating key presses so ReShade loads them. Setup rewrites the GENERAL section of
 * each ini it finds so that two shortcut keys point at two live preset slots. Refresh reads the
 * ini back to decide whether that link is in place and which effect files exist. On each frame,
 * Update rebuilds the preset text from the current values, waits until it has stayed the same for
 * half a second, writes it into the slot not used last time and taps that slot's key. Build is the
 * single place that turns a Look into preset text, and both the live slots and SaveNamed use it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace TorriFen
{
    // Bridges this utility and the PC ReShade post-processor (a separate program).
    // One job: write its settings + tiny preset files into the game folder, and press the keys
    // ReShade already listens to. ReShade does all the rendering; we never touch the GPU pipeline.
    public class ReShadeLink : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the instance that woke most recently.
        /// </summary>
        public static ReShadeLink I;

        // The effects we drive, in the order they should run. Technique + source file + where you get them.
        public class Fx
        {
            public string Technique, File, Package;
            public Fx(string t, string f, string p) { Technique = t; File = f; Package = p; }
            public string Id => Technique + "@" + File;
        }
        /// <summary>
        /// Package is the name reported to the person when this file isn't found.
        /// </summary>
        public static readonly Fx Deband = new Fx("Deband", "Deband.fx", "Standard effects");
        public static readonly Fx Lightroom = new Fx("Lightroom", "qUINT_lightroom.fx", "qUINT");
        public static readonly Fx Bloom = new Fx("Bloom", "qUINT_bloom.fx", "qUINT");
        public static readonly Fx Cas = new Fx("ContrastAdaptiveSharpen", "CAS.fx", "SweetFX");
        /// <summary>
        /// This order is the run order written to TechniqueSorting and the order used when scanning
        /// and listing missing packages.
        /// </summary>
        public static readonly Fx[] Effects = { Deband, Lightroom, Bloom, Cas };
        /// <summary>
        /// MissingPackages is a comma-joined list of package names with duplicates removed, and it
        /// is empty when every file was found or ReShade isn't installed.
        /// </summary>
        public static string Status = "Checking...", MissingPackages = "";
        /// <summary>
        /// Effect file names found by ScanShaders, compared without regard to case.
        /// </summary>
        static readonly HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// False until the first scan, and while it is false Has treats every effect as present.
        /// </summary>
        static bool scanned;
        // ReShade builds its shader lists when it loads. After setup, the game needs one restart.
        public static bool needsRestart;

        // ---------------- paths ----------------

        public static string GameDir => Path.GetDirectoryName(Application.dataPath);
        /// <summary>
        /// Both inis sit in the game folder, one directory above Unity's data folder.
        /// </summary>
        public static string IniPath => Path.Combine(GameDir, "ReShade.ini");
        public static string VrIniPath => Path.Combine(GameDir, "ReShadeVR.ini");
        public static string PresetDir => Path.Combine(GameDir, "reshade-presets", "Elvomex");
        // Two slots: ReShade only switches when the path CHANGES, so we flip between them every edit.
        const byte SlotA = 0x82, SlotB = 0x83;
        /// <summary>
        /// Holds the same two keys as SlotA and SlotB written in decimal (130 and 131), each
        /// followed by three zeros. Refresh looks for this exact text to decide whether the link is
        /// in place.
        /// </summary>
        const string SlotKeys = "130,0,0,0,131,0,0,0";
        /// <summary>
        /// Absolute path that WritePreset writes to; RelSlot must name the same two files.
        /// </summary>
        static string SlotPath(bool b) => Path.Combine(PresetDir, b ? "ElvomexLiveB.ini" : "ElvomexLiveA.ini");
        /// <summary>
        /// Relative form written into ReShade's ini and resolved from the game folder; false means
        /// slot A and true means slot B.
        /// </summary>
        static string RelSlot(bool b) => ".\\reshade-presets\\Elvomex\\" + (b ? "ElvomexLiveB.ini" : "ElvomexLiveA.ini");

        /// <summary>
        /// True if either the desktop or the VR ini exists; it says nothing about whether Setup has
        /// run.
        /// </summary>
        public static bool Installed => File.Exists(IniPath) || File.Exists(VrIniPath);
        public static bool Linked { get; private set; }

        /// <summary>
        /// After a scan, only effects whose files were found pass this check.
        /// </summary>
        static bool Has(Fx f) => !scanned || found.Contains(f.File);

        // ---------------- looks ----------------

        public class Look
        {
            public string Name;
            /// <summary>
            /// Build clamps most values to -1..1 and Vibrance, Bloom, Sharpen and Vignette to 0..1.
            /// The Sharpen initializer only matters for a Look created without setting it.
            /// </summary>
            public float Vibrance, Saturation, Contrast, Exposure, Shadows, Highlights, Warmth, Bloom, Sharpen = 0.35f, Vignette;
        }

        /// <summary>
        /// The argument order matches the columns of the Looks table.
        /// </summary>
        static Look L(string n, float vib, float sat, float con, float exp, float sh, float hi, float warm, float bloom, float sharp, float vig)
            => new Look { Name = n, Vibrance = vib, Saturation = sat, Contrast = con, Exposure = exp, Shadows = sh, Highlights = hi, Warmth = warm, Bloom = bloom, Sharpen = sharp, Vignette = vig };

        /// <summary>
        /// Built-in looks offered to Apply. Each row follows L's argument order, and Noir's
        /// saturation of -1.00 is the lowest value Build lets through.
        /// </summary>
        public static readonly List<Look> Looks = new List<Look>
        {
            L("Natural",     0.25f,  0f,   0.10f, 0f, 0.05f, 0f,    0f,   0f,   0.35f, 0f),
            L("Vivid",       0.55f,  0.10f,0.25f, 0f, 0.10f,-0.05f, 0.05f,0.20f,0.45f, 0.10f),
            L("Cinematic",   0.10f, -0.15f,0.35f,-0.05f,-0.10f,0.10f, 0.20f,0.25f,0.30f, 0.35f),
            L("Golden hour", 0.35f,  0f,   0.15f, 0.05f, 0.05f,0.15f, 0.45f,0.45f,0.30f, 0.20f),
            L("Moonlight",   0f,    -0.25f,0.20f,-0.20f,-0.05f,0f,    -0.40f,0.30f,0.30f, 0.35f),
            L("Soft film",   0f,    -0.20f,-0.15f,0f,    0.20f,-0.10f, 0.15f,0.30f,0.20f, 0.20f),
            L("Noir",        0f,    -1.00f, 0.50f,0f,   -0.15f,0.10f, 0f,   0.15f,0.40f, 0.40f),
            L("Competitive", 0.30f,  0f,    0.05f, 0.10f, 0.30f,-0.05f,0f,   0f,   0.60f, 0f), // see everything
        };
        /// <summary>
        /// Returns a fresh snapshot of the settings on every call; Name here is always "Custom",
        /// whatever look was last applied.
        /// </summary>
        public static Look Current => new Look
        {
            Name = "Custom", Vibrance = S.RsVibrance.Value, Saturation = S.RsSaturation.Value, Contrast = S.RsContrast.Value,
            Exposure = S.RsExposure.Value, Shadows = S.RsShadows.Value, Highlights = S.RsHighlights.Value,
            Warmth = S.RsWarmth.Value, Bloom = S.RsBloom.Value, Sharpen = S.RsSharpen.Value, Vignette = S.RsVignette.Value,
        };

        public static void Apply(Look l)
        {
            // Each slider write fires the SettingChanged handler added in Awake, which renames the
            // look to Custom.
            S.RsVibrance.Value = l.Vibrance; S.RsSaturation.Value = l.Saturation; S.RsContrast.Value = l.Contrast;
            S.RsExposure.Value = l.Exposure; S.RsShadows.Value = l.Shadows; S.RsHighlights.Value = l.Highlights;
            S.RsWarmth.Value = l.Warmth; S.RsBloom.Value = l.Bloom; S.RsSharpen.Value = l.Sharpen; S.RsVignette.Value = l.Vignette;
            // Set after the sliders so that this name is the one that remains; setting it first
            // would leave it overwritten with Custom.
            S.RsLookName.Value = l.Name;
            // Turning the effect on makes the next Update build with techniques instead of an
            // empty list.
            if (!S.RsOn.Value) S.RsOn.Value = true;
            // The suffix names the step that is still missing: nothing when linked, setup when
            // ReShade is installed, otherwise installation.
            Toasts.Show("Look applied", l.Name + (Linked ? "" : Installed ? "  |  finish ReShade setup first" : "  |  install ReShade first"), "shaders");
        }

        // A moved slider makes the look "Custom"; Apply names its look after setting the values.
        static BepInEx.Configuration.ConfigEntryBase[] Sliders => new BepInEx.Configuration.ConfigEntryBase[] { S.RsVibrance, S.RsSaturation, S.RsContrast, S.RsExposure, S.RsShadows, S.RsHighlights, S.RsWarmth, S.RsVignette, S.RsBloom, S.RsSharpen };
        /// <summary>
        /// Refresh runs here so that Linked, Status and the effect scan are ready before the first
        /// Update. The handler checks the changed entry against the slider list, so other settings,
        /// such as the on switch, don't rename the look.
        /// </summary>
        void Awake() { I = this; Refresh(); S.File.SettingChanged += (s, a) => { if (Array.IndexOf(Sliders, a.ChangedSetting) >= 0) S.RsLookName.Value = "Custom"; }; }

        /// <summary>
        /// A Win32 call that injects a key event. Update sends a press, then about 0.06 s later a
        /// release with flag 0x0002 (key up).
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

        /// <summary>
        /// Recomputes Linked, the found-effect set, MissingPackages and Status from the files on
        /// disk; Setup calls it again after editing.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                if (!Installed) { Linked = false; Status = "ReShade not installed"; MissingPackages = ""; return; }
                // When both inis exist, the desktop one is read and only its text is checked.
                string ini = File.Exists(IniPath) ? File.ReadAllText(IniPath) : File.ReadAllText(VrIniPath);
                // Both the slot A file name and the exact key list written by Setup must be
                // present.
                Linked = ini.Contains("ElvomexLiveA.ini") && ini.Contains(SlotKeys);
                ScanShaders(ini);
                MissingPackages = string.Join(", ", Effects.Where(e => !found.Contains(e.File)).Select(e => e.Package).Distinct());
                // Missing packs take priority over the link state, so a linked install with a
                // missing effect still reports missing shader packs.
                Status = MissingPackages.Length > 0 ? "Missing shader packs" : Linked ? "Linked" : "Found - tap Set up";
            }
            catch (Exception e) { Status = "Can't read ReShade settings"; Plugin.Log.LogWarning("ReShade check: " + e.Message); }
        }

        // Finds which effect files exist in the shader folders ReShade searches (its own folder plus
        // every EffectSearchPaths entry in its settings).
        static void ScanShaders(string ini)
        {
            // Clearing first means an effect removed since the last scan drops out of the set.
            found.Clear();
            // The default folder is searched even when the ini lists no paths.
            var dirs = new List<string> { Path.Combine(GameDir, "reshade-shaders") };
            foreach (var raw in ini.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("EffectSearchPaths=", StringComparison.OrdinalIgnoreCase)) continue;
                // 18 is the length of "EffectSearchPaths=", so the rest of the line is the
                // comma-separated path list.
                foreach (var p in line.Substring(18).Split(','))
                {
                    // Strips quotes, the ** marker and trailing slashes; for example,
                    // ".\Shaders\**" in quotes becomes .\Shaders.
                    string d = p.Trim().Trim('"').Replace("**", "").TrimEnd('\\', '/');
                    if (d.Length == 0) continue;
                    // Relative entries are resolved against the game folder.
                    dirs.Add(Path.IsPathRooted(d) ? d : Path.GetFullPath(Path.Combine(GameDir, d)));
                }
            }
            // Distinct only removes folders spelled exactly alike.
            foreach (var dir in dirs.Distinct())
            {
                if (!Directory.Exists(dir)) continue;
                // Each folder is searched recursively, and an effect already found is not searched
                // for again.
                foreach (var e in Effects) if (!found.Contains(e.File) && Directory.GetFiles(dir, e.File, SearchOption.AllDirectories).Length > 0) found.Add(e.File);
            }
            // Set even when nothing was found, so from then on absent effects count as missing.
            scanned = true;
        }

        // One press does all of it. The person never opens a config file.
        public static void Setup()
        {
            try
            {
                // Must exist before the slot files are written.
                Directory.CreateDirectory(PresetDir);
                // Make both slots exist so either one is a valid target from the first frame.
                WritePreset(false, Current); WritePreset(true, Current);

                // Counts the ini files edited; zero means neither exists and no link was made.
                int done = 0;
                foreach (var path in new[] { IniPath, VrIniPath })
                {
                    if (!File.Exists(path)) continue;
                    // The backup is overwritten on each run, so it holds the state from just
                    // before the latest Setup.
                    File.Copy(path, path + ".elvomex-backup", true);
                    var lines = File.ReadAllLines(path).ToList();
                    SetKey(lines, "GENERAL", "PresetShortcutKeys", SlotKeys);         // 0x82 + 0x83, we press either
                    // The two paths are listed in the same order as the two keys.
                    SetKey(lines, "GENERAL", "PresetShortcutPaths", RelSlot(false) + "," + RelSlot(true));
                    SetKey(lines, "GENERAL", "PresetTransitionDuration", "400");      // smooth sliders, no pop
                    SetKey(lines, "GENERAL", "StartupPresetPath", RelSlot(false));    // so it's never blank on launch
                    // Every other line is written back as it was read, so only these four keys
                    // change.
                    File.WriteAllLines(path, lines);
                    done++;
                }
                // Re-reads the ini just written, so Linked becomes true if the edit worked.
                Refresh();
                Toasts.Show(done > 0 ? "ReShade linked" : "ReShade settings not found",
                    done > 0 ? "Restart Gorilla Tag once to finish" : "Open the ReShade overlay once, then try again",
                    done > 0 ? "check" : "alerts");
                // While this is true, Update returns before building or pressing anything.
                needsRestart = done > 0;
            }
            catch (Exception e) { Toasts.Show("ReShade setup failed", e.Message, "alerts"); }
        }

        /// <summary>
        /// Sets one key=value inside a section of an ini held as a list of lines. For example, with
        /// no [GENERAL] header, the list becomes "[GENERAL]", then "key=value", then the old lines.
        /// </summary>
        static void SetKey(List<string> lines, string section, string key, string value)
        {
            int s = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (s < 0) { lines.Insert(0, "[" + section + "]"); s = 0; }
            // The section ends at the next header line or at the end of the list.
            int e = lines.FindIndex(s + 1, l => l.TrimStart().StartsWith("["));
            if (e < 0) e = lines.Count;
            for (int i = s + 1; i < e; i++)
                if (lines[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) { lines[i] = key + "=" + value; return; }
            // A new key goes directly below the header, not at the end of the section.
            lines.Insert(s + 1, key + "=" + value);
        }

        // ---------------- preset (the part the GPU reads) ----------------

        static string F(float v) => v.ToString("0.000000", CultureInfo.InvariantCulture);
        /// <summary>
        /// Clamps to -1..1 by default; the 0..1 calls are for settings with no negative side.
        /// </summary>
        static float C(float v, float a = -1f, float b = 1f) => Mathf.Clamp(v, a, b);

        /// <summary>
        /// Returns the full preset text. When off is true, Techniques is left empty but every
        /// section is still written.
        /// </summary>
        public static string Build(Look l, bool off = false)
        {
            var usedTechniques = new List<string>();
            if (!off)
            {
                // Deband follows its own toggle, while Lightroom runs whenever its file is
                // available.
                if (S.RsDeband.Value && Has(Deband)) usedTechniques.Add(Deband.Id);
                if (Has(Lightroom)) usedTechniques.Add(Lightroom.Id);
                // A Bloom or Sharpen value of 0.01 or less leaves that technique out.
                if (l.Bloom > 0.01f && Has(Bloom)) usedTechniques.Add(Bloom.Id);
                if (l.Sharpen > 0.01f && Has(Cas)) usedTechniques.Add(Cas.Id);
            }

            string vigShow = "0";
            // A negative vignette counts as none. For example, 0.35 gives an inner radius of 0.61,
            // an outer radius of 1.7075 and an amount of 0.2975.
            float vigAmt = Mathf.Clamp01(l.Vignette);
            bool vigOn = vigAmt > 0.01f;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("PreprocessorDefinitions=");
            sb.AppendLine("Techniques=" + string.Join(",", usedTechniques));
            // Lists every effect in Effects order, used or not.
            sb.AppendLine("TechniqueSorting=" + string.Join(",", Effects.Select(e => e.Id)));
            sb.AppendLine();
            // Deband smooths the banding you see on flat colored walls and gradients.
            // Weber + standard deviation are both on; depth buffer off makes it work where ReShade
            // can't read the game's depth.
            sb.AppendLine("[Deband.fx]");
            sb.AppendLine("enable_weber=1");
            sb.AppendLine("enable_sdeviation=1");
            sb.AppendLine("enable_depthbuffer=0");
            sb.AppendLine("range=24.000000");
            sb.AppendLine("iterations=1");
            sb.AppendLine();
            sb.AppendLine("[qUINT_lightroom.fx]");
            sb.AppendLine("LIGHTROOM_ENABLE_LUT=0");
            sb.AppendLine("LIGHTROOM_ENABLE_CURVE_DISPLAY=0");
            sb.AppendLine("LIGHTROOM_ENABLE_CLIPPING_DISPLAY=0");
            sb.AppendLine("LIGHTROOM_GLOBAL_BLACK_LEVEL=0.000000");
            sb.AppendLine("LIGHTROOM_GLOBAL_WHITE_LEVEL=255.000000");
            // Values are scaled down before writing; for example, an exposure of 0.5 becomes
            // 0.300000.
            sb.AppendLine("LIGHTROOM_GLOBAL_EXPOSURE=" + F(C(l.Exposure) * 0.6f));
            sb.AppendLine("LIGHTROOM_GLOBAL_GAMMA=0.000000");
            // The blacks and whites curves get half the weight of the shadows and highlights
            // curves.
            sb.AppendLine("LIGHTROOM_GLOBAL_BLACKS_CURVE=" + F(C(l.Shadows) * 0.25f));
            sb.AppendLine("LIGHTROOM_GLOBAL_SHADOWS_CURVE=" + F(C(l.Shadows) * 0.5f));
            sb.AppendLine("LIGHTROOM_GLOBAL_MIDTONES_CURVE=0.000000");
            sb.AppendLine("LIGHTROOM_GLOBAL_HIGHLIGHTS_CURVE=" + F(C(l.Highlights) * 0.5f));
            sb.AppendLine("LIGHTROOM_GLOBAL_WHITES_CURVE=" + F(C(l.Highlights) * 0.25f));
            sb.AppendLine("LIGHTROOM_GLOBAL_CONTRAST=" + F(C(l.Contrast) * 0.6f));
            sb.AppendLine("LIGHTROOM_GLOBAL_SATURATION=" + F(C(l.Saturation)));
            // Vibrance is clamped at 0, so a negative vibrance setting writes 0.
            sb.AppendLine("LIGHTROOM_GLOBAL_VIBRANCE=" + F(C(l.Vibrance, 0f, 1f) * 0.6f));
            sb.AppendLine("LIGHTROOM_GLOBAL_TEMPERATURE=" + F(C(l.Warmth) * 0.12f));
            sb.AppendLine("LIGHTROOM_GLOBAL_TINT=0.000000");
            sb.AppendLine("LIGHTROOM_ENABLE_VIGNETTE=" + (vigOn ? "1" : "0"));
            sb.AppendLine("LIGHTROOM_VIGNETTE_SHOW_RADII=" + vigShow);
            sb.AppendLine("LIGHTROOM_VIGNETTE_OFFS=0.000000,0.000000");
            // Both radii shrink as the vignette grows, from 0.75 and 1.9 at zero to 0.35 and 1.35
            // at full.
            sb.AppendLine("LIGHTROOM_VIGNETTE_RADIUS_INNER=" + F(Mathf.Lerp(0.75f, 0.35f, vigAmt)));
            sb.AppendLine("LIGHTROOM_VIGNETTE_RADIUS_OUTER=" + F(Mathf.Lerp(1.9f, 1.35f, vigAmt)));
            sb.AppendLine("LIGHTROOM_VIGNETTE_WIDTH=0.000000");
            sb.AppendLine("LIGHTROOM_VIGNETTE_HEIGHT=0.000000");
            sb.AppendLine("LIGHTROOM_VIGNETTE_AMOUNT=" + F(vigAmt * 0.85f));
            sb.AppendLine("LIGHTROOM_VIGNETTE_CURVE=1.600000");
            sb.AppendLine("LIGHTROOM_VIGNETTE_COLOR=0.000000,0.000000,0.000000");
            sb.AppendLine("LIGHTROOM_VIGNETTE_BLEND_MODE=0");
            sb.AppendLine();
            sb.AppendLine("[qUINT_bloom.fx]");
            // A bloom of 0.45 (Golden hour) gives 0.630000.
            sb.AppendLine("BLOOM_INTENSITY=" + F(C(l.Bloom, 0, 1) * 1.4f));
            sb.AppendLine("BLOOM_CURVE=2.500000");
            sb.AppendLine("BLOOM_SAT=1.200000");
            sb.AppendLine("BLOOM_DIRT=0.000000");
            sb.AppendLine("BLOOM_ADAPT_STRENGTH=0.000000");
            sb.AppendLine("BLOOM_ADAPT_EXPOSURE=0.000000");
            sb.AppendLine("BLOOM_ADAPT_MODE=0");
            sb.AppendLine("BLOOM_TONEMAP_COMPRESSION=4.000000");
            sb.AppendLine();
            sb.AppendLine("[CAS.fx]");
            sb.AppendLine("Contrast=0.000000");
            sb.AppendLine("Sharpening=" + F(C(l.Sharpen, 0f, 1f)));
            return sb.ToString();
        }

        // Saves the current look as its own named preset file next to the live slots.
        public static void SaveNamed(string name)
        {
            try
            {
                Directory.CreateDirectory(PresetDir);
                // Keeps only letters, digits, spaces and hyphens; for example, "Dusk/v2!" becomes
                // "Duskv2".
                string safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
                if (safe.Length == 0) safe = "My look";
                // Off is left false, so the saved file lists its techniques even when the live
                // effect is turned off. A file with the same name is replaced.
                File.WriteAllText(Path.Combine(PresetDir, safe + ".ini"), Build(Current));
                Toasts.Show("Preset saved", safe + ".ini is in reshade-presets/Elvomex", "check");
            }
            catch (Exception e) { Toasts.Show("Couldn't save", e.Message, "alerts"); }
        }

        // ---------------- press the key ----------------

        float changedAt = -1f, keyUpAt = -1f;

        // When the settings stay unchanged for half a second, write the other slot and press its key.
        void Update()
        {
            // Releases the key pressed on an earlier frame, ahead of the Linked check, so the
            // release still happens after that state changes. Errors from the call are ignored.
            if (keyUpAt > 0f && Time.unscaledTime >= keyUpAt) { try { keybd_event(heldKey, 0, 0x0002, UIntPtr.Zero); } catch { } keyUpAt = -1f; }
            if (!Linked || needsRestart) return;

            var want = Current;
            // The built text serves as the change signature: any difference in values, in the on
            // switch or in which effects are found restarts the wait.
            string built = Build(want, !S.RsOn.Value);
            // Happens once, more than 8 s of unscaled time after start, and only while linked.
            if (!startupSent && Time.unscaledTime > 8f)
            {
                // A few seconds after launch, send the current preset once more.
                startupSent = true;
                // Clearing sig makes the comparison below fail, which restarts the wait and leads
                // to one more push.
                sig = null;
            }
            if (built != sig) { sig = built; changedAt = Time.unscaledTime; pressed = false; }
            // Pushes only after 0.5 s without change. Pressed stops the same text from being
            // pushed twice, and changedAt <= 0 covers the time before any change is seen.
            if (pressed || changedAt <= 0f || Time.unscaledTime - changedAt <= 0.5f) return;
            pressed = true;

            try
            {
                // Flipped before writing, so each push targets the slot that the previous push did
                // not use.
                useB = !useB;
                WritePreset(useB, want);
                byte key = useB ? SlotB : SlotA;
                // Stored so that the release lifts this same key.
                heldKey = key;
                keybd_event(key, 0, 0, UIntPtr.Zero);
                keyUpAt = Time.unscaledTime + 0.06f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("ReShade push: " + e.Message); }
        }
        /// <summary>
        /// Holds the last built text, the slot in use and whether that text has been pushed.
        /// </summary>
        string sig; bool useB, pressed;
        byte heldKey;

        // Set once the preset has been re-sent after launch.
        bool startupSent;

        // Write a self-contained preset: every technique we use plus everything we set, so nothing of the
        // person's own ReShade look is involved. Techniques is the list ReShade actually runs, in order.
        static void WritePreset(bool slotB, Look l) { File.WriteAllText(SlotPath(slotB), Build(l, !S.RsOn.Value)); }
    }
}
