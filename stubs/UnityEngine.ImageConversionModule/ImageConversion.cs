// Stand-in for Unity's UnityEngine.ImageConversionModule assembly: ImageConversion.LoadImage,
// which AmmoAssets finds by reflection. It checks the PNG signature and sizes the texture from
// the IHDR chunk; no pixels are decoded, so the texture stays blank like the placeholder icons.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            // IHDR is the first chunk: its width and height are big-endian at bytes 16 and 20.
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            return tex.Reinitialize(width, height);
        }
    }
}
