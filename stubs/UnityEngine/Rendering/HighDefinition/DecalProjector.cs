// Stand-in for the HD render pipeline's DecalProjector (UnityEngine.Rendering.HighDefinition).
namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>
    /// Projects a decal material; here it only keeps its fade factor (0..1).
    /// </summary>
    public class DecalProjector : MonoBehaviour
    {
        private float FadeFactorValue = 1f;

        public float fadeFactor
        {
            get { return FadeFactorValue; }
            set { FadeFactorValue = Mathf.Clamp01(value); }
        }
    }
}
