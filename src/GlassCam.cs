using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TorriFen
{
    // Live background refraction. A camera renders JUST the world (UI layer
    // excluded) into a small texture, looking from the viewer's eye through the
    // panel, so the glass shows what is genuinely behind and shifts when you move.
    public class GlassCam : MonoBehaviour
    {
        private static GlassCam inst;
        private static Camera cam;
        private static RenderTexture tiny;
        // Refraction texture - public so the glass material can sample it.
        public static RenderTexture Texture;
        public static bool FlipX, FlipY;

        private readonly Vector3[] corners = new Vector3[4];
        private int builtRes = -1;
        private float readAt;
        private bool pending;

        public static Color Avg = new Color(0.5f, 0.5f, 0.6f);
        public static float Lum = 0.4f;

        public static void Ensure()
        {
            if (inst != null) return;
            GameObject go = new GameObject("ElvomexLiquidGlass");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<GlassCam>();
        }

        private void Make(int width)
        {
            // Changing the frost level rebuilds the texture, so the old one is released first to
            // avoid leaking GPU memory.
            if (Texture != null) { Texture.Release(); Destroy(Texture); }
            // Height keeps the panel's 360 by 430 aspect, so a width of 260 gives a 310-pixel-tall
            // texture.
            int h = Mathf.RoundToInt(width * (float)ElvomexMenu.H / ElvomexMenu.W);
            Texture = new RenderTexture(width, h, 16, RenderTextureFormat.ARGB32);
            Texture.name = "ElvomexGlassRT";
            Texture.filterMode = FilterMode.Bilinear;
            Texture.wrapMode = TextureWrapMode.Clamp;
            Texture.Create();
            if (tiny == null)
            {
                tiny = new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32);
                tiny.name = "ElvomexGlassAvg";
                tiny.Create();
            }
            // A camera that already exists must be pointed at the new texture, or it keeps drawing
            // into the destroyed one.
            if (cam != null) cam.targetTexture = Texture;
            builtRes = width;
        }

        private void MakeCam(Camera main)
        {
            GameObject go = new GameObject("ElvomexGlassCam");
            DontDestroyOnLoad(go);
            cam = go.AddComponent<Camera>();
            cam.CopyFrom(main);
            // Stereo is turned off so this copy renders one mono view from the eye position
            // instead of per-eye images.
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            // Rendering well before the main camera means the texture is filled before the frame
            // that samples it.
            cam.depth = main.depth - 20f;
            cam.allowMSAA = false;
            cam.allowHDR = false;
            cam.targetTexture = Texture;
            // URP: strip post-processing/features this copy doesn't need, so a
            // second render stays cheap. Not all Unity versions expose these.
            try
            {
                var ac = cam.GetUniversalAdditionalCameraData();
                if (ac != null)
                {
                    ac.allowXRRendering = false;
                    ac.renderPostProcessing = false;
                    ac.renderShadows = false;
                    ac.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
                }
            }
            catch { }
        }

        private void LateUpdate()
        {
            GlassView best = null;
            // Picks the most recently registered GlassView that is still active; an older panel is
            // used only when every later one is gone or disabled.
            for (int i = GlassView.Live.Count - 1; i >= 0; i--) if (GlassView.Live[i] != null && GlassView.Live[i].isActiveAndEnabled) { best = GlassView.Live[i]; break; }
            Camera main = Camera.main;
            if (best == null || main == null || !S.GlassLive.Value || !Themes.Current.LiquidGlass)
            {
                if (cam != null) cam.enabled = false;
                return;
            }

            // Frost level 0, 1 or 2 picks 260, 170 or 100 pixels of width; out-of-range values are
            // clamped rather than indexing past the table.
            int want = new int[] { 260, 170, 100 }[Mathf.Clamp(S.GlassFrost.Value, 0, 2)];
            if (Texture == null || builtRes != want) Make(want);
            if (cam == null) MakeCam(main);

            // The panel's world-space rectangle, as it sits right now.
            best.rectTransform.GetWorldCorners(corners);
            Vector3 eye = main.transform.position;
            Vector3 right = corners[1] - corners[0];
            Vector3 up = corners[3] - corners[0];
            // A panel scaled to zero or collapsed to a line has no plane to project through, so
            // the camera is turned off rather than fed a NaN normal.
            if (right.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) { cam.enabled = false; return; }
            Vector3 normal = Vector3.Cross(up, right).normalized;
            Vector3 mid = (corners[0] + corners[2]) * 0.5f;
            // The cross product's sign depends on corner winding; flipping it toward the panel
            // keeps the camera looking away from the viewer.
            if (Vector3.Dot(normal, mid - eye) < 0f) normal = -normal; // face the panel

            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(normal, right.normalized));

            // Off-axis projection that subtends exactly the panel rect from the
            // eye - this is what makes the picture track you as you move.
            Vector3 lc = cam.transform.InverseTransformPoint(corners[0]);
            Vector3 uc = cam.transform.InverseTransformPoint(corners[2]);
            float d = (lc.z + uc.z) * 0.5f;
            // Under 3 cm from the eye the frustum would be huge and unstable, so the glass camera
            // is disabled instead.
            if (d < 0.03f) { cam.enabled = false; return; }
            // The near plane sits just past the panel so anything between the eye and the glass is
            // clipped out.
            float near = d + 0.012f;
            // Scaling the frustum edges by near/d moves the rect from the panel's depth to the
            // near plane; with d = 0.5 the factor is 0.512 / 0.5 = 1.024.
            float s = near / d;
            float l = Mathf.Min(lc.x, uc.x), r = Mathf.Max(lc.x, uc.x);
            float b = Mathf.Min(lc.y, uc.y), t = Mathf.Max(lc.y, uc.y);

            // Whether the panel's corners come out mirrored in camera space, so
            // the glass can flip its UV sample to match.
            FlipX = lc.x > uc.x;
            FlipY = lc.y > uc.y;
            // The far plane is kept at least 1 unit beyond the near plane so the projection never
            // degenerates.
            cam.projectionMatrix = Matrix4x4.Frustum(l * s, r * s, b * s, t * s, near, Mathf.Max(near + 1f, main.farClipPlane));

            int worldMask = main.cullingMask;
            int uiLayerBit = UiKit.UiLayer >= 0 ? (1 << UiKit.UiLayer) : 0;
            // Removing the UI layer stops the panel from appearing inside its own glass; when no
            // UI layer is set the world mask is used unchanged.
            cam.cullingMask = worldMask & ~uiLayerBit;
            // Clear the same way as the main camera.
            cam.clearFlags = main.clearFlags;
            cam.backgroundColor = main.backgroundColor;
            cam.enabled = true;

            // Keep a coarse average of the background so the text can adapt.
            if (Time.unscaledTime > readAt && !pending)
            {
                readAt = Time.unscaledTime + 0.25f;
                // Shrinking to 4 by 4 first means the GPU does most of the averaging and only 16
                // pixels come back.
                Graphics.Blit(Texture, tiny);
                pending = true;
                UnityEngine.Rendering.AsyncGPUReadback.Request(tiny, 0, TextureFormat.RGBA32, req =>
                {
                    pending = false;
                    if (req.hasError) return;
                    var data = req.GetData<byte>(0);
                    int n = data.Length / 4;
                    if (n == 0) return;
                    float sumR = 0, sumG = 0, sumB = 0;
                    for (int i = 0; i < n; i++)
                    {
                        sumR += data[i * 4]; sumG += data[i * 4 + 1]; sumB += data[i * 4 + 2];
                    }
                    Avg = new Color(sumR / n / 255f, sumG / n / 255f, sumB / n / 255f);
                    // Rec. 709 luma weights; a mid-grey average of 0.5 in every channel gives Lum
                    // 0.5.
                    Lum = 0.2126f * Avg.r + 0.7152f * Avg.g + 0.0722f * Avg.b;
                });
            }
        }
    }
}
