// Stand-in for UnityEngine.ImageConversion: decodes with StbImageSharp and encodes with StbImageWriteSharp (stb rows run top-down, Unity rows bottom-up).
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored here, so the pixels stay readable; Unity drops the CPU copy
        /// of the texture when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            tex.Reinit(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var ms = new MemoryStream();
            new ImageWriter().WritePng(TopDown(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            var ms = new MemoryStream();
            new ImageWriter().WriteJpg(TopDown(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        static byte[] TopDown(Texture2D tex)
        {
            var b = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.px[y * tex.width + x];
                    int i = ((tex.height - 1 - y) * tex.width + x) * 4;
                    b[i] = c.r; b[i + 1] = c.g; b[i + 2] = c.b; b[i + 3] = c.a;
                }
            return b;
        }
    }
}
