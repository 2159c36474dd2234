// Stand-in for UnityEngine Application, SystemInfo, GUIUtility, PlayerPrefs, Screen, Debug, Resources, ColorUtility: plain static state, reset by Driver.Reset
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class Application
    {
        public static readonly List<string> OpenedURLs = new List<string>();
        /// <summary>
        /// Both paths can be set here, whereas Unity's are read-only. They default to folders under
        /// the current directory.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        /// <summary>
        /// Only records and prints the URL, and nothing is opened, unlike Unity.
        /// </summary>
        public static void OpenURL(string url) { OpenedURLs.Add(url); Console.WriteLine("OpenURL: " + url); }
        static Application() { Driver.OnReset += OpenedURLs.Clear; }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; } = Id();
        static string Id()
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName)).Select(b => b.ToString("x2")));
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        static GUIUtility() { Driver.OnReset += () => systemCopyBuffer = ""; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here, unlike Unity's read-only Screen.width and
        /// Screen.height.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        static Screen() { Driver.OnReset += () => { width = 1920; height = 1080; }; }
    }

    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static PlayerPrefs() { Driver.OnReset += () => { lock (gate) values = null; }; }
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('\t');
                        if (i > 0) values[Unescape(line.Substring(0, i))] = Unescape(line.Substring(i + 1));
                    }
                return values;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char c = s[++i]; b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return b.ToString();
        }
        static void Set(string k, string v) { lock (gate) Values[k] = v; }
        static bool Get(string k, out string v) { lock (gate) return Values.TryGetValue(k, out v); }
        public static void SetInt(string key, int value) => Set(key, "i" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f" + value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s" + value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, out var v) && v[0] == 'i' ? int.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, out var v) && v[0] == 'f' ? float.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, out var v) && v[0] == 's' ? v.Substring(1) : defaultValue;
        public static bool HasKey(string key) => Get(key, out _);
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        /// <summary>
        /// Only Save writes the file. Unlike Unity, nothing is saved on quit, and Driver.Reset
        /// drops any values not yet saved.
        /// </summary>
        public static void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllLines(FilePath, Values.Select(kv => Escape(kv.Key) + "\t" + Escape(kv.Value)));
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().Where(o => !(o is Component c) || !c.gameObject.destroyed).ToArray();
    }

    public static class ColorUtility
    {
        static string B(float f) => ((int)Math.Round(Mathf.Clamp01(f) * 255f)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => B(c.r) + B(c.g) + B(c.b);
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + B(c.a);
        static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            ["red"] = "FF0000", ["cyan"] = "00FFFF", ["blue"] = "0000FF", ["darkblue"] = "0000A0", ["lightblue"] = "ADD8E6", ["purple"] = "800080",
            ["yellow"] = "FFFF00", ["lime"] = "00FF00", ["fuchsia"] = "FF00FF", ["white"] = "FFFFFF", ["silver"] = "C0C0C0", ["grey"] = "808080",
            ["black"] = "000000", ["orange"] = "FFA500", ["brown"] = "A52A2A", ["maroon"] = "800000", ["green"] = "008000", ["olive"] = "808000",
            ["navy"] = "000080", ["teal"] = "008080", ["aqua"] = "00FFFF", ["magenta"] = "FF00FF",
        };
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(s)) return false;
            string hex;
            if (s[0] == '#') hex = s.Substring(1);
            else if (!names.TryGetValue(s.ToLowerInvariant(), out hex)) return false;
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
