/*
 * Draws a pointer marker at a world position in one of five looks chosen by S.PointerStyle: a
 * sphere dot, a ring or crosshair image on a world-space canvas, a laser line from the hand, or a
 * trail behind the dot. The first Update builds the whole object tree and keeps it across scene
 * loads. Each later Update moves the tree, shows or hides it, and switches which parts are
 * enabled. Colours come from Themes.Current, and materials and sprites are reapplied only when the
 * style or the accents change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen
{
    /// <summary>Cursor/laser drawn at the pointer position.</summary>
    public class Pointer
    {
        /// <summary>
        /// Builds the tree under one root: the dot sphere with its trail, the ring canvas with its
        /// image, and the line on the root itself. Only Update calls it, and only when root is
        /// null.
        /// </summary>
        void Create()
        {
            root = new GameObject("ElvomexPointer");
            Object.DontDestroyOnLoad(root);
            dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the sphere takes no part in physics.
            Object.Destroy(dot.GetComponent<Collider>());
            dot.transform.SetParent(root.transform, false);
            dot.transform.localScale = Vector3.one * 0.012f;
            dot.GetComponent<Renderer>().material = Gfx.Unlit(Color.white);
            ringGo = new GameObject("ring", typeof(RectTransform));
            ringGo.transform.SetParent(root.transform, false);
            var c = ringGo.AddComponent<Canvas>(); c.renderMode = RenderMode.WorldSpace; c.sortingOrder = 600;
            ((RectTransform)ringGo.transform).sizeDelta = new Vector2(40, 40);
            // Shrinks the 40 by 40 canvas to 40 × 0.0007 = 0.028 world units across.
            ringGo.transform.localScale = Vector3.one * 0.0007f;
            var img = new GameObject("img", typeof(RectTransform));
            img.transform.SetParent(ringGo.transform, false);
            ((RectTransform)img.transform).sizeDelta = new Vector2(40, 40);
            ring = img.AddComponent<Image>();
            ring.raycastTarget = false;
            line = root.AddComponent<LineRenderer>();
            line.positionCount = 2; line.useWorldSpace = true;
            line.startWidth = 0.004f; line.endWidth = 0.001f;
            var sh = Shader.Find("Sprites/Default");
            // Shader.Find returns null when the shader is not available, so the line then falls
            // back to the Gfx unlit material.
            line.material = sh != null ? new Material(sh) : Gfx.Unlit(Color.white);
            trail = dot.AddComponent<TrailRenderer>();
            trail.time = 0.25f; trail.startWidth = 0.01f; trail.endWidth = 0f;
            trail.material = sh != null ? new Material(sh) : Gfx.Unlit(Color.white);
        }

        public void SetLayer(int layer)
        {
            // Does nothing until Create has run, and Create does not apply a layer afterwards, so
            // a call made before the first Update is lost.
            if (root) UiKit.SetLayer(root, layer);
        }

        static Sprite crosshair;
        static Sprite Crosshair
        {
            get
            {
                // Drawn once and cached in a static that every Pointer shares. Each arm is 3
                // pixels thick (dx ≤ 1) and runs from 6 to 17 pixels out from the centre, which
                // leaves a gap in the middle. For example, x=20, y=10 gives dx=0 and dy=10, so
                // that pixel is opaque.
                if (crosshair) return crosshair;
                var t = new Texture2D(40, 40, TextureFormat.RGBA32, false);
                var px = new Color32[40 * 40];
                for (int y = 0; y < 40; y++) for (int x = 0; x < 40; x++)
                {
                    int dx = Mathf.Abs(x - 20), dy = Mathf.Abs(y - 20);
                    bool on = (dx <= 1 && dy > 5 && dy < 18) || (dy <= 1 && dx > 5 && dx < 18);
                    px[y * 40 + x] = new Color(1, 1, 1, on ? 1 : 0);
                }
                t.SetPixels32(px); t.Apply();
                return crosshair = Sprite.Create(t, new Rect(0, 0, 40, 40), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        public static readonly string[] Styles = { "Dot", "Ring", "Laser", "Sparkle trail", "Crosshair" };

        public void Update(bool visible, Vector3 pos, Transform hand)
        {
            if (root == null) Create();
            root.SetActive(visible);
            // When the pointer is hidden, nothing else is updated, so the colours and positions
            // stay as they were.
            if (!visible) return;
            var th = Themes.Current;
            int style = Mathf.Clamp(S.PointerStyle.Value, 0, Styles.Length - 1);
            // Materials and sprites are rebuilt only when the style or an accent colour changes, not
            // on every frame.
            string sig = style + "|" + th.AccA + "|" + th.AccB;
            if (sig != themeSig)
            {
                // The stored style changes only here, so the part toggles below follow the style
                // whose colours were last applied.
                themeSig = sig; this.style = style;
                dot.GetComponent<Renderer>().material.color = th.AccB;
                if (dot.GetComponent<Renderer>().material.HasProperty("_BaseColor")) dot.GetComponent<Renderer>().material.SetColor("_BaseColor", th.AccB);
                ring.sprite = style == 4 ? Crosshair
                    : Gfx.Box(40, 40, 20f, Color.clear, Color.clear, 4f, Color.white);
                ring.color = th.AccB;
                line.startColor = th.AccA;
                line.endColor = Themes.Fade(th.AccB, 0.2f);
                trail.startColor = th.AccB;
                trail.endColor = Themes.Fade(th.AccA, 0);
                // Ring and crosshair shrink the dot to half size: 0.006 instead of 0.012.
                dot.transform.localScale = Vector3.one * (style == 1 || style == 4 ? 0.006f : 0.012f);
            }
            root.transform.position = pos;
            ringGo.SetActive(this.style == 1 || this.style == 4);
            line.enabled = this.style == 2;
            trail.emitting = this.style == 3;
            var cam = G.Cam;
            // Points the ring's forward axis along the camera-to-pointer direction so that the
            // ring faces the camera.
            if (cam != null && ringGo.activeSelf) ringGo.transform.rotation = Quaternion.LookRotation(pos - cam.transform.position);
            // Without a hand the laser keeps its previous endpoints. Its tip sits 0.02 past pos
            // along the hand's forward axis.
            if (this.style == 2 && hand != null)
            {
                line.SetPosition(0, hand.position);
                line.SetPosition(1, pos + hand.forward * 0.02f);
            }
        }

        GameObject root, dot, ringGo;
        Image ring;
        LineRenderer line;
        TrailRenderer trail;
        /// <summary>
        /// Null at first, so the first visible Update always applies the colours.
        /// </summary>
        string themeSig;
        int style = -1;
    }
}
