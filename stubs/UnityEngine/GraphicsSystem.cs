// Stand-in for the Unity engine's Graphics, CopyTextureSupport and ReflectionProbe (UnityEngine).
using System;

namespace UnityEngine
{
    /// <summary>
    /// The kinds of texture copy a machine supports. Textures live in memory in the
    /// stand-in, so every kind is possible.
    /// </summary>
    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
        Copy3D = 2,
        DifferentTypes = 4,
        TextureToRT = 8,
        RTToTexture = 16
    }

    /// <summary>
    /// Texture copies done on the in-memory pixels. A blit copies without any shader.
    /// </summary>
    public static class Graphics
    {
        /// <summary>
        /// Copies source into dest, scaled to dest's size by nearest sample.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.Pixels == null || dest.Pixels == null || source.width == 0 || source.height == 0)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Math.Min(source.height - 1, y * source.height / Math.Max(1, dest.height));
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, x * source.width / Math.Max(1, dest.width));
                    dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
            }
        }

        /// <summary>
        /// Copies a whole texture into another of the same pixel count.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null || src.Pixels == null || dst.Pixels == null || src.Pixels.Length != dst.Pixels.Length)
            {
                return;
            }
            Array.Copy(src.Pixels, dst.Pixels, src.Pixels.Length);
        }

        /// <summary>
        /// Copies a block of one texture's pixels into another (element and mip 0 only).
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            Texture.CopyBlock(src, srcX, srcY, srcWidth, srcHeight, dst, dstX, dstY);
        }
    }

    /// <summary>
    /// A reflection probe; only its cubemap blend is used, done on the in-memory pixels.
    /// </summary>
    public class ReflectionProbe : Behaviour
    {
        /// <summary>
        /// Writes src blended toward dst by blend into target, when all three hold pixels of one
        /// size; returns whether it did.
        /// </summary>
        public static bool BlendCubemap(Texture src, Texture dst, float blend, RenderTexture target)
        {
            if (src == null || dst == null || target == null || src.Pixels == null || dst.Pixels == null || target.Pixels == null
                || src.Pixels.Length != dst.Pixels.Length || src.Pixels.Length != target.Pixels.Length)
            {
                return false;
            }
            for (int i = 0; i < target.Pixels.Length; i++)
            {
                target.Pixels[i] = Color.Lerp(src.Pixels[i], dst.Pixels[i], blend);
            }
            return true;
        }
    }
}
