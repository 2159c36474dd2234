// Stand-in for UnityEngine.Shader and UnityEngine.Material: shaders found by name with the property names they declare; materials hold their values.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        static readonly string[] UrpLit = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_Cull", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff", "_BumpMap" };
        static readonly string[] UrpUnlit = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Cull", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" };
        static readonly string[] Standard = { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite", "_BumpMap" };
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Lit", UrpLit },
            { "Universal Render Pipeline/Simple Lit", UrpLit },
            { "Universal Render Pipeline/Unlit", UrpUnlit },
            { "Universal Render Pipeline/Particles/Unlit", UrpUnlit },
            { "Standard", Standard },
            { "Particles/Standard Unlit", new[] { "_Color", "_MainTex", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
            { "UI/Default", new[] { "_Color", "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "TextMeshPro/Distance Field", new[] { "_FaceColor", "_MainTex", "_OutlineColor", "_OutlineWidth", "_UnderlayColor", "_UnderlaySoftness", "_UnderlayDilate", "_UnderlayOffsetX", "_UnderlayOffsetY" } },
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        internal readonly HashSet<string> properties;
        internal readonly int queue;

        Shader(string n)
        {
            name = n;
            properties = new HashSet<string>(Known.TryGetValue(n, out var p) ? p : new string[0]);
            // The default queue is guessed from the shader name as 3000 or 2000, where Unity reads
            // the queue from the shader itself.
            queue = n.StartsWith("Sprites/") || n.StartsWith("UI/") || n.Contains("Particles") || n.Contains("Transparent") ? 3000 : 2000;
        }

        internal string MainColor => properties.Contains("_BaseColor") ? "_BaseColor" : "_Color";
        internal string MainTexture => properties.Contains("_BaseMap") ? "_BaseMap" : "_MainTex";

        public static Shader Find(string name)
        {
            // Any non-empty name gives a shader here, made with an empty property set and cached,
            // where Unity's Shader.Find returns null for a shader it cannot find.
            if (string.IsNullOrEmpty(name)) return null;
            lock (found)
            {
                if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }

        internal static string IdName(int id) { lock (ids) return idNames[id]; }
    }

    public class Material : Object
    {
        Shader sh;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { sh = shader; }

        public Material(Material source)
        {
            sh = source.sh; name = source.name; queue = source.queue; globalIlluminationFlags = source.globalIlluminationFlags;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get => sh; set => sh = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => queue >= 0 ? queue : sh != null ? sh.queue : 2000; set => queue = value; }

        string MainColor => sh != null ? sh.MainColor : "_Color";
        string MainTex => sh != null ? sh.MainTexture : "_MainTex";

        /// <summary>
        /// Any name already given a colour, float or texture counts as present here, even if the
        /// shader does not declare it, unlike Unity, which asks only the shader.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || (sh != null && sh.properties.Contains(name));

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.IdName(id), value);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : HasProperty(name) ? Color.white : new Color(0, 0, 0, 0);

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.IdName(id), value);
        /// <summary>
        /// An unset float reads as 0 here, not as the default value the shader declares, as it
        /// would in Unity.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => floats[name] = value;

        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        public Vector2 mainTextureScale { get => scales.TryGetValue(MainTex, out var s) ? s : Vector2.one; set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => offsets.TryGetValue(MainTex, out var o) ? o : Vector2.zero; set => SetTextureOffset(MainTex, value); }
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}
