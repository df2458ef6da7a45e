/*
 * Tests that every instance of a building, given by ID, matches the expected high-workload flag.
 * Each instance's structure is asked whether it holds the WorkloadHigh state, and each answer is
 * compared with the after-operator value.
 */
using PC.Citizens;
using Zenject;
using UnityEngine;
using System.Collections.Generic;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityBuildingOverworkedAll", menuName = "PC/Conditions/City/BuildingOverworkedAll")]
    public class PCConditionCityBuildingOverworkedAll : PCConditionCity
    {
        [Inject]
        private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool rangeCheck = true;

            // A missing building or one with no instances gives false, so an empty building never
            // passes as "all".
            if (!TryGetBuilding(conditionDescription.ValuesBeforeOperator[0], BuildingManager, out PCBuilding building) || building.BuildingInstances.Count <= 0)
            {
                return false;
            }
    
            foreach (var item in building.BuildingInstances)
            {
                // The first instance whose state does not match stops the loop with false.
                if(!CompareValues(item.GetStructureInstance().StatesManager.ContainsState(PCStructureStateData.StructureState.WorkloadHigh), conditionDescription.ValuesAfterOperator[0]))
                {
                    rangeCheck = false;
                    break;
                }
            }

            return rangeCheck;
        }

        /// <summary>
        /// Log parameters are filled by the shared building helper, using the same building manager
        /// as the check.
        /// </summary>
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            UpdateLogParametersWithBuildingData(conditionDescription, context, parameters, BuildingManager);
        }
    }
}
