// Stand-in for the Unity engine's rendering enums, GraphicsSettings, RenderPipelineAsset and SerializedDictionary (UnityEngine.Rendering).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>
    /// The render pipeline asset in use; null stands for the built-in pipeline.
    /// </summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class RenderPipelineAsset : ScriptableObject
    {
        public string[] renderingLayerMaskNames { get; set; } = new string[0];
    }

    /// <summary>
    /// A dictionary that Unity can serialize; in memory it is a plain dictionary.
    /// </summary>
    [Serializable]
    public class SerializedDictionary<K, V> : Dictionary<K, V>
    {
    }
}
