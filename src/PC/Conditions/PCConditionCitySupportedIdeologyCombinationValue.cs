/*
 * Reads a stored choices value for one ideology combination and compares it with a float
 * threshold. The value before the operator names the combination and the value after it is the
 * threshold. If either fails to parse, the condition is false.
 */
using System;
using PC.Citizens;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCitySupportedIdeologyCombinationValue", menuName = "PC/Conditions/City/SupportedIdeologyCombinationValue", order = 0)]
    public class PCConditionCitySupportedIdeologyCombinationValue : PCConditionCity
    {
        [Inject] private PCGameEventsManager GameEventsManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Enum.TryParse is case-sensitive here, so the text must match an
            // EIdeologyCombinationType member name exactly. A mismatch is logged and yields false.
            if (!Enum.TryParse(conditionDescription.ValuesBeforeOperator[0], out EIdeologyCombinationType valueToCompare))
            {
                Debug.LogError($"{nameof(PCConditionCitySupportedIdeologyCombinationValue)}: parameter [{conditionDescription.ValuesBeforeOperator[0]}] in incorrect format");
                return false;
            }
            
            if (!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float valueToCompareWith)) 
            {
                return false;
            }
            
            // The value comes from the game events state's choice statistics, not from any cluster
            // or citizen data.
            float value = GameEventsManager.GetState().ChoicesStatisticsManager.GetChoicesValueForIdeologyCombination(valueToCompare);
            return CompareValues(value, valueToCompareWith, conditionDescription, context);
        }
        
        /// <summary>
        /// Appends the combination name to the base log ID, so conditions that differ only by
        /// combination log under separate IDs.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription)
        {
            return base.GetLogId(conditionDescription) + "_" + conditionDescription.ValuesBeforeOperator[0];
        }
    }
}
