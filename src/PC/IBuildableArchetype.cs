/*
 * Describes a structure type that can be built: its structure type, resource sets for
 * construction, default deconstruction and upgrade, production points for constructing, packing
 * and unpacking, workforce slots by skill, prefab variants, blueprint sound and UI category.
 * PCConstructionCommand progress comes back through the canceled, finished and disposed callbacks,
 * and the finished callback also receives an isNewBuilding flag.
 */
using System.Collections.Generic;
using UnityEngine;
using PC.Citizens;

namespace PC
{
	public interface IBuildableArchetype : IVisibleArchetype
	{
		EStructureType GetStructureType();

		PCResourceSet GetConstructionMaterials();

		PCResourceSet GetDefaultDeconstructionProducts();

		PCResourceSet GetUpgradeProducts();
		
		int GetConstructingProductionPoints();
		
		int GetPackingProductionPoints();
		
		int GetUnpackingProductionPoints();

		int GetConstructingWorkforceSlots();

		List<GameObject> GetAllAvailablePrefabs();
		
		GameObject GetRandomPrefabVariant();

		GameObject GetPrefabVariantByName(string variantName);
		
		bool IsPrefabWithGivenNameAvailableForThisBuilding(string prefabName);

		bool CanBuildNow();

		void OnConstructionCommandCanceled(PCConstructionCommand command);

		void OnConstructionCommandFinished(PCConstructionCommand command, bool isNewBuilding);

		void OnBuildingConstructionCommandDisposed(PCConstructionCommand command);

		Dictionary<PCCitizenSkill, int> GetConstructionSlotsBySkills();
		
		string GetBlueprintSoundName();

		PCBuildingUiCategoryAsset GetBuildingCategory();
	}
}
