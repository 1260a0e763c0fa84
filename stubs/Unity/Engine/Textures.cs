// Stand-in for Unity (UnityEngine textures: Texture, Texture2D, RenderTexture, ImageConversion): textures keep their
// size, settings and pixels; nothing is drawn into render textures and no image file is decoded.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;
        protected int m_MipmapCount = 1;

        protected Texture() { name = string.Empty; }

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public int mipmapCount => m_MipmapCount;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private sealed class Pixels : IStandInState<Pixels>
        {
            public Color[] Items = new Color[0];
            public Pixels Copy() => new Pixels { Items = (Color[])Items.Clone() };
        }

        private Owned<Pixels> _pixelBox;

        private Color[] PixelData { get => _pixelBox.Of(this).Items; set => _pixelBox.Of(this).Items = value; }

        private Texture2D() { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_MipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            PixelData = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

        public Color[] GetPixels() => (Color[])PixelData.Clone();

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            PixelData[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < PixelData.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, PixelData, PixelData.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            if (x < 0 || y < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height) throw new ArgumentException("Block is outside the texture");
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, PixelData, (y + row) * m_Width + x, blockWidth);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < PixelData.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < PixelData.Length; i++) PixelData[i] = colors[i];
        }

        /// <summary>
        /// Empty in this stub, so pixels stay readable and no mip levels are built. Unity uploads
        /// the pixels here and rebuilds mips when updateMipmaps is true. With makeNoLongerReadable
        /// true, Unity also drops the CPU copy, so later GetPixels calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Reads from RenderTexture.active; nothing was ever drawn there, so the block reads back as cleared pixels.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    SetPixel(destX + col, destY + row, default);
        }

        // Four bytes per pixel (RGBA32), rows bottom to top, as the pixel array is laid out.
        public byte[] GetRawTextureData()
        {
            // Only mip level 0 is written here, even when mipmapCount > 1; Unity's raw data also
            // holds every lower mip level.
            var data = new byte[PixelData.Length * 4];
            for (int i = 0; i < PixelData.Length; i++)
            {
                Color c = PixelData[i];
                data[i * 4] = ToByte(c.r);
                data[i * 4 + 1] = ToByte(c.g);
                data[i * 4 + 2] = ToByte(c.b);
                data[i * 4 + 3] = ToByte(c.a);
            }
            return data;
        }

        private static byte ToByte(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        private RenderTexture() { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; private set; }
        public GraphicsFormat graphicsFormat => sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        /// <summary>
        /// Fixed false in this stub, so graphicsFormat is always R8G8B8A8_UNorm; in Unity this can
        /// be true for ARGB32.
        /// </summary>
        public bool sRGB => false;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;

        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() => _created = false;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Unity hands out pooled textures; this stub makes a new one on every call.
            var texture = new RenderTexture(width, height, depthBuffer, format);
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public static class ImageConversion
    {
        // No image decoder: every load fails, so callers take their own fallback.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return false;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}
