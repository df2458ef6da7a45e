/*
 * Finds a building type by ID and, when at least one instance exists, sets the event's location
 * target to the first instance's structure and reports success. It has no comparison, so it takes
 * no values after the operator.
 */
using System.Linq;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionLocationCityHasBuilding", menuName = "PC/Conditions/Location/CityHasBuilding", order = 0)]
    public class PCConditionLocationCityHasBuilding : PCConditionLocation
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckLocationCondition(
            PCConditionDescription conditionDescription,
            PCGameEventInstance eventInstance)
        {
            if (!BuildingManager.TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], out PCBuilding building))
            {
                Debug.LogError("There is no building with ID: " + conditionDescription.ValuesBeforeOperator[0]);
                return false;
            }
            
            // Takes the first instance in the building's collection order. With no instance the
            // event gets no target and the condition is false.
            PCBuildingInstance buildingInstance = building.BuildingInstances.FirstOrDefault();

            if (buildingInstance == null)
            {
                return false;
            }
            
            // The target is set only on success, so a failing check leaves the event's location
            // untouched.
            eventInstance.SetLocationTarget(buildingInstance.GetStructureInstance());
            return true;
        }
    }
}
