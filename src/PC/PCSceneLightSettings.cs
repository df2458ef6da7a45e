/*
 * Holds sun and moon light configuration as a ScriptableObject asset. Each light gets one
 * LightPerPhaseSetupData, which keeps a LightSettingData for each of the four day phases plus a
 * set of per-property flags. GetSetting turns a phase value into its settings. Each
 * LightSettingData holds colour gradients, an intensity, a rotation stored as one Vector3 and a
 * roll transition curve.
 */
using System;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCSceneLightSettings", menuName = "PC/PCSceneLightSettings")]
    [IXRANEX.JsonIgnoreSerialization]
    public class PCSceneLightSettings : ScriptableObject
    {
        [SerializeField] public LightPerPhaseSetupData SunLightPerPhaseSetupData = new LightPerPhaseSetupData();
        [SerializeField] public LightPerPhaseSetupData MoonLightPerPhaseSetupData = new LightPerPhaseSetupData();

        [Serializable]
        public class LightPerPhaseSetupData
        {
            /// <summary>
            /// Every flag starts true, so a new asset has all seven properties enabled until they
            /// are changed in the inspector.
            /// </summary>
            public PropertyLabels Parameters = new PropertyLabels();
            public LightSettingData Settings_Night = new LightSettingData();
            public LightSettingData Settings_Sunrise = new LightSettingData();
            public LightSettingData Settings_Day = new LightSettingData();
            public LightSettingData Settings_Evening = new LightSettingData();

            [Serializable, IXRANEX.JsonIgnoreSerialization]
            public class PropertyLabels
            {
                public bool DiskColor = true;
                public bool EmissionColor = true;
                public bool Intensity = true;
                public bool AnglePitch = true;
                public bool AngleYaw = true;
                public bool AngleRoll = true;
                public bool RollTransition = true;
            }


            /// <summary>
            /// Maps a day phase onto one of the four stored settings; EDayPhase.Sunset returns
            /// Settings_Evening. Any phase outside the four cases throws
            /// ArgumentOutOfRangeException instead of returning a fallback.
            /// </summary>
            private LightSettingData GetSetting(EDayPhase phase)
            {
                switch (phase)
                {
                    case EDayPhase.Night:
                        return Settings_Night;
                    case EDayPhase.Sunrise:
                        return Settings_Sunrise;
                    case EDayPhase.Day:
                        return Settings_Day;
                    case EDayPhase.Sunset:
                        return Settings_Evening;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
                }
            }
        }

        [Serializable, IXRANEX.JsonIgnoreSerialization]
        public class LightSettingData
        {
            public Gradient DiskColorGradient;
            public Gradient EmissionColorGradient;
            public float Intensity;

            /// <summary>
            /// Pitch, yaw and roll are views of Angle's x, y and z. The setters can assign a single
            /// component in place because Angle is a field, not a property.
            /// </summary>
            private float AnglePitch
            {
                get => Angle.x;
                set => Angle.x = value;
            }

            private float AngleYaw
            {
                get => Angle.y;
                set => Angle.y = value;
            }

            private float AngleRoll
            {
                get => Angle.z;
                set => Angle.z = value;
            }

            /// <summary>
            /// Hidden in the inspector but still serialized as a public field.
            /// </summary>
            [HideInInspector] public Vector3 Angle;
            /// <summary>
            /// Defaults to a straight line from (0,0) to (1,1), so an unedited curve maps progress
            /// to itself; for example, 0.25 stays 0.25.
            /// </summary>
            public AnimationCurve RollTransitionCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        }
    }
}
