/*
 * Asset holding camera volume data per day phase; GetVolumeProfileByDayPhase returns that phase's
 * runtime profile, or null when no data exists for it. InvokeEventProfileChanged lets listeners
 * know the unserialized runtime profile has changed.
 */
#region

using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

#endregion

namespace PC {
	[CreateAssetMenu(fileName = "PCDayPhaseCameraVolumeSettings", menuName = "PC/PCDayPhaseCameraVolumeSettings")]
	public class PCDayPhaseCameraVolumeSettings : PCDayPhaseSettingsAbstract<DayPhaseCameraVolumeSettingsLabels, DayPhaseCameraVolumeSettingsData> {
		public event Action EventNonSerializedProfileChanged;

		public void InvokeEventProfileChanged() {
			EventNonSerializedProfileChanged?.Invoke();
		}

		public VolumeProfile GetVolumeProfileByDayPhase(EDayPhase phase) {
			if(TryGetSettingsDataByPhase(phase, out DayPhaseCameraVolumeSettingsData settings)) {
				return settings.GetRuntimeVolumeProfile();
			}

			return null;
		}
	}
}
