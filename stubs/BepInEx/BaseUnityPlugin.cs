// Stand-in for BepInEx.BaseUnityPlugin, BepInPlugin and Paths: the plug-in base that builds its ConfigFile (<GUID>.cfg in Paths.ConfigPath) and log source.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }

        /// <summary>
        /// Here the paths default to the working directory; in BepInEx the loader sets them from
        /// the game's install location.
        /// </summary>
        static Paths() => Set(Directory.GetCurrentDirectory());

        // Stand-in only: the host and tests put the whole BepInEx tree under their own folder.
        public static void SetRoot(string gameRoot)
        {
            Set(Path.GetFullPath(gameRoot));
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        static void Set(string root)
        {
            GameRootPath = root;
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
