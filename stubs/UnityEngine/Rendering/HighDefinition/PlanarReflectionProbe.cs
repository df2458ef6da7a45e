// Stand-in for the HD render pipeline's PlanarReflectionProbe and ProbeSettings (UnityEngine.Rendering.HighDefinition).
namespace UnityEngine.Rendering.HighDefinition
{
    public struct ProbeSettings
    {
        public enum RealtimeMode
        {
            EveryFrame,
            OnDemand
        }
    }

    /// <summary>
    /// A planar reflection; nothing is rendered, a render request is only counted.
    /// </summary>
    public class PlanarReflectionProbe : MonoBehaviour
    {
        public ProbeSettings.RealtimeMode realtimeMode { get; set; }

        private int RenderRequests;

        public void RequestRenderNextUpdate()
        {
            RenderRequests++;
        }
    }
}
