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

        /// <summary>Copies to render textures are taken (and, like all drawing in the stand-in, draw nothing).</summary>
        public static CopyTextureSupport copyTextureSupport
        {
            get { return CopyTextureSupport.TextureToRT; }
        }
    }
}
