/*
 * Holds one day phase's camera volume profile and, in play mode, a copy built on first use so
 * runtime edits leave the authored asset untouched. Building that copy also records the authored
 * and copied DepthOfField components, and the override and restore methods write into the copied
 * one, so GetRuntimeVolumeProfile must run first. Sky rotation goes through
 * PCRenderingVolumeHandler when one exists, otherwise straight to the authored profile's HDRISky.
 * The labels class holds per-field toggles read through Parameters.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using IXRANEX;
using Object = UnityEngine.Object;

#endregion

namespace PC {
	[Serializable]
	[JsonIgnoreSerialization]
	public class DayPhaseCameraVolumeSettingsLabels : DayPhaseSettingsLabels {
		private bool IsDuringGame => Application.isPlaying;

		public bool VolumeProfile = true;
		public bool TransitionToNext = true;
		public bool OverrideSkyRotation = true;
		public bool RuntimeDepthOfField = true;
		public bool BackupDepthOfField = true;
	}

	[Serializable]
	[JsonIgnoreSerialization]
	public class DayPhaseCameraVolumeSettingsData : DayPhaseSettingsData {
		private const string ParamsPath = "@this.Parameters.";

		#region Color & Intensity

		/// <summary>
		/// Authored asset; returned as is in edit mode and used as the template for the runtime
		/// copy in play mode.
		/// </summary>
		[SerializeField] private VolumeProfile VolumeProfile;

		public AnimationCurve TransitionToNextCurve;

		#endregion

		/// <summary>
		/// Null when the related labels are not camera volume labels.
		/// </summary>
		public DayPhaseCameraVolumeSettingsLabels Parameters => RelatedParameters as DayPhaseCameraVolumeSettingsLabels;

		/// <summary>
		/// With a handler present the value comes only from the handler, keyed by the runtime
		/// profile's instance ID, and a miss yields 0 without falling back to the asset; without a
		/// handler the first HDRISky on the authored profile is read, or 0 if there is none.
		/// </summary>
		public float SkyRotation {
			get {
				if (PCRenderingVolumeHandler.Instance) {
					if (PCRenderingVolumeHandler.Instance.TryGetDefaultHDRISkyRotation(GetRuntimeVolumeProfile().GetInstanceID(), out float value)) {
						return value;
					}
				}
				else if (VolumeProfile) {
					if (VolumeProfile.components.FirstOrDefault(c => c is HDRISky) is HDRISky skyComp) {
						return skyComp.rotation.value;
					}
				}

				return 0;
			}
			// Writes are dropped unless the OverrideSkyRotation toggle is on; without a handler
			// the authored profile's HDRISky is edited directly.
			set {
				if (!Parameters.OverrideSkyRotation) {
					return;
				}

				if (PCRenderingVolumeHandler.Instance) {
					PCRenderingVolumeHandler.Instance.TrySetDefaultHDRISkyRotation(GetRuntimeVolumeProfile().GetInstanceID(), value);
				}
				else if (VolumeProfile) {
					if (VolumeProfile.components.FirstOrDefault(c => c is HDRISky) is HDRISky skyComp) {
						skyComp.rotation.value = value;
					}
				}
			}
		}

		/// <summary>
		/// Cached copy, not serialized, so each play session builds its own.
		/// </summary>
		[NonSerialized] private VolumeProfile RuntimeVolumeProfile;

		/// <summary>
		/// Set by CreateRuntimeVolumeProfile to the copied DepthOfField; stays null until that runs
		/// or if the profile has none.
		/// </summary>
		[NonSerialized] public DepthOfField RuntimeDepthOfField;

		/// <summary>
		/// Component used at the start of the game to save default depth of field values.
		/// </summary>
		/// 
		/// <remarks>
		/// One of backup and runtime depth is being used by the game. Depending on whether we are using depth for story sequences.
		/// PCTimeOfDay will override depth based on day phase and blend camera type.
		/// </remarks>
		[NonSerialized] public DepthOfField BackupDepthOfField;

		private bool IsDuringGame => Application.isPlaying;

		#region Profile

		/// <summary>
		/// In play mode the copy is cached after the first call; with no authored profile creation
		/// returns null, so the cache stays empty and each call tries again.
		/// </summary>
		public VolumeProfile GetRuntimeVolumeProfile() {
			if (!Application.isPlaying) {
				return VolumeProfile;
			}

			if (RuntimeVolumeProfile == null) {
				RuntimeVolumeProfile = CreateRuntimeVolumeProfile();
			}

			return RuntimeVolumeProfile;
		}

		/// <summary>
		/// The copy is named "runtime" plus the source name, so for a source named Night the copy
		/// runtimeNight passes, while after switching to a profile named Day the check fails.
		/// </summary>
		public bool IsRuntimeVolumeProfileValid() {
			return RuntimeVolumeProfile && (!VolumeProfile || RuntimeVolumeProfile.name.EndsWith(VolumeProfile.name));
		}

		/// <summary>
		/// With no copy to destroy the handler is asked to revert its content instead; otherwise
		/// the copy is destroyed and the cache cleared so the next GetRuntimeVolumeProfile rebuilds
		/// it. The depth-of-field references are not reset here.
		/// </summary>
		public void DestroyRuntimeVolumeProfile() {
			if (!RuntimeVolumeProfile) {
				PCRenderingVolumeHandler.Instance.RevertContent();
				return;
			}

			Object.DestroyImmediate(RuntimeVolumeProfile);
			RuntimeVolumeProfile = null;
		}

		/// <summary>
		/// In edit mode the handler re-prepares its profiles; in play mode a stale copy is dropped
		/// when the asset is removed or no longer matches by name.
		/// </summary>
		public void OnVolumeProfileChanged() {
			if (!Application.isPlaying) {
				if (PCRenderingVolumeHandler.Instance) {
					PCRenderingVolumeHandler.Instance.PrepareProfiles();
				}

				return;
			}

			if (!VolumeProfile || !IsRuntimeVolumeProfileValid()) {
				DestroyRuntimeVolumeProfile();
			}
		}

		/// <summary>
		/// Equality and the hash both depend only on the authored profile, so two data objects with
		/// the same asset compare equal.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj is not DayPhaseCameraVolumeSettingsData newData) {
				return false;
			}

			return VolumeProfile == newData.VolumeProfile;
		}

		public override int GetHashCode() {
			return VolumeProfile.GetInstanceID();
		}

		public override string ToString() {
			return VolumeProfile.name;
		}

		#endregion

		#region DepthOfField

		/// <summary>
		/// A paramIndex of -1 copies every parameter of newDepth; 0 or more copies just that one.
		/// </summary>
		public void OverrideDepthOfFieldComponent(DepthOfField newDepth, int paramIndex = -1) {
			if (RuntimeDepthOfField == null || newDepth == null) {
				Debug.LogError("One of the DepthOfField components is null! Make sure the volume profiles contain DepthOfField components.");
				return;
			}

			OverrideVolumeComponentParameters(newDepth, RuntimeDepthOfField, paramIndex);
		}

		/// <summary>
		/// Copies the authored DepthOfField values back over the runtime copy; the error is not
		/// logged while the game reloads or quits.
		/// </summary>
		public void RestoreDepthOfFieldComponent() {
			if (RuntimeDepthOfField == null || BackupDepthOfField == null) {
				if (!PCGameController.gameReloadingOrQuitting) {
					Debug.LogError("One of the DepthOfField components is null! Make sure the volume profiles contain DepthOfField components.");
				}

				return;
			}

			OverrideVolumeComponentParameters(BackupDepthOfField, RuntimeDepthOfField);
		}

		/// <summary>
		/// Each copied parameter takes both its override flag and its value from the source.
		/// </summary>
		private void OverrideVolumeComponentParameters(VolumeComponent sourceComponent, VolumeComponent targetComponent, int paramIndex = -1) {
			void OverrideParams(VolumeParameter targetParameter, VolumeParameter sourceParameter) {
				targetParameter.overrideState = sourceParameter.overrideState;
				targetParameter.SetValue(sourceParameter);
			}

			// Performance reason: Avoiding setting component to inactive while overriding parameters.
			// Overrided values will be applyed in next update method.
			bool prevTargetComponentActiveState = targetComponent.active;

			void RevertActivation() {
				targetComponent.active = prevTargetComponentActiveState;
			}

			ReadOnlyCollection<VolumeParameter> sourceParams = sourceComponent.parameters;
			ReadOnlyCollection<VolumeParameter> targetParams = targetComponent.parameters;
			// If the index is past the end of either parameter list, nothing is copied; with 10
			// parameters, index 3 copies only the fourth.
			if (paramIndex >= 0) {
				if (sourceParams.Count <= paramIndex || targetParams.Count <= paramIndex) {
					return;
				}

				VolumeParameter targetParameter = targetParams[paramIndex];
				VolumeParameter sourceParameter = sourceParams[paramIndex];

				OverrideParams(targetParameter, sourceParameter);
			}
			else {
				// Walks the target's count and indexes the source the same way, so both components
				// must have matching parameter lists, as two instances of one type do.
				for (int i = targetParams.Count - 1; i >= 0; i--) {
					VolumeParameter targetParameter = targetParams[i];
					VolumeParameter sourceParameter = sourceParams[i];
					OverrideParams(targetParameter, sourceParameter);
				}
			}

			RevertActivation();
		}

		#endregion

		/// <summary>
		/// Returns null when there is no authored profile; the name prefix here is what
		/// IsRuntimeVolumeProfileValid checks for.
		/// </summary>
		private VolumeProfile CreateRuntimeVolumeProfile() {
			if (!VolumeProfile) {
				return null;
			}

			VolumeProfile newProfile = ScriptableObject.CreateInstance<VolumeProfile>();

			newProfile.name = "runtime" + VolumeProfile.name;
			List<VolumeComponent> newComponents = new();
			for (int i = 0; i < VolumeProfile.components.Count; i++) {
				VolumeComponent comp = VolumeProfile.components[i];
				// Each component gets a fresh instance of its own type so the copy shares no
				// component objects with the asset.
				VolumeComponent newComp = ScriptableObject.CreateInstance(comp.GetType()) as VolumeComponent;

				// With factor 1, the source values of parameters marked overridden are carried
				// over together with their override flags; the rest keep the new instance's
				// defaults.
				comp.Override(newComp, 1);
				newComponents.Add(newComp);

				// The asset's component becomes the backup and the copy's becomes the runtime
				// target; with several DepthOfField components the last one wins.
				if (comp is DepthOfField depth) {
					this.BackupDepthOfField = depth;
					this.RuntimeDepthOfField = newComp as DepthOfField;
				}
			}

			newProfile.components = newComponents;
			return newProfile;
		}
	}
}
