using System;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseLightSettingsData : DayPhaseSettingsData
    {
        private const string ParamsPath = "@this.Parameters.";

        /// <summary>
        /// The gradient range of the sun light. Each side will determine the colors
        /// for the skybox transition. The colors set at the Sun (Directional) light will
        /// be overriden through this range.
        /// All other objects will use this gradient to determine their color.
        /// </summary>
        /// <example>
        /// Left = Bottom of the skybox gradient
        /// Right = Top of the skybox gradient
        /// </example>
        public Gradient DiskColorGradient;
        /// <summary>
        /// Like DiskColorGradient, this is sampled through ColorAndIntensityTransitionCurve rather
        /// than by raw phase progress.
        /// </summary>
        public Gradient EmissionColorGradient;
        public float Intensity;

        /// <summary> All lerping will happen determined by this curve value instead of directly
        /// by day phase percentage. This is so that better control and transitions/animations can be achived. </summary>
        public AnimationCurve ColorAndIntensityTransitionCurve;

        /// <summary> Degrees (x, y, z) or pitch, yaw, roll </summary>
        [HideInInspector]
        public Vector3 Angle;
        /// <summary>
        /// Casts the owner's labels; null until SetRelatedSettings has run, and throws if the
        /// owner's labels are of another type.
        /// </summary>
        public DayPhaseLightSettingsLabels Parameters => (DayPhaseLightSettingsLabels)RelatedParameters;
        /// <summary>
        /// Pitch, yaw and roll map to Angle.x, Angle.y and Angle.z, so writing one of them changes
        /// only that component of the stored vector.
        /// </summary>
        private float AnglePitch { get => Angle.x; set => Angle.x = value; }
        private float AngleYaw { get => Angle.y; set => Angle.y = value; }
        private float AngleRoll { get => Angle.z; set => Angle.z = value; }

        /// <summary> All angle rotations (pitch, yaw and roll) will happen depending on this curve
        /// value instead of directly by day phase percentage. This is so that better control and
        /// transitions/animations can be achived. </summary>
        
        public AnimationCurve RollTransitionCurve =
            new(new Keyframe(0, 0), new Keyframe(1, 1));
    }
}
