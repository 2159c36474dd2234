// Stand-in for UnityEngine.QualitySettings, RenderSettings, LayerMask, Font, UnityEngine.Rendering.GraphicsSettings and AsyncGPUReadback: settings that hold values (reset with the scene), layer names, OS fonts found on disk, and readbacks delivered on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public static class QualitySettings
    {
        static QualitySettings() { Driver.OnReset += () => { lodBias = 1f; globalTextureMipmapLimit = 0; }; }
        public static float lodBias { get; set; } = 1f;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public static class RenderSettings
    {
        static RenderSettings() { Driver.OnReset += () => { fog = false; fogDensity = 0.01f; fogStartDistance = 0f; fogEndDistance = 300f; }; }
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public struct LayerMask
    {
        // Stand-in only: the project's layer names (Unity's built-in ones here; the game scene may name more).
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
    }

    public class Font : Object
    {
        // The font files in the usual OS font folders, named by file.
        public static string[] GetOSInstalledFontNames()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dirs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"), "/Library/Fonts", "/System/Library/Fonts" };
            return dirs.Where(d => d.Length > 0 && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories))
                .Where(f => new[] { ".ttf", ".otf", ".ttc" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToArray();
        }

        // Like Unity, this gives a font of that name whether or not it is installed (the OS substitutes).
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        static GraphicsSettings() { Driver.OnReset += () => defaultRenderPipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>(); }
        // The game runs URP, so a URP asset with Unity's defaults is in place from the start.
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        public bool done => true;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(data)).ToArray());
    }

    public static class AsyncGPUReadback
    {
        static readonly List<(AsyncGPUReadbackRequest req, Action<AsyncGPUReadbackRequest> cb)> pending = new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        static AsyncGPUReadback()
        {
            Driver.OnReset += pending.Clear;
            Driver.PreFrame += () => { var now = pending.ToArray(); pending.Clear(); foreach (var p in now) p.cb(p.req); };
        }

        // The pixels are copied now (RGBA32, rows bottom-up) and handed to the callback at the start of the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var bytes = new byte[src.px.Length * 4];
            for (int i = 0; i < src.px.Length; i++) { var c = src.px[i]; bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a; }
            var req = new AsyncGPUReadbackRequest { data = bytes };
            pending.Add((req, callback));
            return req;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}
