/*
 * Per-phase toggles for light settings, all on by default; roll transition counts as active only
 * when both the roll angle and its curve toggle are on.
 */
#region

using System;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;

#endregion

namespace PC {
	[Serializable]
	[JsonIgnoreSerialization]
	public class DayPhaseLightSettingsLabels : DayPhaseSettingsLabels {
		public bool RollTransitionActive => RollTransitionCurve && AngleRoll;
		public bool DiskColor = true;
		public bool EmissionColor = true;
		public bool Intensity = true;
		public bool ColorAndIntensityTransitionCurve = true;
		public bool AnglePitch = true;
		public bool AngleYaw = true;
		public bool AngleRoll = true;
		/// <summary>
		/// Keeps values saved under the old field name RollTransition when assets load.
		/// </summary>
		[FormerlySerializedAs("RollTransition")]
		public bool RollTransitionCurve = true;
	}
}
