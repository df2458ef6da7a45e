// Stand-in for the Unity engine's textures: Texture, Texture2D, Texture2DArray, Cubemap, RenderTexture and their enums (UnityEngine).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4,
        RGBAHalf = 17,
        RGBAFloat = 20
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        ARGBFloat = 11,
        RG16 = 25
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>
    /// Base of all textures. Textures that hold pixels keep them in memory as Colors, row by
    /// row from the bottom-left corner; nothing is uploaded anywhere.
    /// </summary>
    public class Texture : Object
    {
        [SerializeField] private int Width;

        [SerializeField] private int Height;

        [SerializeField] private FilterMode Filter = FilterMode.Bilinear;

        [SerializeField] private TextureWrapMode Wrap;

        [SerializeField] private int AnisoLevel = 1;

        internal Color[] Pixels;

        public int width
        {
            get { return Width; }
        }

        public int height
        {
            get { return Height; }
        }

        public FilterMode filterMode
        {
            get { return Filter; }
            set { Filter = value; }
        }

        public TextureWrapMode wrapMode
        {
            get { return Wrap; }
            set { Wrap = value; }
        }

        public int anisoLevel
        {
            get { return AnisoLevel; }
            set { AnisoLevel = value; }
        }

        internal void Allocate(int newWidth, int newHeight, int layers)
        {
            Width = newWidth;
            Height = newHeight;
            Pixels = new Color[Math.Max(0, newWidth * newHeight * layers)];
        }
    }

    /// <summary>
    /// A 2D texture whose pixels live in memory. Apply uploads nothing; the pixels are readable
    /// at once.
    /// </summary>
    public class Texture2D : Texture
    {
        private byte[] Png;

        private Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height, 1);
        }

        public Color[] GetPixels()
        {
            return (Color[])Pixels.Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(Pixels, (y + row) * width + x, result, row * blockWidth, blockWidth);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < Pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            }
            Array.Copy(colors, Pixels, Pixels.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture2D.SetPixels: the block is outside the texture.");
            }
            if (colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            }
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, Pixels, (y + row) * width + x, blockWidth);
            }
        }

        public void Apply()
        {
        }

        /// <summary>
        /// Reads nothing: cameras and blits draw nothing into render textures.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }

        /// <summary>
        /// The PNG bytes the texture was loaded from; null for a texture not loaded from an image.
        /// </summary>
        public byte[] EncodeToPNG()
        {
            return Png;
        }

        /// <summary>
        /// Keeps the PNG bytes and takes the size from their header; the pixels are not decoded.
        /// False if the data is not a PNG image.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            {
                return false;
            }
            Allocate(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)), 1);
            Png = data;
            return true;
        }
    }

    /// <summary>
    /// An array of 2D textures of one size.
    /// </summary>
    public class Texture2DArray : Texture
    {
    }

    /// <summary>
    /// A six-face cube texture.
    /// </summary>
    public class Cubemap : Texture
    {
    }

    /// <summary>
    /// A texture that cameras and blits render into. Its pixels live in memory like a
    /// Texture2D's; cameras and blits draw nothing into them.
    /// </summary>
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> TemporaryPool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height, 1);
        }

        /// <summary>
        /// A released temporary texture of the same size when there is one, else a new one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < TemporaryPool.Count; i++)
            {
                RenderTexture pooled = TemporaryPool[i];
                if (pooled != null && pooled.width == width && pooled.height == height)
                {
                    TemporaryPool.RemoveAt(i);
                    return pooled;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !TemporaryPool.Contains(temp))
            {
                TemporaryPool.Add(temp);
            }
        }

        public void Release()
        {
        }

        public void GenerateMips()
        {
        }
    }
}
