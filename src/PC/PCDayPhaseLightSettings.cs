/*
 * Creatable light settings asset adding one pitch-and-yaw curve; the attribute keeps values saved
 * as TransitionCurve.
 */
#region

using UnityEngine;
using UnityEngine.Serialization;

#endregion

namespace PC {
	[CreateAssetMenu(fileName = "PCDayPhaseLightSettings", menuName = "PC/PCDayPhaseLightSettings")]
	public class PCDayPhaseLightSettings : PCDayPhaseSettingsAbstract<DayPhaseLightSettingsLabels, DayPhaseLightSettingsData> {
		[FormerlySerializedAs("TransitionCurve")]
		public AnimationCurve PitchAndYawTransitionCurve;
	}
}
