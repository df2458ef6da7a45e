/*
 * Finds a building mode by ID in the modes state and sets the event's location target to the
 * structure of the first building instance that has that mode active. It is false if the mode is
 * unknown or no instance has it active.
 */
using System.Linq;
using PC.Buildings;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationCityHasBuildingWithActiveMode", menuName = "PC/Conditions/Location/CityHasBuildingWithActiveMode", order = 0)]
    public class PCConditionLocationCityHasBuildingWithActiveMode : PCConditionLocation
    {
        [Inject] private PCBuildingModesManager BuildingModesManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckLocationCondition(PCConditionDescription conditionDescription, PCGameEventInstance eventInstance)
        {
            // Looks the mode up in the state's dictionary of modes by ID. An unknown ID is logged
            // as an error.
            if (!BuildingModesManager.GetState().BuildingModesByID.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCBuildingModeInstance mode))
            {             
                Debug.LogError("There is no building mode with ID: " + conditionDescription.ValuesBeforeOperator[0]);
                return false;
            }
            
            // Uses the first entry of the mode's active-instance collection. An empty collection
            // leaves the event without a target and returns false.
            PCBuildingInstance buildingInstance = mode.BuildingInstancesWithActiveMode.FirstOrDefault();
            
            if (buildingInstance == null)
            {
                return false;
            }
            
            eventInstance.SetLocationTarget(buildingInstance.GetStructureInstance());
            return true;
        }
    }
}
