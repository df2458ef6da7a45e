// Stand-in for the Unity engine's Graphics, CopyTextureSupport and ReflectionProbe (UnityEngine).
using System;

namespace UnityEngine
{
    /// <summary>
    /// The kinds of texture copy a machine supports; only the one the game asks about.
    /// </summary>
    [Flags]
    public enum CopyTextureSupport
    {
        TextureToRT = 8
    }

    /// <summary>
    /// Texture copies; textures keep their own pixels and nothing is drawn or copied.
    /// </summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
        }
    }

    /// <summary>
    /// A reflection probe; only its cubemap blend is called.
    /// </summary>
    public class ReflectionProbe : Behaviour
    {
        /// <summary>
        /// Blends nothing: returns false.
        /// </summary>
        public static bool BlendCubemap(Texture src, Texture dst, float blend, RenderTexture target)
        {
            return false;
        }
    }
}
