/*
 * Creatable asset pairing fog-of-war labels and data; all behaviour comes from the generic base.
 */
#region

using UnityEngine;

#endregion

namespace PC {
	[CreateAssetMenu(fileName = "PCDayPhaseFogOfWarSettings", menuName = "PC/PCDayPhaseFogOfWarSettings")]
	public class PCDayPhaseFogOfWarSettings : PCDayPhaseSettingsAbstract<DayPhaseFogOfWarSettingsLabels, DayPhaseFogOfWarSettingsData> { }
}
