/*
 * Sets an object's LODGroup size from the camera's LOD bias. Start records the size, subscribes to
 * bias changes and applies the current bias only when CreateRuntimeController is off,
 * IgnoreGlobalLODBias is on and a LODGroup exists. OnDestroy unsubscribes only during a game that
 * is not reloading or quitting.
 */
using PC.WorldView;
using UnityEngine;

namespace PC
{
	public class LODGroupAdditionalData : MonoBehaviour
	{
		public bool IgnoreGlobalLODBias;

		private float OriginalSize = 1;
		private LODGroup TargetLODGroup;

		public bool CreateRuntimeController = true;

		private bool AssignedToEventLODBiasChanged;

		void Start()
		{
			if (!CreateRuntimeController && IgnoreGlobalLODBias)
			{
				TargetLODGroup = GetComponent<LODGroup>();
				if (TargetLODGroup)
				{
					RTS_Camera.Instance.EventLODBiasChanged += OnGlobalLODBiasChanged;
					AssignedToEventLODBiasChanged = true;
					OriginalSize = TargetLODGroup.size;
					OnGlobalLODBiasChanged(RTS_Camera.Instance.GetLODBias());
				}
			}
		}

		private void OnDestroy()
		{
			if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting) { return; }

			if (AssignedToEventLODBiasChanged)
			{
				RTS_Camera.Instance.EventLODBiasChanged -= OnGlobalLODBiasChanged;
			}
		}

		private void OnGlobalLODBiasChanged(float bias)
		{
			if (!TargetLODGroup) { return; }

			// Always divides the recorded size, so repeated changes don't compound: size 4 with
			// bias 2 gives 2.
			TargetLODGroup.size = OriginalSize / bias;
		}
	}
}
