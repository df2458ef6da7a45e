// Stand-in for the Unity engine's SystemInfo (UnityEngine): facts about the machine the stand-in runs on.
using System;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static int processorCount
        {
            get { return Environment.ProcessorCount; }
        }

        /// <summary>Textures live in memory in the stand-in, so every kind of copy is supported.</summary>
        public static CopyTextureSupport copyTextureSupport
        {
            get
            {
                return CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes
                    | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
            }
        }
    }
}
