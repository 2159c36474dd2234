// Stand-in for UnityEngine.Camera and Light: cameras register themselves, convert between world and screen with their transform, field of view and target size, and Render draws each visible renderer's bounds in its material colour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();

        // Enabled cameras with a target texture render once a frame after LateUpdate, lowest depth first.
        static Camera()
        {
            Driver.OnReset += () => all.Clear();
            Driver.BeforeGUI += () => { foreach (var c in allCameras.Where(c => c.targetTexture != null).OrderBy(c => c.depth).ToList()) c.Render(); };
        }

        float? aspectSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        // Stored as given; the stand-in's conversions and Render use fieldOfView.
        public Matrix4x4 projectionMatrix { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => aspectSet ?? (float)pixelWidth / pixelHeight; set => aspectSet = value; }

        public static Camera main => all.FirstOrDefault(c => Live(c) && c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => all.Where(Live).ToArray();

        static bool Live(Camera c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        protected internal override void StandInAwake() => all.Add(this);

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; targetDisplay = other.targetDisplay; stereoTargetEye = other.stereoTargetEye;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; aspectSet = other.aspectSet;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        // Screen x, y in pixels from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position) => Project(ToLocal(position), pixelWidth, pixelHeight);

        Vector3 Project(Vector3 l, int w, int h)
        {
            float th = TanHalf;
            return new Vector3((l.x / (l.z * th * aspect) + 1f) * 0.5f * w, (l.y / (l.z * th) + 1f) * 0.5f * h, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float th = TanHalf;
            var l = new Vector3((position.x * 2f - 1f) * th * aspect * position.z, (position.y * 2f - 1f) * th * position.z, position.z);
            return transform.position + transform.rotation * l;
        }

        // The ray starts on the near plane and runs through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var v = ViewportToWorldPoint(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, nearClipPlane));
            return new Ray(v, (v - transform.position).normalized);
        }

        public void Render() { if (targetTexture != null) RenderInto(targetTexture); }

        // Clears (solid colour or skybox take the background colour), then paints the screen box of every
        // enabled mesh renderer on a culled-in layer, far to near, blended by its colour's alpha.
        internal void RenderInto(Texture tex)
        {
            int w = tex.width, h = tex.height;
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
            {
                Color32 bg = backgroundColor;
                for (int i = 0; i < tex.px.Length; i++) tex.px[i] = bg;
            }
            var boxes = new List<(float z, int x0, int y0, int x1, int y1, Color c)>();
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Line, trail and particle renderers are never drawn here, though Unity draws
                // them.
                if (!r.enabled || r is StrokeRenderer || r is ParticleSystemRenderer || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                var b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                bool front = true;
                for (int i = 0; i < 8; i++)
                {
                    var l = ToLocal(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // A renderer with any corner of its bounds nearer than the near plane is
                    // skipped whole here, where Unity clips it and draws the rest.
                    if (l.z < nearClipPlane) { front = false; break; }
                    var s = Project(l, w, h);
                    x0 = Mathf.Min(x0, s.x); y0 = Mathf.Min(y0, s.y); x1 = Mathf.Max(x1, s.x); y1 = Mathf.Max(y1, s.y);
                }
                var lz = ToLocal(b.center).z;
                if (!front || lz > farClipPlane) continue;
                var m = r.sharedMaterial;
                boxes.Add((lz, Math.Max(0, (int)x0), Math.Max(0, (int)y0), Math.Min(w, (int)Math.Ceiling(x1)), Math.Min(h, (int)Math.Ceiling(y1)), m != null ? m.color : Color.white));
            }
            foreach (var (z, bx0, by0, bx1, by1, c) in boxes.OrderByDescending(b => b.z))
                for (int y = by0; y < by1; y++)
                    for (int x = bx0; x < bx1; x++)
                    {
                        int i = y * w + x;
                        // The material colour's alpha always blends here; in Unity it only does so
                        // with a transparent shader.
                        tex.px[i] = Color.Lerp(tex.px[i], new Color(c.r, c.g, c.b, 1f), c.a);
                    }
        }
    }

    /// <summary>
    /// Lights take no part in Render here, which paints flat colours; in Unity they shade lit
    /// materials.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }
}
