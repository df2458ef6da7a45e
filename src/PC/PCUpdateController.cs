/*
 * Runs per-frame updates for an inspector-set list of updatables and a runtime-registered list.
 * Update calls PCUpdate on every entry. LateUpdate calls PCLateUpdate only on entries that also
 * implement IUpdatableWithLateUpdate. Both steps do nothing unless the game is running and not
 * reloading or quitting.
 */
using System.Collections.Generic;
using Junkhive;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC {
	public class PCUpdateController : SerializedMonoBehaviour {
		[SerializeField] private List<IUpdatable> Updatables;
		
		private List<IUpdatable> RuntimeUpdatables = new List<IUpdatable>();

		public void RegisterRuntimeUpdatable(IUpdatable updatable) {
			// Duplicates are not checked, so an updatable added twice updates twice per frame, and
			// Remove drops one occurrence.
			RuntimeUpdatables.Add(updatable);
		}

		public void UnregisterRuntimeUpdatable(IUpdatable updatable) {
			RuntimeUpdatables.Remove(updatable);
		}

		public bool ContainsRuntimeUpdatable(IUpdatable updatable) {
			return RuntimeUpdatables.Contains(updatable);
		}

		void Update() {
			if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting) return;

			// Iterating backwards lets an entry remove itself during its update without a later
			// entry being skipped. Serialized entries run before runtime ones, last to first.
			for (int i = Updatables.Count - 1; i >= 0; i--) {
				Updatables[i].PCUpdate();
			}

			for (int i = RuntimeUpdatables.Count - 1; i >= 0; i--) {
				RuntimeUpdatables[i].PCUpdate();
			}
		}

		void LateUpdate() {
			if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting) return;

			for (int i = Updatables.Count - 1; i >= 0; i--) {
				if (Updatables[i] is IUpdatableWithLateUpdate updatableWithLateUpdate) {
					updatableWithLateUpdate.PCLateUpdate();
				}
			}

			for (int i = RuntimeUpdatables.Count - 1; i >= 0; i--) {
				if (RuntimeUpdatables[i] is IUpdatableWithLateUpdate updatableWithLateUpdate) {
					updatableWithLateUpdate.PCLateUpdate();
				}
			}
		}
	}
}
