/*
 * A tech-tree perk that, when unlocked, also unlocks the buildings, roads and building modes named
 * in its asset data and activates its traits. Initialize sorts each (kind, id) entry of the
 * asset's UnlockedIds into structure locks, building modes or trait registrations.
 * TryUnlockOnStart then checks the structure locks. If any lock is already unlocked, the perk
 * unlocks itself with payment skipped; otherwise it subscribes to each lock's unlock event. Both
 * that startup path and OnStructureLockEvent detach the listeners before unlocking.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Logistics;
using PC.Traits;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC.TechTree
{
	public class PCTechTreePerkUnlock : PCTechTreePerk
	{
		#region Injects

		[Inject] private PCBuildingManager BuildingManager;
		[Inject] private PCLogisticManager LogisticManager;
		[Inject] private PCBuildingModesManager BuildingModes;
		[Inject] private PCTraitsManager TraitsManager;
        
		#endregion

		public IReadOnlyList<IPerkLock> ProvideStructureToLocks => StructureToLocks;
        
		#region RuntimeState

		[SerializeField] private List<IPerkLock> StructureToLocks = new List<IPerkLock>();
		[SerializeField] private List<PCBuildingModeInstance> BuildingModesToUnlock = new List<PCBuildingModeInstance>();
		#endregion
        
		public override void Initialize(PCTechTreePerkAsset asset)
		{
			base.Initialize(asset);
            
			foreach (var idToUnlock in Asset.Data.UnlockedIds)
			{
				// Unknown kinds are ignored, and IDs that the building or logistic managers cannot
				// find are skipped.
				switch (idToUnlock.Item1)
				{
					case "Building":
						if (!BuildingManager.TryGetBuilding(idToUnlock.Item2, out var building))
							break;

						StructureToLocks.Add(building);
						break;
					case "BuildingMode":
						// Skips a mode that is already listed or absent from the state's ID
						// lookup, so a mode repeated in UnlockedIds is added once.
						if (BuildingModesToUnlock.Exists(m => m.Asset.Data.ID == idToUnlock.Item2) ||
							!BuildingModes.GetState().BuildingModesByID.TryGetValue(idToUnlock.Item2,
								out var buildingMode))
							break;

						BuildingModesToUnlock.Add(buildingMode);
						break;
					case "Trait":
						TraitsManager.TraitsHolder.AddPerkTrait(this, idToUnlock.Item2);
						break;
					case "Road":
						if (LogisticManager.TryGetLogisticRoad(idToUnlock.Item2, out var logisticRoad))
							StructureToLocks.Add(logisticRoad);
						break;
				}
			}

			TryUnlockOnStart();
		}
		/// <summary>
		/// Locks checked before the first unlocked one have already been subscribed, and
		/// ClearCallbacks removes those handlers again. With no structure locks, nothing happens.
		/// </summary>
		private void TryUnlockOnStart()
		{
			foreach (var structureLock in StructureToLocks)
			{
				if (!structureLock.IsPerkLocked())
				{
					ClearCallbacks();
					Unlock(true);
					return;
				}
				else
					structureLock.EventPerkLockUnlocked += OnStructureLockEvent;
			}
		}
		private void OnStructureLockEvent(IPerkLock obj)
		{
			// Ignores events that arrive after the perk is already unlocked.
			if (!IsLocked())
				return;

			ClearCallbacks();
			Unlock(true);
		}
		
		/// <summary>
		/// Only locks still perk-locked get UnlockPerkState; null entries are skipped.
		/// </summary>
		public override void Unlock(bool skipPayment = false)
		{
			base.Unlock(skipPayment);
            
			foreach (var structureLock in StructureToLocks)
			{
				if (structureLock is null)
					continue;

				if(!structureLock.IsPerkLocked())
					continue;
				
				structureLock.UnlockPerkState();
			}

			if (BuildingModesToUnlock.Any())
			{
				BuildingModesToUnlock
					.Where(mode => mode.IsPerkLocked())
					.ForEach(mode => mode.UnlockPerkState());
			}

			//Activate Traits
			if (TraitsManager.TraitsHolder.PerksTraits.TryGetValue(this, out var traits))
				TraitsManager.ActivateTraits(traits);
		}

		/// <summary>
		/// Returns the first building in the order entries were added, or null if there is none.
		/// </summary>
		public PCBuilding GetFirstFromPosiblyManyBuildingToUnlock()
		{
			foreach (var @lock in StructureToLocks)
			{
				if (@lock is PCBuilding building)
					return building;
			}

			return null;
		}

		public List<PCBuildingModeInstance> GetBuildingModesToUnlock()
			=> BuildingModesToUnlock;

		public PCLogisticRoad GetRoadToUnlock()
		{
			foreach (var @lock in StructureToLocks)
			{
				if (@lock is PCLogisticRoad road)
					return road;
			}

			return null;
		}

		private void ClearCallbacks()
		{
			foreach (var structureLock in StructureToLocks)
			{
				if (structureLock is null)
					continue;

				structureLock.EventPerkLockUnlocked -= OnStructureLockEvent;
			}
		}
		public override void OnDestroy()
		{
			if(PCGameController.CanExecuteOnDestroyMethod(this))
				ClearCallbacks();
			
			base.OnDestroy();
		}
	}
}
