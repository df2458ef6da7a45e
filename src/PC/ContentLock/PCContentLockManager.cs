/*
 * Holds the editor-set default content locks and forwards every lock change, query and callback
 * registration to its runtime state, which keeps the active set and the per-lock change callbacks.
 * Initialize reads the injected scenario manager, so it must run after injection.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Scenarios;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.ContentLock
{
	[CreateAssetMenu(fileName = "PCContentLockManager", menuName = "PC/ContentLock/PCContentLockManager")]
	public class PCContentLockManager : PCManagerWithState<PCContentLockManagerState>
	{
		public List<PCContentLockManagerState.EContentLockType> DefaultContentLocks =
			new List<PCContentLockManagerState.EContentLockType>();

		[Inject] private PCScenarioManager ScenarioManager;
        [SerializeField] private bool EnableContentLocks;
        public void Initialize()
        {
            if (EnableContentLocks)
            {
                // Defaults are applied when no scenario is set, or when the set scenario does not
                // ask for content locks to be removed.
                if (ScenarioManager.ScenarioToRun == null
                    || !ScenarioManager.ScenarioToRun.ShouldContentLocksBeRemoved)
                {
                    // ToList passes a copy, so the state iterates over a separate list and not the
                    // serialized defaults.
                    AddContentLocks(DefaultContentLocks.ToList());
                }
            }
        }

        public void AddContentLocks(List<PCContentLockManagerState.EContentLockType> locks) => GetState().AddContentLocks(locks);
		/// <summary>
		/// Adding an already active lock still fires its callback with true, while removing an
		/// inactive lock fires nothing.
		/// </summary>
		public void AddContentLock(PCContentLockManagerState.EContentLockType lockType) => GetState().AddContentLock(lockType);
		public void RemoveContentLock(PCContentLockManagerState.EContentLockType lockType) => GetState().RemoveContentLock(lockType);
		public void RemoveAllContentLocks() => GetState().RemoveAllContentLocks();
		
		public void AddLockChangeCallback(PCContentLockManagerState.EContentLockType lockType, PCContentLockManagerState.ContentLockChanged del) => GetState().AddLockChangeCallback(lockType, del);
		public void RemoveLockChangeCallback(PCContentLockManagerState.EContentLockType lockType, PCContentLockManagerState.ContentLockChanged del) => GetState().RemoveLockChangeCallback(lockType, del);

		public bool IsLockTypeActive(PCContentLockManagerState.EContentLockType lockType) =>
			GetState().ActiveContentLocks.Contains(lockType);
	}
}
