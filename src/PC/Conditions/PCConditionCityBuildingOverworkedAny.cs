/*
 * Tests whether at least one instance of a building, given by ID, matches the expected
 * high-workload flag. Each instance's structure is asked whether it holds the WorkloadHigh state,
 * and each answer is compared with the after-operator value until one matches.
 */
using PC.Citizens;
using Zenject;
using UnityEngine;
using System.Collections.Generic;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityBuildingOverworkedAny", menuName = "PC/Conditions/City/BuildingOverworkedAny")]
    public class PCConditionCityBuildingOverworkedAny : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool rangeCheck = false;

            // A missing building or zero instances yields false before any state is read.
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding building) || building.BuildingInstances.Count <= 0)
            {
                return false;
            }
    
            foreach (var item in building.BuildingInstances)
            {
                // The first instance whose WorkloadHigh answer matches ends the loop with true.
                // For example, expecting true with instances [normal, high] succeeds on the
                // second.
                if(CompareValues(item.GetStructureInstance().StatesManager.ContainsState(PCStructureStateData.StructureState.WorkloadHigh), conditionDescription.ValuesAfterOperator[0]))
                {
                    rangeCheck = true;
                    break;
                }
            }

            return rangeCheck;
        }

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            UpdateLogParametersWithBuildingData(conditionDescription, context, parameters, BuildingManager);
        }
    }
}
