/*
 * Chooses an event location for a building that stands in the same region as an instance of a
 * second building type. The first ID is the building and the second is the derelict. Both must
 * resolve, or the condition is false. The first matching building instance becomes the event's
 * location target.
 */
using System.Linq;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationCityHasBuildingOnIslandWithDerelict", menuName = "PC/Conditions/Location/CityHasBuildingOnIslandWithDerelict", order = 0)]
    public class PCConditionLocationCityHasBuildingOnIslandWithDerelict : PCConditionLocation
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 2;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckLocationCondition(
            PCConditionDescription conditionDescription,
            PCGameEventInstance eventInstance)
        {
            if (!TryGetBuilding(
                conditionDescription.ValuesBeforeOperator[0], 
                out PCBuilding building))
            {
                return false;
            }
            
            if (!TryGetBuilding(
                    conditionDescription.ValuesBeforeOperator[1], 
                    out PCBuilding derelict))
            {
                return false;
            }
           
            // Walks building instances in order and stops at the first match. For example,
            // instances in regions 1 and 2 with a derelict only in region 2 pick the second
            // instance.
            foreach (var structure in building.BuildingInstances)
            {
                // The match compares the RegionAvailabilityID of each instance's logistic point
                // tile with the derelict instances' tiles.
                bool correctDerelict = derelict.BuildingInstances.Any(derelictInstance => 
                    derelictInstance.LogisticPoint.Tile.RegionAvailabilityID == structure.LogisticPoint.Tile.RegionAvailabilityID);
                
                if (!correctDerelict)
                {
                    continue;
                }
                
                eventInstance.SetLocationTarget(structure.GetStructureInstance());
                return true;
            }
            
            return false;

            // A local helper that logs unknown IDs. Success is judged by a non-null result rather
            // than by the manager's return value.
            bool TryGetBuilding(string buildingID, out PCBuilding result)
            {
                if (!BuildingManager.TryGetBuilding(buildingID, out result))
                {
                    Debug.LogError("There is no building with ID: " + buildingID);
                }

                return result != null;
            }
        }
    }
}
