/*
 * Housing service that buildings register with: citizen holders and warehouses register and
 * unregister in pairs, and the registered shelters and shacks are exposed as sets. It is
 * initialized with a cluster citizen manager, then answers which tribes can be allocated, picks
 * shelters for a tribe, finds shacks for citizens and returns the worst-located shacks for a tribe
 * filter.
 */
using System.Collections.Generic;
using PC.Citizens;
using Zenject;

namespace PC
{
	public interface IBuildingAccommodationDistributor
	{
		HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShelters { get; }
		HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShacks { get; }

		void Initialize(PCClusterCitizenManager clusterCitizenManager);

		void RegisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder);

		void UnregisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder);

		void RegisterWarehouse(PCBuildingFunctionResourceWarehouse requestHandler);

		void UnregisterWarehouse(PCBuildingFunctionResourceWarehouse requestHandler);

		List<PCCitizenTribe> GetTribesThatCanBeAllocated();

		PCBuildingFunctionModuleCitizensHolder FindBestShelterWithFreeSlot(PCCitizenTribe tribe);

		PCBuildingFunctionModuleCitizensHolder FindBestShelter(PCCitizenTribe tribe);

		/// <summary>
		/// buildingsNearby is optional and defaults to null.
		/// </summary>
		PCBuildingFunctionModuleCitizensHolder GetAvailableShack(PCCitizenTribe tribe, PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null);

		List<PCBuildingFunctionModuleCitizensHolder> GetTheWorstLocatedShacks(IReadOnlyCollection<PCCitizenTribe> tribesFilter);

		PCBuildingAccommodationResettlementManager ResettlementManager { get; }
		void TryToAccommodateCitizenInShack(PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null);
		void TryToAccommodateCitizensInShack(List<PCCitizen> citizens);
		bool ContainsAnyWarehouse { get; }
	}
}
