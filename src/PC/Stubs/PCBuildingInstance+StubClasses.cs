/*
 * Implement the accommodation, traits and cluster interfaces with bodies that do nothing, so code
 * that depends on them can run without the real systems. Queries answer with empty lists, null or
 * false, and setup and notification methods return at once. Get-only properties are never assigned
 * and so stay null.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Traits;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;


namespace PC.Stubs
{
	public class PCBuildingAccommodationDistributorStub : VMScriptableObject, IBuildingAccommodationDistributor
    {
        #region Getters

        /// <summary>
        /// Neither set is ever assigned, so both getters return null rather than an empty set.
        /// </summary>
        public HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShelters { get; }
        public HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShacks { get; }
        public PCBuildingAccommodationResettlementManager ResettlementManager => null;
        #endregion

        #region Event methods

        public void Initialize(VMScriptableObject parent)
        {
        }

        public void Initialize(PCClusterCitizenManager clusterCitizenManager)
        {
        }

        public void RegisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
        }

        public void UnregisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
        }

        public void RegisterWarehouse(PCBuildingFunctionResourceWarehouse warehouse)
        {
        }

        public void UnregisterWarehouse(PCBuildingFunctionResourceWarehouse warehouse)
        {
        }

        /// <summary>
        /// Returns a new empty list on each call, so callers can iterate over it or add to it
        /// without a null check.
        /// </summary>
        public List<PCCitizenTribe> GetTribesThatCanBeAllocated()
        {
            return new List<PCCitizenTribe>();
        }

        /// <summary>
        /// Every shelter and shack lookup in this stub returns null, meaning no holder was found.
        /// </summary>
        public PCBuildingFunctionModuleCitizensHolder FindBestShelterWithFreeSlot(PCCitizenTribe tribe)
        {
            return null;
        }

        public PCBuildingFunctionModuleCitizensHolder FindBestShelter(PCCitizenTribe tribe)
        {
            return null;
        }

        public PCBuildingFunctionModuleCitizensHolder GetAvailableShack(PCCitizenTribe tribe, PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null)
        {
            return null;
        }
        
        public List<PCBuildingFunctionModuleCitizensHolder> GetTheWorstLocatedShacks(IReadOnlyCollection<PCCitizenTribe> tribesFilter)
        {
            return new List<PCBuildingFunctionModuleCitizensHolder>();
        }

        public void TryToAccommodateCitizenInShack(PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null)
        {
        }

        public void TryToAccommodateCitizensInShack(List<PCCitizen> citizens)
        {
        }

        /// <summary>
        /// Reports true even though the warehouse registration methods keep nothing.
        /// </summary>
        public bool ContainsAnyWarehouse => true;

        #endregion
    }

	public class PCTraitsManagerStub : VMScriptableObject, ITraitsManager
    {
        #region Getters

        /// <summary>
        /// Never assigned, so it is null; TraitsHolder below behaves the same way.
        /// </summary>
        public PCTraitsAssetSet TraitsSet { get; }

        #endregion

        #region Event methods

        public void Initialize()
        {
        }

        /// <summary>
        /// Follows the try pattern: for any id, with or without excludeChildTraits, the out value
        /// is set to null and false is returned.
        /// </summary>
        public bool TryGetTraitById(string id, out PCTrait trait, bool excludeChildTraits)
        {
            trait = null;
            return false;
        }

        public void ActivateTrait(PCTraitInstance trait)
        {
        }

        public void ActivateTraits(List<PCTraitInstance> traits)
        {
        }

		public void DeactivateTrait(PCTraitInstance trait)
		{
		}
        public void DeactivateTraits(List<PCTraitInstance> traits)
        {
        }

		/// <summary>
		/// Creates nothing and returns null, whatever trait or activator is passed.
		/// </summary>
		public PCTraitInstance CreateTraitInstance(VMSerializableScriptableObject parent, PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			return null;
		}

        public PCTraitsHolder TraitsHolder { get; }

        public void RefreshTraits()
        {
        }
        #endregion
    }

	public class PCClusterManagerStub : VMScriptableObject, IClusterManager
	{
		#region Event Methods

		public void Initialize()
		{
		}

		public void LateInitialize()
		{
		}

		public PCCluster CreateCluster(PCClusterInitializationData initializationData)
		{
			return null;
		}

		public void DisposeCluster(PCCluster cluster)
		{
		}

		public PCCluster GetClusterWithTileInRange(PCTerrainGridTile targetTile)
		{
			return null;
		}

		/// <summary>
		/// Returns null, not an empty list as the accommodation stub does, so a caller that
		/// iterates over the result must check for null first.
		/// </summary>
		public List<PCCluster> GetClustersWithTileInRange(PCTerrainGridTile targetTile)
		{
			return null;
		}

        public void NotifyClusterStateChange()
        {
        }

        /// <summary>
        /// No state object exists, so the result is null.
        /// </summary>
        public PCClusterManagerState GetState()
        {
            return null;
        }
        #endregion
    }
}
