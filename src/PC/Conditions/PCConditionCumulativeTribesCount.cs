/*
 * Compares the number of tribes in citizen state's cumulative tribe collection with an integer
 * threshold. An unparsable threshold is logged and gives false.
 */
using PC.Citizens;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCumulativeTribesCount", menuName = "PC/Conditions/City/CumulativeTribesCount", order = 0)]
    public class PCConditionCumulativeTribesCount : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var valueToCompareWith))
            {
                Debug.LogError($"{nameof(PCConditionCumulativeTribesCount)}: parameter [{conditionDescription.ValuesAfterOperator[0]}] in incorrect format");
                return false;
            }

            // Uses the size of the cumulative tribe collection rather than the tribes currently
            // present.
            float value = CitizenManager.GetState().CumulativeTribes.Count;
            return CompareValues(value, valueToCompareWith, conditionDescription, context);
        }

        /// <summary>
        /// Adds the threshold to the base log ID, keeping variants with different thresholds apart
        /// in logs.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesAfterOperator[0];
        }
    }
}
