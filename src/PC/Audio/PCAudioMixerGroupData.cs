/*
 * Describes one audio mixer group: the sound category it serves, the names of its exposed volume
 * and pitch parameters, and its dB range. It converts volumes between a 0–1 slider scale and dB
 * along a straight line from MinVolumeValue to MaxVolumeValue, with a separate muted level of -80
 * dB below that range.
 */
using System;
using Junkhive.Audio;
using UnityEngine;
using IXRANEX;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioMixerGroup_enterNameHere", menuName = "PC/Audio/AudioMixerGroupData")]
    public class PCAudioMixerGroupData : VMSerializableScriptableObject
    {
        [field: SerializeField] public JHSoundCue.SoundCategory Category { get; private set; }
        [field: SerializeField] public string ExposedParameterVolumeKey { get; private set; }
        [field: SerializeField] public float MaxVolumeValue { get; private set; }

        /// <summary>
        /// The default volume is the group's maximum.
        /// </summary>
        public float DefaultValue
        {
            get
            {
                return MaxVolumeValue;
            }
        }
        [field: SerializeField] public float MinVolumeValue { get; private set; }
        [field: SerializeField] public string ExposedParameterPitchBendKey { get; private set; }
        [field: SerializeField] public string ExposedParameterPitchKey { get; private set; }
        public const float DBVolumeForMutedSounds = -80f;
        private const float AlmostZeroTreshold = 0.001f;
        
        /// <summary>
        /// With Min -40 and Max 0, for example, 0.5 gives -20 and 2 is clamped to 0. Any input
        /// below 0.001, negatives included, returns -80 instead of Min.
        /// </summary>
        public float ConvertNormalizedValueToDBValue(float normalisedValue)
        {
            float dbValue = MinVolumeValue + (normalisedValue * (MaxVolumeValue - MinVolumeValue));
            dbValue = Math.Min(MaxVolumeValue, Math.Max(MinVolumeValue, dbValue));
            if (normalisedValue < AlmostZeroTreshold)
            {
                dbValue = DBVolumeForMutedSounds;
            }

            return dbValue;
        }

        /// <summary>
        /// Inverse mapping clamped to 0–1. With Min -40 and Max 0, -20 gives 0.5, +6 gives 1, and
        /// the muted -80 gives 0.
        /// </summary>
        public float ConvertDBToNormalizedValue(float dBValue)
        {
            float normalizedValue = (dBValue - MinVolumeValue) / (MaxVolumeValue - MinVolumeValue);
            normalizedValue = Math.Min(1, Math.Max(0, normalizedValue));
            if (dBValue < MinVolumeValue)
            {
                normalizedValue = 0;
            }

            return normalizedValue;
        }
    }
}
