using System.Collections.Generic;
using UnityEngine;

namespace TorriFen;

/// <summary>
/// 3D preview pictures: builds each saved pet offscreen on its own layer, renders
/// it through a dedicated camera, and hands back a plain texture for the menu to
/// draw. The work happens far below the map so it can never be seen or hit.
/// </summary>
public class Thumbs : MonoBehaviour
{
    /// <summary>
    /// Every map is keyed by the entry object itself, so an equal but separate entry is rendered
    /// again.
    /// </summary>
    static readonly Dictionary<object, Texture2D> cache = new();
    static readonly Queue<ModsKit.Sandbox.Entry> queue = new();
    static readonly Dictionary<object, List<UnityEngine.UI.RawImage>> watchers = new();
    static readonly HashSet<object> failed = new();
    /// <summary>
    /// Four kilometres below the origin, far from any map geometry.
    /// </summary>
    static readonly Vector3 Stage = new(0, -4000, 0);

    const int Size = 160;
    static Thumbs inst;
    /// <summary>
    /// After one exception all pictures stay off for the rest of the run; later calls return null
    /// at once.
    /// </summary>
    static bool broken;
    Camera cam;
    Light key;
    RenderTexture rt;
    int layer = 31;

    /// <summary>
    /// Texture for this entry if already rendered; otherwise schedules the render
    /// and, if a RawImage is given, arranges to drop the picture in it when done.
    /// </summary>
    public static Texture Get(ModsKit.Sandbox.Entry e, UnityEngine.UI.RawImage ri)
    {
        if (e == null) return null;
        // A destroyed texture fails the truth test and is rendered again.
        if (cache.TryGetValue(e, out var t) && t) return t;
        if (broken || failed.Contains(e)) return null;
        Ensure();
        // A new watcher list marks the entry as queued, so repeated calls never enqueue it twice.
        if (!watchers.TryGetValue(e, out var list)) { watchers[e] = list = new(); queue.Enqueue(e); }
        if (ri != null) list.Add(ri);
        return null;
    }

    static void Ensure()
    {
        if (inst != null) return;
        var go = new GameObject("ElvomexThumbs");
        DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideInHierarchy;
        inst = go.AddComponent<Thumbs>();
    }

    void Setup()
    {
        // Takes the highest unnamed layer from 31 down to 20; if every one is named it stays on
        // 31.
        for (int l = 31; l >= 20; l--) if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) { layer = l; break; }
        rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        var go = new GameObject("ElvomexThumbCam"); go.transform.SetParent(transform, false);
        cam = go.AddComponent<Camera>();
        // Disabled so it renders only when Render calls it, once per picture.
        cam.enabled = false;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0, 0, 0, 0); // transparent, composites over the card
        cam.cullingMask = 1 << layer;
        cam.fieldOfView = 28;
        cam.targetTexture = rt;
        cam.allowHDR = false; cam.allowMSAA = true;
        var lg = new GameObject("ElvomexThumbLight"); lg.transform.SetParent(transform, false);
        lg.transform.rotation = Quaternion.Euler(40, -30, 0);
        key = lg.AddComponent<Light>();
        key.type = LightType.Directional; key.intensity = 1.1f;
        key.cullingMask = 1 << layer;
        // Kept off between renders so it never lights the scene.
        key.enabled = false;
    }

    void Update()
    {
        // One render per frame spreads the cost across frames.
        if (queue.Count == 0 || broken) return;
        var e = queue.Dequeue();
        Texture2D tex = null;
        try { tex = Render(e); }
        catch (System.Exception ex) { broken = true; Plugin.Log.LogWarning("Sandbox pictures off: " + ex.Message); }
        if (tex == null)
        {
            // no picture for this entry: mark it failed so the caller can draw
            // the element's own colour as a flat swatch instead
            watchers.Remove(e);
            // Failures are remembered so Get never retries that entry.
            failed.Add(e);
            return;
        }
        cache[e] = tex;
        if (watchers.TryGetValue(e, out var list))
        {
            foreach (var ri in list) if (ri)
                {
                    ri.texture = tex; ri.color = Color.white;
                    var ph = ri.transform.parent != null ? ri.transform.parent.Find("ph") : null;
                    // Hides a sibling named "ph" once the real picture arrives.
                    if (ph) ph.gameObject.SetActive(false);
                }
            watchers.Remove(e);
        }
    }

    /// <summary>Build ->render->destroy exactly one element, freeze it into a texture.</summary>
    Texture2D Render(ModsKit.Sandbox.Entry e)
    {
        if (cam == null) Setup();
        var root = ModsKit.Sandbox.BuildVisual(e);
        try
        {
            root.transform.position = Stage;
            // pads stay as built; everything else is turned to show its front
            root.transform.rotation = Quaternion.Euler(0, e.Pad >= 0 ? 0 : 155, 0);
            // The whole hierarchy, inactive parts included, moves to the private layer so only
            // this camera sees it.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            var rends = root.GetComponentsInChildren<Renderer>();
            if (rends.Length == 0) return null;
            var b = rends[0].bounds;
            foreach (var r in rends) b.Encapsulate(r.bounds);
            // The radius is floored at 0.05 so a tiny or empty bound still gives a usable
            // distance.
            float rad = Mathf.Max(0.05f, b.extents.magnitude);
            // Distance at which a sphere of that radius fits the field of view: at fov 28 and
            // radius 1, 1 / sin 14° × 1.02 ≈ 4.2.
            float dist = rad / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            // pads: seen from higher up so the whole base is visible
            Vector3 dir = e.Pad >= 0 ? new Vector3(0, 0.9f, -1).normalized : new Vector3(0, 0.3f, -1).normalized;
            cam.transform.position = b.center + dir * dist;
            cam.transform.LookAt(b.center);
            // Clip planes hug the sphere so nothing else in the scene gets in.
            cam.nearClipPlane = Mathf.Max(0.01f, dist - rad * 2);
            cam.farClipPlane = dist + rad * 2;
            key.enabled = true;
            cam.Render();
            key.enabled = false;
            // The active target is saved and restored because ReadPixels reads from whatever is
            // active.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "thumb " + e.Name };
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            // Marked no longer readable, which frees the CPU copy.
            tex.Apply(false, true);
            RenderTexture.active = prev;
            return tex;
        }
        finally
        {
            if (key) key.enabled = false;
            // DestroyImmediate runs even on the early null return, so no built object stays in the
            // scene.
            Object.DestroyImmediate(root);
        }
    }
}
