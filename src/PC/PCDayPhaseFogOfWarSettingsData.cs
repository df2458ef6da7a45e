#region

using System;
using UnityEngine;
using IXRANEX;

#endregion

namespace PC {
	[Serializable]
	[JsonIgnoreSerialization]
	public class DayPhaseFogOfWarSettingsLabels : DayPhaseSettingsLabels {
		public bool TransitionToNext = true;
		public bool FogColor = true;
		public bool Threshold = true;
		public bool Multiplier = true;
		public bool SpecularOpacity = true;
		public bool SpecularStrength = true;
		public bool CloudsShadowOpacity = true;
	}

	[Serializable]
	[JsonIgnoreSerialization]
	public class DayPhaseFogOfWarSettingsData : DayPhaseSettingsData {
		private const string ParamsPath = "@this.Parameters.";

		#region Color & Intensity

		public AnimationCurve TransitionToNextCurve;
		public Gradient FogColor;

		// Note: Only used by the super script, is static value.
		//       The fog of war attached to the sphere is not dynamic, so instead of having a curve I'm simply replacing the value.
		[Range(-1, 1)]
		public float Threshold;

		/// <summary>
		/// The Range attributes limit only the inspector sliders. Values set from code are not
		/// clamped.
		/// </summary>
		[Range(0, 10)]
		public float Multiplier;

		[Range(0, 1)]
		public float SpecularOpacity;

		[Range(1, 100)]
		public float SpecularStrength;

		[Range(0, 1)]
		public float CloudsShadowOpacity;

		#endregion

		public DayPhaseFogOfWarSettingsLabels Parameters => RelatedParameters as DayPhaseFogOfWarSettingsLabels;
	}
}
