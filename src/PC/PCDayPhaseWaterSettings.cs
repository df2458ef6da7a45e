/*
 * A per-phase water settings asset built on the shared generic base; its labels add two flags,
 * TransitionToNext and ShallowVisibility, shared by every phase and on by default.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCDayPhaseWaterSettings", menuName = "PC/PCDayPhaseWaterSettings")]
    public class PCDayPhaseWaterSettings : PCDayPhaseSettingsAbstract<DayPhaseWaterSettingsLabels, DayPhaseWaterSettingsData>
    {

    }

    [System.Serializable]
    [JsonIgnoreSerialization]
    public class DayPhaseWaterSettingsLabels : DayPhaseSettingsLabels
    {
        public bool TransitionToNext = true;
        public bool ShallowVisibility = true;
    }
}
