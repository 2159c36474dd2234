// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite, Graphics.Blit and ScreenCapture: textures hold real RGBA pixels (rows bottom-up, as in Unity).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal Color32[] px = new Color32[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Reinit(int w, int h) { width = w; height = h; px = new Color32[w * h]; }

        internal int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Reinit(width, height); }
        /// <summary>
        /// The format and mip-chain arguments are ignored, and pixels are always kept as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinit(width, height); }

        public void SetPixel(int x, int y, Color color) => px[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => px[Index(x, y)];
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, px.Length);
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        /// <summary>
        /// There is no GPU copy here, so Apply has no effect and pixels are always readable, even
        /// after makeNoLongerReadable is true.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.width && sy < src.height && dx < width && dy < height) px[dy * width + dx] = src.px[sy * src.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Reinit(width, height); this.depth = depth; }

        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Create allocates nothing and always reports success, since the pixels already exist from
        /// the constructor.
        /// </summary>
        public bool Create() => true;
        public void Release() => px = new Color32[width * height];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
    }

    public static class Graphics
    {
        // Each destination pixel is the average of the source pixels under it.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int x0 = x * source.width / dest.width, x1 = Math.Max(x0 + 1, (x + 1) * source.width / dest.width);
                    int y0 = y * source.height / dest.height, y1 = Math.Max(y0 + 1, (y + 1) * source.height / dest.height);
                    float r = 0, g = 0, b = 0, a = 0; int n = 0;
                    for (int sy = y0; sy < y1; sy++)
                        for (int sx = x0; sx < x1; sx++) { var c = source.px[sy * source.width + sx]; r += c.r; g += c.g; b += c.b; a += c.a; n++; }
                    dest.px[y * dest.width + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                }
        }
    }

    public static class ScreenCapture
    {
        // Renders the main camera at screen size and writes it as a PNG.
        public static void CaptureScreenshot(string filename)
        {
            var shot = new Texture2D(Screen.width, Screen.height);
            var cam = Camera.main;
            if (cam != null) cam.RenderInto(shot);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }
    }
}
