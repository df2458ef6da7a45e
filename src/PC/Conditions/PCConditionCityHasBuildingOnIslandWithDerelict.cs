/*
 * Counts pairs of building instances and derelict instances that share a terrain region, then
 * compares that count with the integer after the operator. The first value before the operator is
 * a comma-separated list of building IDs; the second is a comma-separated list of derelict IDs.
 * The quest location is refreshed with a Build marker at the centre of the region of the first
 * derelict instance found.
 */
using System.Collections.Generic;
using UnityEngine;
using PC.Buildings;
using PC.Quests;
using PC.TerrainGrid;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasBuildingOnIslandWithDerelict",
        menuName = "PC/Conditions/City/HasBuildingOnIslandWithDerelict")]
    public class PCConditionCityHasBuildingOnIslandWithDerelict : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                return false;
            }

            // This counts pairs, not buildings: two matching buildings on an island that holds
            // three derelict instances give 6.
            int derelictsOnIsland = 0;

            // Split does not trim, so in "a, b" the second ID keeps its leading space and is
            // passed to TryGetBuilding that way.
            string[] derelictIDS = conditionDescription.ValuesBeforeOperator[1].Split(',');
            List < PCBuildingInstance> expectedBuildings = new List<PCBuildingInstance>();
            foreach (var derelictId in derelictIDS)
            {
                if (TryGetBuilding(derelictId, BuildingManager, out var building))
                {
                    expectedBuildings.AddRange(building.BuildingInstances);
                }
            }


            string[] buildingIDs = conditionDescription.ValuesBeforeOperator[0].Split(',');
            foreach (var buildingID in buildingIDs)
            {
                if (TryGetBuilding(buildingID, BuildingManager, out var building))
                {
                    foreach (var buildingInstance in building.BuildingInstances)
                    {
                        foreach (var expectedBuilding in expectedBuildings)
                        {
                            // Two instances count as being on the same island when their logistic
                            // points' tiles have the same region availability ID.
                            if (expectedBuilding.LogisticPoint.Tile.RegionAvailabilityID == buildingInstance.LogisticPoint.Tile.RegionAvailabilityID)
                            {
                                derelictsOnIsland++;
                            }
                        }
                    }
                }
            }

            bool result = CompareValues(derelictsOnIsland, value, conditionDescription, context, PCCondition.EOperator.Undefined);
            PCTerrainGridTile gridTile =null;
            // Looks up the region centre by the first derelict instance's region ID; when no
            // derelict instances exist, the tile is null.
            gridTile = expectedBuildings.Count > 0
                ? PCTerrainGridController.Instance.TerrainRegionAvailabilityController.RegionCenters[expectedBuildings[0].LogisticPoint.Tile.RegionAvailabilityID]
                : null;
            RefreshQuestLocation(result, QuestManager, conditionDescription, context, gridTile, PCQuestsLocationController.MarkerType.Build);
            return result;
        }
    }
}
