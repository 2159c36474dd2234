using System;
using System.IO;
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

        public static Plugin Start()
        {
            Driver.Reset();
            Driver.Exceptions.Clear();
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
            Driver.Frames(2);
            return p;
        }

        public static void NoErrors() => Assert(Driver.Exceptions.Count == 0, string.Join("\n", Driver.Exceptions.Select(e => e.ToString())));

        private static void Assert(bool ok, string why) { if (!ok) throw new Xunit.Sdk.XunitException(why); }
    }
}
