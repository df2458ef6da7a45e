/*
 * Serializable water settings for one day phase: a transition curve to the next phase and a
 * shallow visibility gain limited to 0–5.
 */
using Sirenix.OdinInspector;
using System;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseWaterSettingsData : DayPhaseSettingsData
    {
        const string ParamsPath = "@this.Parameters.";

        /// <summary>
        /// A direct cast, so reading this throws if RelatedParameters holds any other type.
        /// </summary>
        public DayPhaseWaterSettingsLabels Parameters => (DayPhaseWaterSettingsLabels)RelatedParameters;

        public AnimationCurve TransitionToNextCurve;

        [Range(0, 5)] public float ShallowVisibilityGainUp;
    }
}
