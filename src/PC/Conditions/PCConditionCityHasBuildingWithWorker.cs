/*
 * Counts, across one to five building types named before the operator, the instances that have at
 * least one worker, and compares that count with the integer after it. IDs that cannot be resolved
 * add nothing.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// How many buildings contain worker
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasBuildingWithWorker",
        menuName = "PC/Conditions/City/HasBuildingWithWorker")]
    public class PCConditionCityHasBuildingWithWorker : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;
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

        private int GetBuildingInstancesCount(PCConditionDescription conditionDescription)
        {
            int count = 0;
            // A building ID listed twice is counted twice.
            foreach (var buildingID in conditionDescription.ValuesBeforeOperator)
            {
                if (TryGetBuilding(buildingID, BuildingManager, out var building))
                {
                    // Counts instances, not workers: instances with 0, 2 and 1 workers give 2.
                    count += building.BuildingInstances.Count(instance => instance.GetTotalWorkforceCount() > 0);
                }
            }

            return count;
        }
    }
}
