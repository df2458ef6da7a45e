// Stand-in for the HD render pipeline's HDAdditionalLightData and ShadowUpdateMode (UnityEngine.Rendering.HighDefinition).
namespace UnityEngine.Rendering.HighDefinition
{
    public enum ShadowUpdateMode
    {
        EveryFrame = 0,
        OnDemand = 2
    }

    /// <summary>
    /// The pipeline's extra light settings. Shadow maps are never drawn: a render request is
    /// only counted.
    /// </summary>
    public class HDAdditionalLightData : MonoBehaviour
    {
        public ShadowUpdateMode shadowUpdateMode { get; private set; }

        private int ShadowResolution = 512;

        private bool UsesShadowResolutionOverride;

        private int ShadowMapRenderRequests;

        public void SetShadowUpdateMode(ShadowUpdateMode updateMode)
        {
            shadowUpdateMode = updateMode;
        }

        public void SetShadowResolution(int resolution)
        {
            ShadowResolution = resolution;
        }

        public void SetShadowResolutionOverride(bool useOverride)
        {
            UsesShadowResolutionOverride = useOverride;
        }

        public void RequestShadowMapRendering()
        {
            ShadowMapRenderRequests++;
        }
    }
}
