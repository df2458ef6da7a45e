/*
 * Compares the city's cumulative count of killed citizens from citizen state with an integer
 * threshold after the operator. An unparsable threshold is logged and gives false.
 */
using PC.Citizens;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityCumulativeKilledCitizensCount", menuName = "PC/Conditions/City/CumulativeKilledCitizensCount", order = 0)]
    public class PCConditionCumulativeKilledCitizensCount : PCConditionCity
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
            
            // Reads the killed-citizens total from citizen state as a float, then compares it
            // through the description's operator.
            float value = CitizenManager.GetState().CumulativeKilledCitizenCount;
            return CompareValues(value, valueToCompareWith, conditionDescription, context);
        }
        
        /// <summary>
        /// Suffixes the log ID with the threshold text, so each threshold variant has its own log
        /// ID.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesAfterOperator[0];
        }
    }
}
