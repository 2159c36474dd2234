using GorillaNetworking;
using UnityEngine;

namespace TorriFen;

/// <summary>
/// A mirror. A camera copies the player camera, is placed at the player camera's reflection in the
/// mirror plane and renders to a render texture that the mirror surface displays. Move Here places
/// it in front of you.
/// </summary>
public class Mirror : MonoBehaviour
{
    public static bool On;
    private static bool placeNext;

    private GameObject quad;
    private Camera cam;
    private RenderTexture rt;
    private Material mat;
    private int builtQuality = -1;

    /// <summary>Resolution per detail level. High also renders every frame.</summary>
    public static readonly string[] QualityNames = { "Low", "Medium", "High" };

    /// <summary>
    /// Switching on always re-places the mirror in front of the player.
    /// </summary>
    public static void Toggle() { On = !On; if (On) placeNext = true; }
    public static void MoveHere() { placeNext = true; On = true; }

    private void LateUpdate()
    {
        if (!G.Ready) return;
        var main = G.Cam;
        if (!On || main == null)
        {
            if (quad) quad.SetActive(false);
            if (cam) cam.enabled = false;
            return;
        }

        if (quad == null) Create(main);
        quad.SetActive(true);

        // Clamped so the index into the size table stays in range.
        var q = Mathf.Clamp(S.MirrorQuality.Value, 0, 2);
        if (q != builtQuality) Resize(q);
        // High renders every frame. Low and Medium render every other frame.
        cam.enabled = q == 2 || Time.frameCount % 2 == 0;

        var cT = main.transform;
        if (placeNext)
        {
            placeNext = false;
            var fwd = Vector3.ProjectOnPlane(cT.forward, Vector3.up).normalized;
            // 0.75 ahead along the horizontal facing and 0.05 below eye height.
            quad.transform.position = cT.position + fwd * 0.75f - Vector3.up * 0.05f;
        }
        var size = S.MirrorSize.Value;
        quad.transform.localScale = new Vector3(size * 0.8f, size, 1f);

        var pos = quad.transform.position;
        var toMirror = pos - cT.position;
        // Height ignored so the mirror only turns about the vertical axis. If the camera is
        // directly above it, the old rotation is kept.
        toMirror.y = 0f;
        if (toMirror.sqrMagnitude > 0.0001f)
            quad.transform.rotation = Quaternion.LookRotation(toMirror.normalized, Vector3.up);

        var n = quad.transform.forward;
        var mPos = cT.position;
        // Reflects the camera position through the mirror plane. It is moved twice its signed
        // distance along the normal.
        var mirrored = mPos - 2f * Vector3.Dot(mPos - pos, -n) * -n;
        cam.transform.SetPositionAndRotation(mirrored, Quaternion.LookRotation(pos - mirrored, Vector3.up));
        var dist = Mathf.Max(0.1f, Vector3.Distance(mirrored, pos));
        // With size 1 and distance 1 the field of view is 2·atan(0.5) ≈ 53°, clamped to 10–120.
        cam.fieldOfView = Mathf.Clamp(2f * Mathf.Atan(size * 0.5f / dist) * Mathf.Rad2Deg, 10f, 120f);
        // Match the quad's own portrait proportions so the image is not stretched.
        cam.aspect = 0.8f;
        // Tight near plane so ordinary walls between you and the mirror do not cut it.
        cam.nearClipPlane = Mathf.Max(0.02f, dist - 0.05f);
    }

    private void Resize(int q)
    {
        builtQuality = q;
        var dim = new[] { 320, 480, 640 }[q];
        var old = rt;
        // Height is 5/4 of width, so 480 gives 480×600, the same as the texture made in Create.
        rt = new RenderTexture(dim, dim * 5 / 4, 16) { name = "ElvomexMirrorRT" };
        cam.targetTexture = rt;
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", rt);
        mat.mainTexture = rt;
        // The old texture is released only after the camera and material point at the new one.
        if (old != null)
        {
            old.Release();
            Destroy(old);
        }
    }

    private void Create(Camera main)
    {
        rt = new RenderTexture(480, 600, 16) { name = "ElvomexMirrorRT" };
        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "ElvomexMirror";
        Destroy(quad.GetComponent<Collider>());
        mat = Gfx.UnlitTexture(rt);
        // The camera looks at the back of the quad, which would draw the image mirrored too.
        // Flip it once here, not every frame.
        if (mat.HasProperty("_BaseMap"))
        {
            mat.SetTextureScale("_BaseMap", new Vector2(-1f, 1f));
            mat.SetTextureOffset("_BaseMap", new Vector2(1f, 0f));
        }
        mat.mainTextureScale = new Vector2(-1f, 1f);
        mat.mainTextureOffset = new Vector2(1f, 0f);
        quad.GetComponent<Renderer>().material = mat;
        DontDestroyOnLoad(quad);

        var go = new GameObject("ElvomexMirrorCam");
        DontDestroyOnLoad(go);
        cam = go.AddComponent<Camera>();
        cam.CopyFrom(main);
        StreamCam.DesktopOnly(cam);
        cam.targetTexture = rt;
        // Depth -50 makes this camera render before the main camera.
        cam.depth = -50f;

        // Borrow the game's own mirror culling mask if one exists, so the two reflections match.
        var mask = main.cullingMask;
        // Uses the first camera whose name contains "mirror", else the main mask. The stream-hide
        // bit is removed either way.
        foreach (var c in Resources.FindObjectsOfTypeAll<Camera>())
            if (c != null && c != cam && c.name.ToLower().Contains("mirror")) { mask = c.cullingMask; break; }
        cam.cullingMask = mask & ~StreamCam.HideBit;
        UiKit.SetLayer(quad, S.HideUi.Value ? UiKit.UiLayer : 0);
    }
}
