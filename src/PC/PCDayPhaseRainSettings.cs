/*
 * Declares the rain variant of the per-phase settings asset, which adds a rain visual effect, a
 * water manager reference and the rain streak and break values to the shared base; its label and
 * data types add nothing of their own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCDayPhaseRainSettings", menuName = "PC/PCDayPhaseRainSettings")]
    public class PCDayPhaseRainSettings : PCDayPhaseSettingsAbstract<DayPhaseRainSettingsLabels, DayPhaseRainSettingsData>
    {
        public VisualEffect RainPrefab;
        public PCWaterManager WaterManager;

        /// <summary>
        /// Keys map to float values, and the break bounds are plain integers; no code in this
        /// document reads them.
        /// </summary>
        public Dictionary<int, float> RainStreaksWithChances;
        public int MinBreakBetweenRainStreaks;
	    public int MaxBreakBetweenRainStreaks;
    }

    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseRainSettingsLabels : DayPhaseSettingsLabels
    {
    }
    

    [Serializable, JsonIgnoreSerialization]
    public class DayPhaseRainSettingsData : DayPhaseSettingsData
    {
    }
}
