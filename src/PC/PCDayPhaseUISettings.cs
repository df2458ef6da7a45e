/*
 * A per-phase UI settings asset: each phase's data holds a hover-brightness curve, which
 * PCDayPhaseSettingsManager.GetHoverBrightness evaluates at the current phase progress, and the
 * labels hold a HoverBrightness flag shared by all phases.
 */
using System;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCDayPhaseUISettings", menuName = "PC/PCDayPhaseUISettings")]
    public class PCDayPhaseUISettings : PCDayPhaseSettingsAbstract<DayPhaseUISettingsLabels, DayPhaseUISettingsData>
    {
    }

    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseUISettingsLabels : DayPhaseSettingsLabels
    {
        public bool HoverBrightness = true;
    }
    

    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseUISettingsData : DayPhaseSettingsData
    {
        private const string ParamsPath = "@this.Parameters.";
        /// <summary>
        /// Null until the owning asset has linked this data to itself.
        /// </summary>
        public DayPhaseUISettingsLabels Parameters => (DayPhaseUISettingsLabels)RelatedParameters;

        /// <summary>
        /// The default is linear from 0 to 1, so brightness equals phase progress; for example,
        /// 0.75 gives 0.75.
        /// </summary>
        public AnimationCurve HoverBrightnessCurve =
            new(new Keyframe(0, 0), new Keyframe(1, 1));
    }
}
