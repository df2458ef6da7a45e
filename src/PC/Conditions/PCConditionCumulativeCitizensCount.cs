/*
 * Compares the city's cumulative citizen count from citizen state with an integer threshold after
 * the operator. Parse failures are logged and give false.
 */
using PC.Citizens;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCumulativeCitizensCount", menuName = "PC/Conditions/City/CumulativeCitizensCount", order = 0)]
    public class PCConditionCumulativeCitizensCount : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var valueToCompareWith))
            {
                Debug.LogError($"{nameof(PCConditionCumulativeCitizensCount)}: parameter [{conditionDescription.ValuesAfterOperator[0]}] in incorrect format");
                return false;
            }
            
            // The running total is read from citizen state, not from the citizens currently
            // present. It is widened to float for the comparison.
            float value = CitizenManager.GetState().CumulativeCitizenCount;
            return CompareValues(value, valueToCompareWith, conditionDescription, context);
        }
        
        /// <summary>
        /// Appends the threshold to the base log ID, so conditions with different thresholds log
        /// separately.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesAfterOperator[0];
        }
    }
}
