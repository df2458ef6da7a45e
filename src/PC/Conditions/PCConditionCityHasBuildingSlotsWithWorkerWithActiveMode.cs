/*
 * Sums the workforce of every building instance in the city whose active function ID equals the
 * value before the operator, and compares the sum with the integer after it. All buildings known
 * to the building manager are scanned.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// How many work slots are occupied that have specified function in one building,
    /// that is defined in parameters
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasBuildingSlotsWithWorkerWithActiveMode",
        menuName = "PC/Conditions/City/HasBuildingSlotsWithWorkerWithActiveMode")]
    public class PCConditionCityHasBuildingSlotsWithWorkerWithActiveMode : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                return false;
            }

            var buildingInstancesCount = GetBuildingInstancesCount(conditionDescription);
            return CompareValues(buildingInstancesCount, value, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        /// <summary>
        /// Despite its name, this returns the total number of workers, not a count of instances.
        /// </summary>
        private int GetBuildingInstancesCount(PCConditionDescription conditionDescription)
        {
            var modeId = conditionDescription.ValuesBeforeOperator[0];
            int count = 0;
            foreach (var building in BuildingManager.GetAllBuildings().Values)
            {
                foreach (var buildingInstance in building.BuildingInstances)
                {
                    // Instances with no active function, or with a function entry that has no
                    // data, are skipped.
                    if (buildingInstance.ActiveFunction == null || buildingInstance.ActiveFunction.Function == null || buildingInstance.ActiveFunction.Function.ID != modeId)
                    {
                        continue;
                    }
                    
                    // For example, two matching instances with 3 and 2 workers give 5.
                    count +=  buildingInstance.GetTotalWorkforceCount();
                }
            }

            return count;
        }
    }
}
