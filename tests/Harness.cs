using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TorriFen.Tests
{
    /// <summary>Starts the plug-in the way BepInEx and the game do: fresh scene, fresh config folder, Plugin added.</summary>
    public static class Game
    {
        public static string Root;

        // The plug-in keeps much static state; each test starts as a fresh process would.
        static List<(FieldInfo f, object v)> initial;
        static List<object> emptied;

        static void FreshStatics()
        {
            var fields = typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => { RuntimeHelpers.RunClassConstructor(t.TypeHandle); return t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); })
                .Where(f => !f.IsLiteral && !f.Name.Contains("<>")).ToList();
            if (initial == null)
            {
                initial = fields.Where(f => !f.IsInitOnly).Select(f => (f, f.GetValue(null))).ToList();
                emptied = fields.Select(f => f.GetValue(null)).Where(v => v is ICollection c && c.Count == 0).ToList();
                return;
            }
            foreach (var (f, v) in initial) f.SetValue(null, v);
            foreach (var c in emptied) c.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(c, null);
        }

        public static Plugin Start()
        {
            FreshStatics();
            Driver.Reset();
            Driver.Exceptions.Clear();
            BepInEx.Logging.ManualLogSource.Errors.Clear();
            License.Now = License.State.NoKey;
            GUIUtility.systemCopyBuffer = "";
            Root = Path.Combine(Path.GetTempPath(), "tum-tests", Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Root);
            Application.dataPath = Path.Combine(Root, "Gorilla Tag_Data");
            Application.persistentDataPath = Path.Combine(Root, "persistent");
            GameScene.Create();
            var go = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(go);
            var p = go.AddComponent<Plugin>();
            Driver.Frame();
            return p;
        }

        /// <summary>Starts behind both gates, as a test may: terms accepted, licence state set by the test itself.</summary>
        public static Plugin Unlocked()
        {
            var p = Start();
            S.TermsAccepted.Value = true;
            License.TermsRev.Value = Consent.Rev;
            License.Now = License.State.Valid;
            S.TourDone.Value = true;                       // a returning player: the first-run tour is done
            Driver.Frames(2);
            return p;
        }

        /// <summary>The names of the clips the menu's sounds played, in order (the audio stand-in records them).</summary>
        public static List<string> Played() => Sounds.I.GetComponents<AudioSource>().SelectMany(a => a.OneShots).Select(o => o.clip.name).ToList();

        /// <summary>No exception reached the frame loop and no error was logged.</summary>
        public static void NoErrors() => Assert(Driver.Exceptions.Count == 0 && BepInEx.Logging.ManualLogSource.Errors.Count == 0,
            string.Join("\n", Driver.Exceptions.Select(e => e.ToString()).Concat(BepInEx.Logging.ManualLogSource.Errors)));

        private static void Assert(bool ok, string why) { if (!ok) throw new Xunit.Sdk.XunitException(why); }
    }
}

namespace TorriFen.Tests
{
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine.InputSystem;

    /// <summary>Uses the hand menu as a player does: opens it, reads its texts and touches them with the pointer finger.</summary>
    public static class Menu
    {
        public static void Open()
        {
            if (Visible().Any()) return;
            Key(UnityEngine.InputSystem.Key.Tab);
            Driver.Frames(30);
        }

        public static void Key(Key k)
        {
            Keyboard.current.Set(k, true); Driver.Frame();
            Keyboard.current.Set(k, false); Driver.Frame();
        }

        public static void Tab(string name)
        {
            Open();
            ElvomexMenu.SetTab(Array.FindIndex(Tabs.All, t => t.Name == name));
            Driver.Frames(2);
        }

        public static IEnumerable<TMP_Text> Visible() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == "EldeRa" && !string.IsNullOrWhiteSpace(t.text));

        public static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");

        public static List<string> Texts() => Visible().Select(t => Plain(t.text)).ToList();

        public static bool Shows(string words) => Find(words) != null;

        static TMP_Text Find(string words) => Visible().Where(t => Plain(t.text).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => t.text.Length).FirstOrDefault();

        /// <summary>Moves the pointer finger onto the text, then away, and waits out the press cooldown.</summary>
        public static void Touch(string words)
        {
            var t = Find(words) ?? throw new Xunit.Sdk.XunitException("menu shows no \"" + words + "\": " + string.Join(" | ", Texts()));
            Finger(On(t.rectTransform));
        }

        /// <summary>The world point at fraction u along the rect's width, halfway up.</summary>
        public static Vector3 On(RectTransform rt, float u = 0.5f)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Vector3.Lerp(c[0], c[3], u) + (c[1] - c[0]) * 0.5f;
        }

        /// <summary>Rests the pointer finger on a world point for some frames, then takes it away.</summary>
        public static void Finger(Vector3 at, int hold = 1, int after = 12)
        {
            var hand = G.Hand(S.MenuHand.Value != 0);
            var was = hand.position;
            hand.position = at - hand.forward * S.Reach.Value;
            Driver.Frames(hold);
            hand.position = was;
            Driver.Frames(after);
        }
    }
}
