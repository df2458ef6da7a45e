/*
 * Tests whether a building, named by ID in the one before-operator value, can be built right now.
 * It must not be perk-locked, and the city must hold at least the listed amount of each
 * construction material. The resulting bool is compared with the after-operator value.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityBuildingIsAvailableToBuild", menuName = "PC/Conditions/City/BuildingIsAvailableToBuild")]
    public class PCConditionCityBuildingIsAvailableToBuild : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;
        [Inject]
        private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            string buildingID = conditionDescription.ValuesBeforeOperator[0];

            // An unknown ID is logged as an error and yields false without consulting the
            // after-operator value.
            if (!BuildingManager.TryGetBuilding(buildingID, out PCBuilding building))
            {
                Debug.LogError($"Could not find building with Id: {buildingID}");
                return false;
            }

            bool isBuildingAvailable = !building.IsPerkLocked() && CityHasEnoughResourcesForBuilding(building);

            return CompareValues(isBuildingAvailable, conditionDescription.ValuesAfterOperator[0]);
        }

        private bool CityHasEnoughResourcesForBuilding(PCBuilding building)
        {
            foreach (var costsPair in building.GetConstructionMaterials().ValueByResource)
            {
                // The first resource whose cost exceeds the city's stock ends the scan with false.
                // A building with no construction materials passes.
                if (costsPair.Value > ResourceManager.GetResourceAmount(costsPair.Key.GetId()))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
