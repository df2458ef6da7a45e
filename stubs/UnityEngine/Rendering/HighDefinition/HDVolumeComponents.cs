// Stand-in for the HD render pipeline's volume components DepthOfField, HDRISky, HDShadowSettings, ContactShadows and Fog (UnityEngine.Rendering.HighDefinition).
using System;

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>
    /// Depth of field settings. The parameter list follows the pipeline's order, so the far
    /// blur radius is parameter 9, as the game addresses it.
    /// </summary>
    [Serializable]
    public class DepthOfField : VolumeComponent
    {
        public IntParameter focusMode = new IntParameter(0);

        public IntParameter focusDistanceMode = new IntParameter(0);

        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);

        public MinFloatParameter nearFocusStart = new MinFloatParameter(0f, 0f);

        public MinFloatParameter nearFocusEnd = new MinFloatParameter(4f, 0f);

        public MinFloatParameter farFocusStart = new MinFloatParameter(10f, 0f);

        public MinFloatParameter farFocusEnd = new MinFloatParameter(20f, 0f);

        private IntParameter m_NearSampleCount = new IntParameter(5);

        private ClampedFloatParameter m_NearMaxBlur = new ClampedFloatParameter(4f, 0f, 8f);

        private ClampedFloatParameter m_FarMaxBlur = new ClampedFloatParameter(8f, 0f, 16f);

        public float farMaxBlur
        {
            get { return m_FarMaxBlur.value; }
            set { m_FarMaxBlur.value = value; }
        }
    }

    /// <summary>
    /// Sky drawn from a cubemap, turned by rotation and scrolled along scrollDirection (degrees).
    /// </summary>
    [Serializable]
    public class HDRISky : VolumeComponent
    {
        public CubemapParameter hdriSky = new CubemapParameter(null);

        public ClampedFloatParameter rotation = new ClampedFloatParameter(0f, 0f, 360f);

        public ClampedFloatParameter scrollDirection = new ClampedFloatParameter(0f, 0f, 360f);
    }

    [Serializable]
    public class HDShadowSettings : VolumeComponent
    {
        public MinFloatParameter maxShadowDistance = new MinFloatParameter(500f, 0f);
    }

    /// <summary>
    /// Screen-space contact shadows, drawn between minDistance and maxDistance from the camera
    /// and faded in and out over the two fade distances (world units).
    /// </summary>
    [Serializable]
    public class ContactShadows : VolumeComponent
    {
        public MinFloatParameter minDistance = new MinFloatParameter(0f, 0f);

        public MinFloatParameter maxDistance = new MinFloatParameter(50f, 0f);

        public MinFloatParameter fadeInDistance = new MinFloatParameter(0f, 0f);

        public MinFloatParameter fadeDistance = new MinFloatParameter(5f, 0f);
    }

    /// <summary>
    /// Volumetric fog: its density (mean free path), its height band and how far it reaches
    /// (world units).
    /// </summary>
    [Serializable]
    public class Fog : VolumeComponent
    {
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);

        public FloatParameter baseHeight = new FloatParameter(0f);

        public FloatParameter maximumHeight = new FloatParameter(50f);

        public MinFloatParameter maxFogDistance = new MinFloatParameter(5000f, 0f);
    }
}
